/*
 * Nested types for a Windows Forms user control: exclusion records and their grid view, inspection
 * verdicts, records, targets and rounds, and ViewItem, a read-only row built from a JM and an
 * optional JudgeResult. ViewItem copies the stock fields once at construction and derives a sort
 * rank from its label; only 검수 can change afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace HEALER
{
    public partial class ucChoochool : DevExpress.XtraEditors.XtraUserControl
    {
        private static readonly decimal 분봉MinRally = 1.05m;
        private static readonly decimal 분봉근접밴드 = 0.02m;

        /// <summary>
        /// Static, so a single lock object is shared by every instance of the control.
        /// </summary>
        private static readonly object _회차번호락 = new object();

        public class 추출제외종목
        {
            public DateTime 제한날짜;
            public string 종목코드;

            public 추출제외종목(DateTime _입력날자, string _종목코드)
            {
                this.제한날짜 = _입력날자;
                this.종목코드 = _종목코드;
            }
        }
        public class ExepJmView
        {
            public string 종목코드 { get; set; }
            public string 종목명 { get; set; }
            public DateTime 제한날짜 { get; set; }
            public ExepJmView() { }
        }

        private sealed class 검수판정
        {
            public string 통과여부;
            public string 저항선가격;
            public string 파형명;
            public string 상방매물;
            public string 공방흐름;
            public string 신뢰도;
            public string 판정이유;
            public DateTime 시각;

            /// <summary>
            /// True only when 통과여부 equals "합격" exactly; null or any other text gives false.
            /// </summary>
            public bool 통과 => 통과여부 == "합격";
        }

        private sealed class 검수기록
        {
            public bool 통과;
            public string 라벨;
            public 검수판정 판정;
        }

        private sealed class 검수대상항목
        {
            public ViewItem Item;
            public DateTime 등록시각;
            public bool 자동런;
        }

        private sealed class 검수회차정보
        {
            public string 회차번호;
            public string 종류;
            public DateTime 생성시각;
            public string 기준일;
            public List<검수대상항목> 대상 = new List<검수대상항목>();
            public List<ViewItem> 예비참고 = new List<ViewItem>();
        }

        public class ViewItem
        {
            private JM jm { get; }
            public string 종목코드 { get; }
            public string 종목명 { get; }
            public string 라벨 { get; }
            public int 라벨순위 { get; }
            public long 저항선 { get; }
            public double 시총 { get; }
            public double 거리 { get; }
            public double 부합 { get; }
            public DateTime 날자 { get; }
            public JudgeResult Judge { get; }
            public string 검수 { get; set; } = "";

            /// <summary>
            /// _jm must be non-null, because the constructor reads its fields right after storing
            /// it.
            /// </summary>
            public ViewItem(JM _jm, JudgeResult _judge, DateTime _date, double _거리 = 0, string _라벨override = null, double _부합 = 0)
            {
                this.jm = _jm;
                this.종목코드 = jm.종목코드;
                this.종목명 = jm.종목명;
                // A non-null override wins, even an empty one; otherwise the judge's label is
                // used, or "" when there is no judge.
                this.라벨 = _라벨override ?? (_judge != null ? _judge.Label : "");
                // The rank follows the final label, so an override also changes the sort position.
                this.라벨순위 = 라벨순위계산(this.라벨);
                this.저항선 = _judge != null ? (long)_judge.Resistance : 0L;
                // Divides by 1e8; for example, 250,000,000,000 becomes 2500.
                this.시총 = jm.시가총액 / 1e8;
                this.거리 = _거리;
                this.부합 = _부합;
                this.날자 = _date;
                this.Judge = _judge;
            }

            /// <summary>
            /// Lower means earlier. Any unlisted label, including "", gets 6 and sorts last.
            /// </summary>
            private static int 라벨순위계산(string 라벨)
            {
                switch (라벨)
                {
                    case "수평돌파": return 0;
                    case "사선돌파": return 1;
                    case "수평걸침": return 2;
                    case "사선걸침": return 3;
                    case "지지걸침": return 4;
                    case "수평유지": return 5;
                    default: return 6;
                }
            }
        }
    }
}
