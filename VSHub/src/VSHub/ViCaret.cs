using System;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

namespace VSHub
{
    // The vi caret: a rectangle drawn on the view's ViCaretAdornment layer in place of the IDE caret
    public class ViCaret
    {
        private IWpfTextView m_qView;
        private IAdornmentLayer m_qLayer;
        private Rectangle m_qRect;
        private bool m_bEnabled;
        private uint m_uWidth = 2;
        private uint m_uHeight = 15;

        public ViCaret(IWpfTextView qView)
        {
            m_qView = qView;
            m_qLayer = qView.GetAdornmentLayer("ViCaretAdornment");
            qView.Caret.PositionChanged += OnCaretPositionChanged;
            qView.LayoutChanged += OnLayoutChanged;
        }

        public void SetCaretEnabled(bool bEnable)
        {
            m_bEnabled = bEnable;
            // Our caret replaces the IDE one while enabled
            m_qView.Caret.IsHidden = bEnable;
            Redraw();
        }

        public void SetCaretShape(uint uWidth, uint uHeight)
        {
            m_uWidth = uWidth;
            m_uHeight = uHeight;
            Redraw();
        }

        private void OnCaretPositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            Redraw();
        }

        private void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            Redraw();
        }

        // Without a layer (no renderer) there is nothing to draw
        private void Redraw()
        {
            if (m_qLayer == null)
                return;
            Draw();
        }

        // Apart from Redraw, so that its WPF types are only loaded where there is a layer to draw on
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Draw()
        {
            m_qLayer.RemoveAllAdornments();
            if (!m_bEnabled || m_qView.IsClosed)
                return;
            ITextCaret qCaret = m_qView.Caret;
            if (m_qRect == null)
            {
                m_qRect = new Rectangle();
                m_qRect.Fill = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0));
            }
            m_qRect.Width = m_uWidth;
            m_qRect.Height = m_uHeight;
            Canvas.SetLeft(m_qRect, qCaret.Left);
            Canvas.SetTop(m_qRect, qCaret.Bottom - m_uHeight);
            m_qLayer.AddAdornment(AdornmentPositioningBehavior.TextRelative, new SnapshotSpan(qCaret.Position.BufferPosition, 0), null, m_qRect, null);
        }
    }
}
