/*
 * Pairs a start and an end position with a tag for the range's type.
 */
namespace garvetia
{
    public struct VI_TRange
    {
        public VI_TPos      posBeg;
        public VI_TPos      posEnd;

        public TextRangeType rngt;
    }


}       // namespace garvetia
