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
            /// Passes only on an exact match with "합격"; a null or any other verdict text counts as
            /// not passed.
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

            public ViewItem(JM _jm, JudgeResult _judge, DateTime _date, double _거리 = 0, string _라벨override = null, double _부합 = 0)
            {
                this.jm = _jm;
                this.종목코드 = jm.종목코드;
                this.종목명 = jm.종목명;
                // An override label wins even when it is an empty string; with no override and no
                // judge the label is "".
                this.라벨 = _라벨override ?? (_judge != null ? _judge.Label : "");
                // The rank is taken from the final label, so an override is also ranked by its own
                // text.
                this.라벨순위 = 라벨순위계산(this.라벨);
                // A missing judge shows resistance as 0, not blank.
                this.저항선 = _judge != null ? (long)_judge.Resistance : 0L;
                // Market cap is shown divided by 1e8, so 250,000,000,000 shows as 2500.
                this.시총 = jm.시가총액 / 1e8;
                this.거리 = _거리;
                this.부합 = _부합;
                this.날자 = _date;
                this.Judge = _judge;
            }

            private static int 라벨순위계산(string 라벨)
            {
                // Lower rank means a stronger label. Anything unlisted, including "수평근접" and "",
                // shares the last rank, 6.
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

    // 분봉 라벨 표시 설정 다이얼로그 — 체크한 라벨만 분봉추출 그리드에 표시.
    sealed class FrmMinDispSetting : DevExpress.XtraEditors.XtraForm
    {
        internal static readonly string[] 라벨전체 = { "수평돌파", "사선돌파", "수평걸침", "사선걸침", "지지걸침", "수평유지", "수평근접" };
        private readonly List<DevExpress.XtraEditors.CheckEdit> _checks = new List<DevExpress.XtraEditors.CheckEdit>();

        public FrmMinDispSetting()
        {
            this.Text = "분봉 디스플레이 설정";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;

            var lb = new DevExpress.XtraEditors.LabelControl { Text = "체크한 라벨만 분봉추출 그리드에 표시\n(적용: 다음 완주 회차부터)", Location = new System.Drawing.Point(16, 12) };
            this.Controls.Add(lb);

            // 체크박스 좌/우 2열 배치
            var sideOf = new Dictionary<string, (int col, int row)>
            {
                ["수평돌파"] = (0, 0), ["수평걸침"] = (0, 1), ["수평유지"] = (0, 2), ["수평근접"] = (0, 3),
                ["사선돌파"] = (1, 0), ["사선걸침"] = (1, 1), ["지지걸침"] = (1, 3),
            };
            int maxRow = 0, extraRow = 4;
            var cur = GlobalSetting.MinDispLabels;
            foreach (var l in 라벨전체)
            {
                int col; int row;
                // Labels missing from the layout map go down the left column from row 4, one row
                // each, so none overlap.
                if (sideOf.TryGetValue(l, out var p)) { col = p.col; row = p.row; }
                else { col = 0; row = extraRow++; } // 신규 라벨 — 좌열 추가
                // When no setting is saved yet, every box starts unchecked.
                var chk = new DevExpress.XtraEditors.CheckEdit {
                    Text = l,
                    Location = new System.Drawing.Point(col == 0 ? 20 : 115, 52 + row * 27),
                    Width = 90,
                    Checked = cur != null && cur.Contains(l),
                    Tag = l,
                };
                _checks.Add(chk);
                this.Controls.Add(chk);
                // maxRow counts rows in use so the buttons sit below the lowest box. With rows 0
                // to 3 it is 4, and btnY is 52 + 4 × 27 = 160.
                if (row + 1 > maxRow) maxRow = row + 1;
            }

            int btnY = 52 + maxRow * 27;
            var btnOK = new DevExpress.XtraEditors.SimpleButton { Text = "확인", Location = new System.Drawing.Point(26, btnY + 10), Size = new System.Drawing.Size(75, 26) };
            var btnCancel = new DevExpress.XtraEditors.SimpleButton { Text = "취소", Location = new System.Drawing.Point(112, btnY + 10), Size = new System.Drawing.Size(75, 26) };
            btnOK.Click += (s, e) =>
            {
                // Saves only the checked labels, in 라벨전체 order. Cancel, Esc and the close box save
                // nothing.
                GlobalSetting.SaveMinDispLabels(_checks.Where(c => c.Checked).Select(c => (string)c.Tag));
                this.DialogResult = DialogResult.OK;
                this.Close();
            };
            btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };
            this.Controls.Add(btnOK);
            this.Controls.Add(btnCancel);
            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;
            // The height fits the 26-pixel buttons at btnY + 10 and leaves a 12-pixel bottom
            // margin.
            this.ClientSize = new System.Drawing.Size(214, btnY + 48);
        }
    }

}
