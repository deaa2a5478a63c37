/*
 * Draws visual-mode selections as translucent gray text markers in a WPF text view. The exported
 * provider creates a tagger for a view's own buffer. That tagger registers with the view's
 * interceptor buffer access, found through Hub, and returns no tags until that succeeds.
 * SetSelection merges a line/column range into a normalized span collection and ClearSelection
 * empties it. Both raise TagsChanged over the whole buffer, and the editor then calls GetTags,
 * which maps the stored spans onto the requested snapshot.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Text.Outlining;
using System.ComponentModel.Design;

using VSActions;

namespace VSHub
{
    //Selection
    public class ViEmuSelectionTag : TextMarkerTag
    {
        /// <summary>
        /// This string must match the Name of the format definition below for the marker to take
        /// that brush and pen.
        /// </summary>
        public ViEmuSelectionTag()
            : base("MarkerFormatDefinition/ViEmuSelectionFormatDefinition")
        {
        }
    }

    /// <summary>
    /// Hidden from the user's color settings, this definition fixes the look in code: a dark-gray
    /// fill at 25% opacity, a thin light-gray border, and ZOrder 5.
    /// </summary>
    [Microsoft.VisualStudio.Utilities.Name("MarkerFormatDefinition/ViEmuSelectionFormatDefinition")]
    [Microsoft.VisualStudio.Text.Classification.UserVisible(false)]
    [System.ComponentModel.Composition.Export(typeof(Microsoft.VisualStudio.Text.Classification.EditorFormatDefinition))]
    internal class ViEmuSelectionFormatDefinition : Microsoft.VisualStudio.Text.Classification.MarkerFormatDefinition
    {
        public ViEmuSelectionFormatDefinition()
        {
            // Brushes.DarkGray is frozen, so it is cloned first; setting Opacity on the shared
            // frozen brush would throw.
            Fill = (System.Windows.Media.Brush)System.Windows.Media.Brushes.DarkGray.Clone();
            Fill.Opacity = 0.25;
            Border = new System.Windows.Media.Pen(System.Windows.Media.Brushes.LightGray, 0.2);
            ZOrder = 5;
        }
    }

    //Range
    [Microsoft.VisualStudio.Utilities.Name("PublicViEmuRange")]
    [Microsoft.VisualStudio.Text.Classification.UserVisible(true)]
    [System.ComponentModel.Composition.Export(typeof(Microsoft.VisualStudio.Text.Classification.EditorFormatDefinition))]
    internal class ViEmuRangeFormatDef : Microsoft.VisualStudio.Text.Classification.MarkerFormatDefinition
    {
        /// <summary>
        /// Exports a user-visible marker format, shown as ViEmu Visual Range Adornment, at the same
        /// ZOrder as the selection marker.
        /// </summary>
        public ViEmuRangeFormatDef()
        {
            System.Windows.Media.Color? myColor, myColor2;

            myColor = System.Windows.Media.Colors.DarkGray;
            BackgroundColor = myColor;

            myColor2 = System.Windows.Media.Colors.LightGray;
            ForegroundColor = myColor2;

            DisplayName = "ViEmu Visual Range Adornment";
            ZOrder = 5;
        }
    }

    public class ViEmuSelectionTagger : ITagger<ViEmuSelectionTag>
    {
        //Data members--------------------------------
        private Microsoft.VisualStudio.Text.Editor.IWpfTextView m_qView;
        private ITextBuffer m_qSourceBuffer;
        /// <summary>
        /// Sorted, with overlapping or touching spans merged, and all on one snapshot. It is
        /// replaced whole, never mutated.
        /// </summary>
        private NormalizedSnapshotSpanCollection m_SelectedSpans;
        private bool m_bRegistered;
        //--------------------------------------------

        public ViEmuSelectionTagger(Microsoft.VisualStudio.Text.Editor.IWpfTextView qView, ITextBuffer qBuffer)
        {
            m_qView = qView;
            m_qSourceBuffer = qBuffer;

            m_SelectedSpans = new NormalizedSnapshotSpanCollection();
            m_bRegistered = false;

            // This fails while the view has no interceptor yet; GetTags retries it.
            TryRegisterMarker();
        }

        public Microsoft.VisualStudio.Text.Editor.IWpfTextView GetView()
        {
            return m_qView;
        }

        #region ITagger<ViEmuSelectionTag> Members
        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        public IEnumerable<ITagSpan<ViEmuSelectionTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            List<ITagSpan<ViEmuSelectionTag>> result = new List<ITagSpan<ViEmuSelectionTag>>();

            try
            {
                if (!TryRegisterMarker())
                    return result;

                if ((m_SelectedSpans.Count == 0) || (spans.Count == 0))
                    return result;

                NormalizedSnapshotSpanCollection selected_spans = m_SelectedSpans;
                // When the editor queries a different snapshot, the spans are translated into a
                // local copy and m_SelectedSpans is left untouched. Each call therefore translates
                // from the snapshot the selection was built on.
                if (spans[0].Snapshot != selected_spans[0].Snapshot)
                {
                    List<SnapshotSpan> tmp_spans = new List<SnapshotSpan>();
                    foreach (SnapshotSpan span in selected_spans)
                    {
                        SnapshotSpan tmp_span = span.TranslateTo(spans[0].Snapshot, SpanTrackingMode.EdgeExclusive);
                        tmp_spans.Add(tmp_span);
                    }
                    // Re-normalizing is needed because translation can make spans meet. After
                    // deleting [4,6), the spans [2,4) and [6,9) become [2,4) and [4,7), which
                    // merge into [2,7).
                    selected_spans = new NormalizedSnapshotSpanCollection(tmp_spans);
                }

                foreach (SnapshotSpan curSpan in selected_spans)
                {
                    if (spans.OverlapsWith(new NormalizedSnapshotSpanCollection(curSpan)))
                    {
                        result.Add(new TagSpan<ViEmuSelectionTag>(curSpan, new ViEmuSelectionTag()));
                    }
                }
            }
            catch(Exception e) {
                VSHub.ExceptionHandling.HandleException(e);
                // A failure part-way is logged, and an empty list is returned instead of a partial
                // one.
                result.Clear();
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Adds the range to the selection instead of replacing it, so repeated calls build a
        /// multi-span selection. Position drops virtual space, and a start after the end makes the
        /// SnapshotSpan constructor throw to the caller.
        /// </summary>
        public void SetSelection(uint beg_line, uint beg_col, uint end_line, uint end_col)
        {
            VirtualSnapshotPoint pos1 = Conversions.VirtualSnapshotPointFromPos(m_qView.TextSnapshot, beg_line, beg_col);
            VirtualSnapshotPoint pos2 = Conversions.VirtualSnapshotPointFromPos(m_qView.TextSnapshot, end_line, end_col);

            SnapshotPoint start = pos1.Position;
            SnapshotPoint end = pos2.Position;

            SnapshotSpan span = new SnapshotSpan(start, end);

            // All spans of a normalized collection must share a snapshot, so older spans are moved
            // to the new span's snapshot first. Normalizing then merges overlaps: [5,10) plus
            // [8,15) gives [5,15).
            if (m_SelectedSpans.Count > 0)
            {
                if (m_SelectedSpans[0].Snapshot != span.Snapshot)
                {
                    List<SnapshotSpan> tmp_spans = new List<SnapshotSpan>();
                    foreach (SnapshotSpan old_span in m_SelectedSpans)
                    {
                        SnapshotSpan new_span = old_span.TranslateTo(span.Snapshot, SpanTrackingMode.EdgeExclusive);
                        tmp_spans.Add(new_span);
                    }

                    tmp_spans.Add(span);
                    m_SelectedSpans = new NormalizedSnapshotSpanCollection(tmp_spans);
                }
                else
                {
                    List<SnapshotSpan> spans = new List<SnapshotSpan>(m_SelectedSpans);
                    spans.Add(span);
                    m_SelectedSpans = new NormalizedSnapshotSpanCollection(spans);
                }
            }
            else
            {
                m_SelectedSpans = new NormalizedSnapshotSpanCollection(span);
            }

            Update();
        }

        public void ClearSelection()
        {
            m_SelectedSpans = new NormalizedSnapshotSpanCollection();
            Update();
        }

        /// <summary>
        /// Registers this tagger as the selection marker of the interceptor Hub finds for the view,
        /// at most once. It reports whether that has happened, and the bool is marshaled as one
        /// byte.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool TryRegisterMarker()
        {
            if (m_bRegistered == false)
            {
                Interceptor qInt = Hub.Get().FindInterceptor(m_qView);
                if ((null != qInt) && (null != qInt.GetBufAccess()))
                {
                    qInt.GetBufAccess().AddSelectionMarker(this);
                    m_bRegistered = true;
                }
            }
            return m_bRegistered;
        }

        /// <summary>
        /// Invalidating the whole current buffer covers both the removed and the added spans
        /// without tracking where they were.
        /// </summary>
        private void Update()
        {
            SnapshotSpan span = new SnapshotSpan(m_qSourceBuffer.CurrentSnapshot, 0, 
                m_qSourceBuffer.CurrentSnapshot.Length);

            if (TagsChanged != null)
                TagsChanged(this, new SnapshotSpanEventArgs(span));
        }
    }

    [Microsoft.VisualStudio.Utilities.ContentType("any")]
    [System.ComponentModel.Composition.Export(typeof(Microsoft.VisualStudio.Text.Tagging.IViewTaggerProvider))]
    [Microsoft.VisualStudio.Text.Tagging.TagType(typeof(TextMarkerTag))]
    public class ViEmuSelectionTaggerProvider : IViewTaggerProvider
    {
        /// <summary>
        /// A tagger is returned only for the view's own buffer in a WPF view. Other buffers,
        /// non-WPF views, an incompatible T and logged exceptions all give null.
        /// </summary>
        public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer) where T : ITag
        {
            try
            {
                if (textView.TextBuffer != buffer)
                {
                    return null;
                }

                Microsoft.VisualStudio.Text.Editor.IWpfTextView wpfTextView = textView as Microsoft.VisualStudio.Text.Editor.IWpfTextView;
                if (wpfTextView == null)
                {
                    return null;
                }
                
                return new ViEmuSelectionTagger(wpfTextView, buffer) as ITagger<T>;
            }
            catch (Exception e)
            {
                ExceptionHandling.HandleException(e);
            }

            return null;
        }
    }
}
