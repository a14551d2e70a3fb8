/*
 * Mutable result record pairing a label and pattern family with a resistance price, a note, a
 * demote flag, a shape and two dated diagnostic prices.
 */
using System;

namespace HEALER
{
    public sealed class JudgeResult
    {
        public string Label { get; set; }
        public PatternFamily Family { get; set; }
        public decimal Resistance { get; set; }
        public string Note { get; set; }
        public bool Demote { get; set; }
        public string Shape { get; set; }
        public DateTime DiagDate1 { get; set; }
        public decimal DiagPrice1 { get; set; }
        public DateTime DiagDate2 { get; set; }
        public decimal DiagPrice2 { get; set; }

        public override string ToString()
        {
            // The long cast drops the fraction toward zero, so Label "A" with Resistance 123.9
            // prints "[A_123]"; a null Label concatenates as empty.
            return "[" + Label + "_" + ((long)Resistance) + "]";
        }
    }
}
