using System;
using Microsoft.VisualStudio.Text;
using garvetia;

namespace VSHub
{
    // Conversions between vi positions and editor snapshot points
    public static class Conversions
    {
        // Columns past the end of the line become virtual spaces; uint.MaxValue is the end of line.
        public static VirtualSnapshotPoint VirtualSnapshotPointFromPos(ITextSnapshot qSnapshot, uint uLine, uint uCol)
        {
            int nLine = (int)Math.Min(uLine, (uint)qSnapshot.LineCount - 1);
            ITextSnapshotLine qLine = qSnapshot.GetLineFromLineNumber(nLine);
            if (uCol == uint.MaxValue || uCol <= (uint)qLine.Length)
                return new VirtualSnapshotPoint(qLine.Start + (uCol == uint.MaxValue ? qLine.Length : (int)uCol));
            return new VirtualSnapshotPoint(qLine.End, (int)(uCol - (uint)qLine.Length));
        }

        public static VirtualSnapshotPoint VirtualSnapshotPointFromPos(ITextSnapshot qSnapshot, VI_TPos pos)
        {
            return VirtualSnapshotPointFromPos(qSnapshot, pos.line, pos.col);
        }

        public static VI_TPos PosFromSnapshotPoint(SnapshotPoint qPoint)
        {
            ITextSnapshotLine qLine = qPoint.GetContainingLine();
            return new VI_TPos() { line = (uint)qLine.LineNumber, col = (uint)(qPoint.Position - qLine.Start.Position) };
        }

        // Line ranges cover whole lines; other ranges end before posEnd.
        public static unsafe SnapshotSpan SpanFromRange(ITextSnapshot qSnapshot, VI_TRange* pRng)
        {
            VI_TPos posBeg = pRng->posBeg, posEnd = pRng->posEnd;
            if (posEnd < posBeg) { VI_TPos t = posBeg; posBeg = posEnd; posEnd = t; }
            if (pRng->rngt == TextRangeType.VI_TRANGE_LINE)
            {
                posBeg.col = 0;
                posEnd.col = uint.MaxValue;
            }
            SnapshotPoint qBeg = VirtualSnapshotPointFromPos(qSnapshot, posBeg).Position;
            SnapshotPoint qEnd = VirtualSnapshotPointFromPos(qSnapshot, posEnd).Position;
            return new SnapshotSpan(qBeg, qEnd);
        }
    }

    public static class UtilRecurse
    {
        // Creates a range with its ends in buffer order
        public static VI_TRange rcs_CreateRange(VI_TPos posA, VI_TPos posB, TextRangeType rngt)
        {
            VI_TRange rng = new VI_TRange();
            rng.posBeg = (posA <= posB) ? posA : posB;
            rng.posEnd = (posA <= posB) ? posB : posA;
            rng.rngt = rngt;
            return rng;
        }

        // Index (0 or 1) of the extent that comes first in the buffer
        public static uint mrc_BinIndexOfCursorPos(VI_TPos pos0, VI_TPos pos1)
        {
            return (pos0 <= pos1) ? 0u : 1u;
        }
    }
}
