/*
 * Mutable record of public fields for one scored price level: its score, source label, tallies of
 * touches, rejections and violations, and distance measures, with no logic of its own.
 */
namespace HEALER
{
    public sealed class ClusterCandidate
    {
        public double Score;
        public double Level;
        public string Source;
        public int Touches;
        public int Episodes;
        public int LocalHighTouches;
        public int ExactTouches;
        public int CloseTouches;
        public int Rejections;
        public int Violations;
        public double TrendRatio;
        public double CloseDistance;
        public int ClusterSize;
    }
}
