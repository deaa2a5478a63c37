/*
 * Paints three kinds of highlight over one text buffer: visual ranges, search highlights and a
 * single incremental-search range. Outside code pushes ranges in through the Add, Set, Remove and
 * Clear methods, which turn them into spans on the buffer's current snapshot, store them and raise
 * ClassificationChanged so the editor asks again. GetClassificationSpans then moves the stored
 * spans to the requested snapshot and returns the ones that overlap the request. It returns
 * nothing until the classifier has added itself to the buffer-access object of the interceptor
 * found for its buffer, and it retries that step on every request until it succeeds. The provider
 * keeps one classifier per buffer and exports the three classification type names that the
 * classifier looks up.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel.Composition;

namespace VSHub
{
    public class ViEmuClassifier : IClassifier
    {
        #region Private Members

        /// <summary>
        /// The buffer this classifier serves; the provider compares it to find an existing
        /// classifier, and the interceptor lookup uses it.
        /// </summary>
        private ITextBuffer m_qBuffer;

        private IClassificationTypeRegistryService m_ClassificationRegistry;

        /// <summary>
        /// These are looked up by name in the constructor, so the names must match the
        /// ClassificationTypeDefinition names the provider exports.
        /// </summary>
        private IClassificationType m_VisualRangeCT;
        private IClassificationType m_HLSearchCT;
        private IClassificationType m_IncSearchCT;

        /// <summary>
        /// Each span is stored against the snapshot that was current when it was added, and
        /// TranslateSpans moves it to newer snapshots later; Add methods append without merging, so
        /// overlapping or repeated spans can coexist.
        /// </summary>
        private List<SnapshotSpan> m_lstVisualRanges = new List<SnapshotSpan>();
        private List<SnapshotSpan> m_lstHLSearchRanges = new List<SnapshotSpan>();

        /// <summary>
        /// Null when there is no incremental-search range; there is at most one.
        /// </summary>
        private SnapshotSpan? m_IncSearchRange;

        /// <summary>
        /// Once true it is never reset, and GetClassificationSpans only produces spans while it is
        /// true.
        /// </summary>
        private bool m_bRegistered;
        private bool m_bTriedRegistration;

        #endregion // Private Members

        /// <summary>
        /// Registration is not attempted here; it is left to the first GetClassificationSpans call.
        /// </summary>
        public ViEmuClassifier(ITextBuffer _buffer, IClassificationTypeRegistryService _regService)
        {
            this.m_qBuffer = _buffer;
            this.m_ClassificationRegistry = _regService;

            m_VisualRangeCT = _regService.GetClassificationType("ViEmu Visual Range");
            m_HLSearchCT = m_ClassificationRegistry.GetClassificationType("ViEmu HLSearch");
            m_IncSearchCT = m_ClassificationRegistry.GetClassificationType("ViEmu Incremental Search");

            m_bRegistered = false;
            m_bTriedRegistration = false;
        }

        public ITextBuffer GetTextBuffer()
        {
            return m_qBuffer;
        }

        #region IClassifier Members

        ///<summary>Called by Visual Studio to identify lexical highlighting tags to be placed on a given line until the text changes.</summary>
        ///<param name="span">The span of text that classification is being requested on.</param>
        ///<returns>The list of ClassificationSpans that applies to the span.</returns>
        public virtual System.Collections.Generic.IList<ClassificationSpan> GetClassificationSpans(
            SnapshotSpan span )
        {
            System.Collections.Generic.IList<ClassificationSpan> clsspans
                = new System.Collections.Generic.List<ClassificationSpan>();

            try
            {
                // While registration keeps failing, each call retries it and returns the empty
                // list.
                if( !m_bRegistered )
                    TryRegisterWithBA();
                if( m_bRegistered )
                {
                    // Skips snapshot translation when there is nothing to draw.
                    if( m_lstHLSearchRanges.Count == 0
                        && m_lstVisualRanges.Count == 0
                        && !m_IncSearchRange.HasValue )
                    {
                        return clsspans;
                    }
                    // Stored spans may belong to an older snapshot, and overlap tests between
                    // spans of different snapshots throw, so they are moved to the requested
                    // snapshot first; the stored lists are replaced, so later calls on the same
                    // snapshot translate nothing.
                    this.TranslateSpans( span.Snapshot, SpanTrackingMode.EdgeExclusive );

                    foreach(
                        SnapshotSpan hlrange in m_lstHLSearchRanges )
                    {
                        // Search highlights are added whole rather than clipped: requesting 0–20
                        // with a highlight at 18–25 yields 18–25.
                        if( span.OverlapsWith( hlrange ) )
                            clsspans.Add( new ClassificationSpan( hlrange, m_HLSearchCT ) );
                    }
                    foreach(
                        SnapshotSpan visualspan in m_lstVisualRanges )
                    {
                        if( span.OverlapsWith( visualspan ) )
                        {
                            // Visual ranges are clipped to the request: requesting 0–20 with a
                            // visual range at 15–40 yields 15–20; the cast cannot fail because
                            // OverlapsWith just returned true.
                            SnapshotSpan? intersect = span.Overlap( visualspan );
                            clsspans.Add( new ClassificationSpan( (SnapshotSpan)intersect, m_VisualRangeCT ) );
                        }
                    }

                    if( m_IncSearchRange.HasValue == true && m_IncSearchRange.Value.OverlapsWith( span ) )
                    {
                        SnapshotSpan? intersect = m_IncSearchRange.Value.Overlap( span );
                        clsspans.Add( new ClassificationSpan( (SnapshotSpan)intersect, m_IncSearchCT ) );
                    }

                }
            }
            catch( Exception e )
            {
                // Any failure discards the partial results, so the editor gets an empty list
                // instead of a mix.
                clsspans.Clear();
                ExceptionHandling.HandleException( e );
            }

            return clsspans;
        }

        #endregion // IClassifier Members

        /// <summary>
        /// Tells the editor to ask again for classifications over span, which must lie on the
        /// buffer's current snapshot.
        /// </summary>
        public void Update( SnapshotSpan span )
        { 
            OnClassificationChanged( this, new ClassificationChangedEventArgs( span ) );
        }

        /// <summary>
        /// The removed highlights could be anywhere, so the whole current snapshot is invalidated,
        /// even when the list was already empty; errors only go to debug output.
        /// </summary>
        public void Clear_HLSearchRanges()
        {
            try
            {
                m_lstHLSearchRanges.Clear();
                SnapshotSpan span = new SnapshotSpan( m_qBuffer.CurrentSnapshot, 0, m_qBuffer.CurrentSnapshot.Length );
                Update( span );
            }
            catch( Exception e )
            {
                Debug.Print( e.Message );
            }
        }

        /// <summary>
        /// Unlike the search-highlight clear, this raises the event only when something was
        /// actually removed.
        /// </summary>
        public void Clear_VisualRanges()
        {
            if( m_lstVisualRanges.Count > 0 )
            {
                m_lstVisualRanges.Clear();
                SnapshotSpan span = new SnapshotSpan(
                    m_qBuffer.CurrentSnapshot, 0, m_qBuffer.CurrentSnapshot.Length );
                OnClassificationChanged( this, new ClassificationChangedEventArgs( span ) );
            }
        }

        public void Clear_IncSearchRange()
        {
            if( m_IncSearchRange.HasValue )
            {
                // The span is copied before the field is nulled so that the event can still name
                // the area to repaint.
                SnapshotSpan span = (SnapshotSpan)m_IncSearchRange;
                m_IncSearchRange = null;
                OnClassificationChanged( this, new ClassificationChangedEventArgs( span ) );
            }
        }


        /// <summary>
        /// The old range is cleared first so its area is repainted as well as the new one; the
        /// pointer is to this method's own copy of range.
        /// </summary>
        public unsafe void Set_IncSearchRange( VI_TRange range )
        {
            Clear_IncSearchRange();
            SnapshotSpan span = Conversions.SpanFromRange( m_qBuffer.CurrentSnapshot, &range );
            m_IncSearchRange = span;
            Update( span );
        }

        public unsafe void Add_VisualRange( VI_TRange range )
        {
            SnapshotSpan span = Conversions.SpanFromRange( m_qBuffer.CurrentSnapshot, &range );
            m_lstVisualRanges.Add( span );
            Update( span );
        }

        public unsafe void Add_HLSearchRange( VI_TRange range )
        {
            SnapshotSpan span = Conversions.SpanFromRange( m_qBuffer.CurrentSnapshot, &range );
            m_lstHLSearchRanges.Add( span );
            Update( span );
        }

        // Removes the search highlights that overlap the range
        public unsafe void Remove_HLSearchRanges( VI_TRange range )
        {
            // Stored highlights are moved to the new span's snapshot first so that the overlap
            // tests compare spans of one snapshot.
            SnapshotSpan span = Conversions.SpanFromRange( m_qBuffer.CurrentSnapshot, &range );
            TranslateSpans( span.Snapshot, SpanTrackingMode.EdgeExclusive );
            // OverlapsWith misses empty highlights, so Contains also catches them: with span
            // 10–15, an empty highlight at 12 fails OverlapsWith but passes Contains and is
            // removed.
            int nRemoved = m_lstHLSearchRanges.RemoveAll( hl => hl.OverlapsWith( span ) || span.Contains( hl ) );
            if( nRemoved > 0 )
                Update( span );
        }

        #region IClassifier Members

        ///<summary>Used to report that the results of GetClassificationSpans have changed.</summary>
        public virtual event EventHandler<ClassificationChangedEventArgs> ClassificationChanged;

        #endregion // IClassifier Members

        #region Private/Protected Members

        ///<summary>Raises ClassificationChanged if anyone is listening.</summary>
        protected virtual void OnClassificationChanged( object sender, ClassificationChangedEventArgs args )
        {
            // Copying the delegate to a local means a handler that unsubscribes between the null
            // check and the call cannot leave a null to invoke.
            EventHandler<ClassificationChangedEventArgs> handler = ClassificationChanged;
            if( handler != null )
                handler( sender, args );
        }

        ///<summary>Attempts to register this ViEmu-"Classifier" observer w/ the ViEmu "BufferAccess" mechanism.</summary>
        ///<returns>true if the this Classifier was registered as a client with it's ViEmu-Interceptor instance.</returns>
        private bool TryRegisterWithBA()
        {
            // Success needs both an interceptor for this buffer and a non-null buffer-access
            // object from it; otherwise the flag stays false and the next request tries again.
            if( false == m_bRegistered )
            {
                Interceptor qItcp = Hub.Get().FindInterceptor( m_qBuffer );
                if( qItcp != null )
                {
                    if( qItcp.GetBufAccess() != null )
                    {
                        qItcp.GetBufAccess().AddClassifier( this );
                        m_bRegistered = true;
                    }
                }
            }

            m_bTriedRegistration = true;

            return m_bRegistered;
        }

        /// <summary>
        /// Rebuilds each stored list with every span on new_snapshot; spans that are already on it
        /// are kept unchanged, and mode decides whether edits at a span's edges extend it.
        /// </summary>
        private void TranslateSpans( ITextSnapshot new_snapshot, SpanTrackingMode mode )
        {
            List<SnapshotSpan> translatedspans = new List<SnapshotSpan>();
            foreach ( SnapshotSpan visualspan in m_lstVisualRanges )
            {
                if( visualspan.Snapshot != new_snapshot )
                {
                    SnapshotSpan translated = visualspan.TranslateTo( new_snapshot, mode );
                    translatedspans.Add( translated );
                }
                else
                {
                    translatedspans.Add( visualspan );
                }
            }
            // Clearing and refilling keeps the same list objects, and the temporary list is then
            // cleared and reused for the second pass.
            m_lstVisualRanges.Clear();
            m_lstVisualRanges.AddRange( translatedspans );

            translatedspans.Clear();
            foreach ( SnapshotSpan hlspan in m_lstHLSearchRanges )
            {
                if( hlspan.Snapshot != new_snapshot )
                {
                    SnapshotSpan translated = hlspan.TranslateTo( new_snapshot, mode );
                    translatedspans.Add( translated );
                }
                else
                {
                    translatedspans.Add( hlspan );
                }
            }
            m_lstHLSearchRanges.Clear();
            m_lstHLSearchRanges.AddRange( translatedspans );

            if ( m_IncSearchRange.HasValue )
            {
                if( m_IncSearchRange.Value.Snapshot != new_snapshot )
                    m_IncSearchRange = m_IncSearchRange.Value.TranslateTo( new_snapshot, mode );
            }

        }
        #endregion // Private/Protected Members
    }


    /// <summary>
    /// Content type "any" makes the editor ask this provider for a classifier for every buffer.
    /// </summary>
    [Export(typeof(IClassifierProvider))]
    [ContentType("any")]
    public class ViEmuSelectionClassifierProvider : IClassifierProvider
    {
        /// <summary>
        /// The exported fields only carry the attributes that register the three names; their
        /// values are not read here.
        /// </summary>
        [Export(typeof(ClassificationTypeDefinition))]
        [Name("ViEmu Visual Range")]
        private ClassificationTypeDefinition ViEmuVisualRangeClassificationType = null;

        [Export(typeof(ClassificationTypeDefinition))]
        [Name("ViEmu HLSearch")]
        private ClassificationTypeDefinition ViEmuHLSearchClassificationType;

        [Export(typeof(ClassificationTypeDefinition))]
        [Name("ViEmu Incremental Search")]
        private ClassificationTypeDefinition ViEmuIncSearchClassificationType;

        [Import]
        private IClassificationTypeRegistryService ClassificationRegistry = null;

        /// <summary>
        /// Entries are only ever added, so each buffer seen keeps its classifier here.
        /// </summary>
        public readonly List<ViEmuClassifier> created_classifiers = new List<ViEmuClassifier>();

        #region IClassifierProvider Members

        public virtual IClassifier GetClassifier(ITextBuffer buffer)
        {
            try
            {
                // Buffers are matched by reference, so repeated requests for one buffer share one
                // classifier and its highlight state.
                foreach ( ViEmuClassifier cls in created_classifiers )
                {
                    ITextBuffer tb = cls.GetTextBuffer();
                    if( buffer == tb )
                        return cls;
                }
                ViEmuClassifier new_classifier = new ViEmuClassifier( buffer, ClassificationRegistry );
                created_classifiers.Add( new_classifier );
                return new_classifier; // return what we created for this buffer
            }
            catch( Exception e )
            {
                // After the error is handled, the method falls through and returns null.
                ExceptionHandling.HandleException( e );
            }
            return null;
        }

        #endregion // IClassifierProvider Members
    }
}
