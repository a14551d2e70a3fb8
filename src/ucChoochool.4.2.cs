using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.BandedGrid;
using DevExpress.XtraGrid.Views.BandedGrid.Drawing;
using DevExpress.XtraGrid.Views.BandedGrid.ViewInfo;
using DevExpress.XtraGrid.Views.Grid;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ScottPlot.WinForms;
using System;
using System.Collections.Generic;
using System.Speech.Recognition;
using System.Speech.Synthesis;
using System.Timers;
using System.Windows.Forms;

namespace HEALER
{
    public partial class ucChoochool : DevExpress.XtraEditors.XtraUserControl
    {
        /// <summary>
        /// Minute-bar rally threshold as a multiplier, so 1.05m means a rise of at least 5% over
        /// the base price.
        /// </summary>
        static readonly decimal 분봉MinRally = 1.05m;
        /// <summary>
        /// Near-band width as a fraction of the price, so 0.02m is a band of ±2%, about 200 on a
        /// price of 10000.
        /// </summary>
        static readonly decimal 분봉근접밴드 = 0.02m;
        /// <summary>
        /// Shared lock object, so that concurrent callers never hand out the same review-round
        /// number twice.
        /// </summary>
        static readonly object _회차번호락 = new object();
        public class 추출제외종목
        {
            public DateTime 제한날짜;
            public string 종목코드;
            public 추출제외종목(DateTime _입력날자, string _종목코드)
            {
                제한날짜 = _입력날자;
                종목코드 = _종목코드;
            }
        }


        public class ExepJmView
        {
            public string 종목코드 { get; set; }
            public string 종목명 { get; set; }
            public DateTime 제한날짜 { get; set; }

            public ExepJmView() { }
        }

        private class 검수판정
        {
            public string 통과여부, 저항선가격, 파형명, 상방매물, 공방흐름, 신뢰도, 판정이유;
            /// <summary>
            /// Passes only on the exact verdict string "합격"; a null or any other text counts as a
            /// fail.
            /// </summary>
            public bool 통과 => 통과여부 == "합격";
            public DateTime 시각;
        }
        private class 검수기록 { public bool 통과; public string 라벨; public 검수판정 판정; }
        private class 검수대상항목 { public ViewItem Item; public DateTime 등록시각; public bool 자동런; }
        private class 검수회차정보
        {
            public string 회차번호, 종류;
            public DateTime 생성시각;
            public string 기준일;
            public List<검수대상항목> 대상 = new List<검수대상항목>();
            public List<ViewItem> 예비참고 = new List<ViewItem>();
        }

        public class ViewItem
        {
            JM jm { get; }
            public string 종목코드 { get; }
            public string 종목명 { get; }
            public string 라벨 { get; }
            public string 검수 { get; set; } = "";
            public int 라벨순위 { get; }
            public long 저항선 { get; }
            public double 거리 { get; }
            public double 부합 { get; }
            public DateTime 날자 { get; }

            public JudgeResult Judge { get; }

            /// <summary>
            /// Lower ranks sort first, so breakouts come before straddles and holds. Every label
            /// not listed, including an empty one and "수평근접", gets rank 6.
            /// </summary>
            static int 라벨순위계산(string 라벨)
            {
                switch (라벨)
                {
                    case "수평돌파": return 0; case "사선돌파": return 1;
                    case "수평걸침": return 2; case "사선걸침": return 3; case "지지걸침": return 4;
                    case "수평유지": return 5; default: return 6;
                }
            }

            public ViewItem(JM _jm, JudgeResult _judge, DateTime _date, double _거리 = 0, string _라벨override = null, double _부합 = 0)
            {
                jm = _jm;
                종목코드 = jm.종목코드;
                종목명 = jm.종목명;
                // An explicit label override takes priority over the judge's label; with no judge
                // and no override, the label is empty and ranks 6.
                라벨 = _라벨override ?? (_judge != null ? _judge.Label : "");
                라벨순위 = 라벨순위계산(라벨);
                // The resistance value is truncated to a whole price, and it is 0 when there is no
                // judge.
                저항선 = _judge != null ? (long)_judge.Resistance : 0;
                거리 = _거리;
                부합 = _부합;
                날자 = _date;
                Judge = _judge;
            }
        }
    }
}
