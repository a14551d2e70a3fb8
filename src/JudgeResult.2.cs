using System;

namespace HEALER
{
    /// <summary>
    /// DiagDate1/DiagPrice1 and DiagDate2/DiagPrice2 form the two points of one diagonal line.
    /// </summary>
    public sealed class JudgeResult
    {
        public string Label { get; set; }
        public PatternFamily Family { get; set; }

        public decimal Resistance { get; set; }
        public string Note { get; set; }

        public DateTime DiagDate1 { get; set; }
        public decimal DiagPrice1 { get; set; }

        public DateTime DiagDate2 { get; set; }
        public decimal DiagPrice2 { get; set; }

        /// <summary>
        /// The (long) cast drops the fractional part toward zero, so a resistance of 123.75 prints
        /// as [Label_123].
        /// </summary>
        public override string ToString() => "[" + Label + "_" + (long)Resistance + "]";

    }
}
