/*
 * Draws yellow text markers over search-highlight ranges in a WPF text view. The exported provider
 * builds a tagger for a view's own buffer. That tagger registers with the view's interceptor
 * buffer access, which it finds through Hub, and yields no tags until that succeeds. AddMarker,
 * RemoveMarkers and ClearMarkers change the stored spans, and EndUpdate or ClearMarkers raise
 * TagsChanged so the editor calls GetTags again. Stored spans are moved to each snapshot the
 * editor queries, so they follow edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Text.Outlining;
using System.ComponentModel.Design;

using VSActions;

namespace VSHub
{
    public class ViEmuHLSearchTag : TextMarkerTag
    {
        /// <summary>
        /// The marker type string picks the format definition exported under the same Name, so both
        /// strings must stay identical.
        /// </summary>
        public ViEmuHLSearchTag()
            : base("MarkerFormatDefinition/ViEmuHLSearchFormatDefinition")
        {
        }
    }

    /// <summary>
    /// Gives the highlight marker a yellow background, a light-yellow foreground and a display
    /// name. ZOrder 4 stacks it beneath the selection markers, which use 5.
    /// </summary>
    [Microsoft.VisualStudio.Utilities.Name("MarkerFormatDefinition/ViEmuHLSearchFormatDefinition")]
    [Microsoft.VisualStudio.Text.Classification.UserVisible(true)]
    //To allow the user to change the default format 
    [System.ComponentModel.Composition.Export(typeof(Microsoft.VisualStudio.Text.Classification.EditorFormatDefinition))]
    internal class ViEmuHLSearchFormatDefinition : Microsoft.VisualStudio.Text.Classification.MarkerFormatDefinition
    {
        public ViEmuHLSearchFormatDefinition()
        {
            System.Windows.Media.Color? myColor, myColor2;

            myColor = System.Windows.Media.Colors.Yellow;
            BackgroundColor = myColor;

            myColor2 = System.Windows.Media.Colors.LightYellow;
            ForegroundColor = myColor2;

            DisplayName = "ViEmu HLSearch Adornment";
            ZOrder = 4;
        }
    }

    public class ViEmuHLSearchTagger : ITagger<ViEmuHLSearchTag>
    {
        //Data members--------------------------------
        private Microsoft.VisualStudio.Text.Editor.IWpfTextView m_qView;
        private ITextBuffer m_qSourceBuffer;
        /// <summary>
        /// Every span here sits on the snapshot it was last translated to. TranslateSpans swaps in
        /// a new list rather than editing this one.
        /// </summary>
        private List<SnapshotSpan> m_MarkList;
        /// <summary>
        /// Set once TryRegisterMarker has handed this tagger to the buffer access, and never reset.
        /// </summary>
        private bool m_bRegistered;
        //--------------------------------------------

        public ViEmuHLSearchTagger(Microsoft.VisualStudio.Text.Editor.IWpfTextView qView, ITextBuffer qBuffer)
        {
            m_qView = qView;
            m_qSourceBuffer = qBuffer;

            m_MarkList = new List<SnapshotSpan>();
            m_bRegistered = false;

            // This fails while the view has no interceptor yet; GetTags retries it.
            TryRegisterMarker();
        }

        public Microsoft.VisualStudio.Text.Editor.IWpfTextView GetView()
        {
            return m_qView;
        }

        #region ITagger<ViEmuHLSearchTag> Members
        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        public IEnumerable<ITagSpan<ViEmuHLSearchTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            List<ITagSpan<ViEmuHLSearchTag>> result = new List<ITagSpan<ViEmuHLSearchTag>>();

            try
            {
                if (!TryRegisterMarker())
                    return result;

                if ((m_MarkList.Count == 0) || (spans.Count == 0))
                    return result;

                // A normalized collection holds spans of a single snapshot, so the first span's
                // snapshot stands for all of them.
                SnapshotSpan span = spans[0];
                // The stored markers are rewritten to that snapshot, so later calls translate from
                // the newest version. With EdgeExclusive, typing at a match's edge stays outside
                // it: a marker on [10,13) becomes [12,15) after two characters are inserted at 10.
                TranslateSpans(span.Snapshot, SpanTrackingMode.EdgeExclusive);

                foreach (SnapshotSpan curSpan in m_MarkList)
                {
                    if (spans.OverlapsWith(new NormalizedSnapshotSpanCollection(curSpan)))
                    {
                        result.Add(new TagSpan<ViEmuHLSearchTag>(curSpan, new ViEmuHLSearchTag()));
                    }
                }
            }
            catch(Exception e) {
                // Errors are logged, and the tags gathered before the failure are still returned.
                VSHub.ExceptionHandling.HandleException(e);
            }

            return result;
        }
        #endregion

        /// <summary>
        /// Appends a span built from two line/column positions in the view's snapshot; taking
        /// Position drops any virtual space. No TagsChanged is raised here; EndUpdate does that. A
        /// start after the end makes the SnapshotSpan constructor throw, and that exception reaches
        /// the caller.
        /// </summary>
        public void AddMarker(uint beg_line, uint beg_col, uint end_line, uint end_col)
        {
            VirtualSnapshotPoint pos1 = Conversions.VirtualSnapshotPointFromPos(m_qView.TextSnapshot, beg_line, beg_col);
            VirtualSnapshotPoint pos2 = Conversions.VirtualSnapshotPointFromPos(m_qView.TextSnapshot, end_line, end_col);

            SnapshotPoint start = pos1.Position;
            SnapshotPoint end = pos2.Position;

            SnapshotSpan span = new SnapshotSpan(start, end);
            m_MarkList.Add(span);
        }

        /// <summary>
        /// Markers are translated to the range's snapshot first so the overlap test compares
        /// positions in one version. Removal goes through a second list because m_MarkList cannot
        /// change while it is being enumerated. Any exception is ignored.
        /// </summary>
        public void RemoveMarkers(VI_TPos from, VI_TPos to)
        {
            try
            {
                VirtualSnapshotPoint pos1 = Conversions.VirtualSnapshotPointFromPos(m_qView.TextSnapshot, from);
                VirtualSnapshotPoint pos2 = Conversions.VirtualSnapshotPointFromPos(m_qView.TextSnapshot, to);

                SnapshotPoint start = pos1.Position;
                SnapshotPoint end = pos2.Position;
                SnapshotSpan span = new SnapshotSpan(start, end);

                TranslateSpans(span.Snapshot, SpanTrackingMode.EdgeExclusive);
                List<SnapshotSpan> removeMarks = new List<SnapshotSpan>();
                foreach (SnapshotSpan marker in m_MarkList)
                {
                    if (marker.OverlapsWith(span))
                    {
                        removeMarks.Add(marker);
                    }
                }
                foreach (SnapshotSpan marker in removeMarks)
                {
                    m_MarkList.Remove(marker);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Empties the list and invalidates the whole view snapshot so the editor discards
        /// highlights already drawn.
        /// </summary>
        public void ClearMarkers()
        {
            try
            {
                m_MarkList.Clear();
                SnapshotSpan span = new SnapshotSpan(m_qView.TextSnapshot, 0, m_qView.TextSnapshot.Length);
                Update(span);
            }
            catch (Exception) { }
        }

        public void BeginUpdate()
        {
        }

        /// <summary>
        /// Announces a change over the entire current buffer, which makes the editor query GetTags
        /// after a batch of AddMarker or RemoveMarkers calls.
        /// </summary>
        public void EndUpdate()
        {
            SnapshotSpan span = new SnapshotSpan(m_qSourceBuffer.CurrentSnapshot, 0, 
                m_qSourceBuffer.CurrentSnapshot.Length);

            if (TagsChanged != null)
                TagsChanged(this, new SnapshotSpanEventArgs(span));
        }


        /// <summary>
        /// Hands this tagger to the buffer access of the interceptor Hub finds for the view, at
        /// most once. It reports whether registration has happened, and the bool is marshaled as
        /// one byte.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool TryRegisterMarker()
        {
            if (m_bRegistered == false)
            {
                Interceptor qInt = Hub.Get().FindInterceptor(m_qView);
                if ((null != qInt) && (null != qInt.GetBufAccess()))
                {
                    qInt.GetBufAccess().AddHLSearchMarker(this);
                    m_bRegistered = true;
                }
            }
            return m_bRegistered;
        }

        private void Update(SnapshotSpan span)
        {
            if (TagsChanged != null)
                TagsChanged(this, new SnapshotSpanEventArgs(span));
        }

        private void TranslateSpans(ITextSnapshot new_snapshot, SpanTrackingMode mode)
        {
            List<SnapshotSpan> new_markers = new List<SnapshotSpan>();

            foreach (SnapshotSpan old_span in m_MarkList)
            {
                if (old_span.Snapshot != new_snapshot)
                {
                    SnapshotSpan new_span = old_span.TranslateTo(new_snapshot, mode);
                    new_markers.Add(new_span);
                }
                else
                {
                    new_markers.Add(old_span);
                }
            }
            m_MarkList = new_markers;
        }
    }

    [Microsoft.VisualStudio.Utilities.ContentType("any")]
    [System.ComponentModel.Composition.Export(typeof(Microsoft.VisualStudio.Text.Tagging.IViewTaggerProvider))]
    [Microsoft.VisualStudio.Text.Tagging.TagType(typeof(TextMarkerTag))]
    public class ViEmuHLSearchTaggerProvider : IViewTaggerProvider
    {
        /// <summary>
        /// A tagger is returned only for the view's own buffer in a WPF view. Other buffers,
        /// non-WPF views and a T the tagger cannot be cast to all give null, as do exceptions,
        /// which are logged first.
        /// </summary>
        public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer) where T : ITag
        {
            try {
                if (textView.TextBuffer != buffer)
                {
                    return null;
                }

                Microsoft.VisualStudio.Text.Editor.IWpfTextView wpfTextView = textView as Microsoft.VisualStudio.Text.Editor.IWpfTextView;
                if (wpfTextView == null)
                {
                    return null;
                }

                return new ViEmuHLSearchTagger(wpfTextView, buffer) as ITagger<T>;
            }
            catch (Exception e)
            {
                ExceptionHandling.HandleException(e);
            }

            return null;
        }
    }
}
