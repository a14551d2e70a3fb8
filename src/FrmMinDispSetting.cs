/*
 * Builds a fixed-size modal dialog with one checkbox per label in 라벨전체, laid out in two columns
 * and pre-checked from GlobalSetting.MinDispLabels. The layout loop tracks the lowest row used, so
 * the buttons and the window height sit below the last checkbox. OK passes the checked names to
 * GlobalSetting.SaveMinDispLabels and returns OK. Cancel closes without saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.BandedGrid;

namespace HEALER
{
    // 분봉추출 그리드 라벨 필터 — 체크한 라벨만 표시.
    internal sealed class FrmMinDispSetting : XtraForm
    {
        // 전체 라벨 — 순서=체크리스트 순서.
        internal static readonly string[] 라벨전체 = new[] { "수평돌파", "사선돌파", "수평걸침", "사선걸침", "지지걸침", "수평유지", "수평근접" };
        /// <summary>
        /// Filled in 라벨전체 order, so the saved names keep that order.
        /// </summary>
        readonly List<CheckEdit> _checks = new List<CheckEdit>();
        public FrmMinDispSetting()
        {
            Text = "분봉 디스플레이 설정";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            var 안내 = new LabelControl { Text = "체크한 라벨만 분봉추출 그리드에 표시\n(적용: 다음 완주 회차부터)", Location = new System.Drawing.Point(16, 12) };
            Controls.Add(안내);
            // 2열 배치: (열, 행)
            var col = new Dictionary<string, (int c, int r)>
            {
                // Cell (1,2) is left empty, so 지지걸침 sits on the fourth row beside 수평근접.
                ["수평돌파"] = (0, 0), ["수평걸침"] = (0, 1), ["수평유지"] = (0, 2), ["수평근접"] = (0, 3),
                ["사선돌파"] = (1, 0), ["사선걸침"] = (1, 1), ["지지걸침"] = (1, 3),
            };
            int rows = 0, extra = 4;
            var on = GlobalSetting.MinDispLabels;
            foreach (var nm in 라벨전체)
            {
                int c, r;
                // A label missing from the map goes to column 0 on a new row, starting at row 4
                // below the mapped grid.
                if (col.TryGetValue(nm, out var p)) { c = p.c; r = p.r; } else { c = 0; r = extra++; }
                // Column 0 is at x=20 and column 1 at x=115. Each row adds 27 pixels, so row 3 is
                // at y=133. A null saved list leaves every box unchecked.
                var ce = new CheckEdit { Text = nm, Location = new System.Drawing.Point(c == 0 ? 20 : 115, 52 + r * 27), Width = 90, Checked = on != null && on.Contains(nm), Tag = nm };
                _checks.Add(ce);
                Controls.Add(ce);
                if (r + 1 > rows) rows = r + 1;
            }
            // With the current map, rows=4 and btnY=52+4*27=160.
            int btnY = 52 + rows * 27;
            var ok = new SimpleButton { Text = "확인", Location = new System.Drawing.Point(26, btnY + 10), Size = new System.Drawing.Size(75, 26) };
            var cancel = new SimpleButton { Text = "취소", Location = new System.Drawing.Point(112, btnY + 10), Size = new System.Drawing.Size(75, 26) };
            ok.Click += delegate
            {
                GlobalSetting.SaveMinDispLabels(_checks.Where(c => c.Checked).Select(c => (string)c.Tag));
                DialogResult = DialogResult.OK; Close();
            };
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;// Enter=확인
            CancelButton = cancel;
            // With btnY=160, the height is 208, leaving room below the buttons at y=170.
            ClientSize = new System.Drawing.Size(214, btnY + 48);
        }
    }

}
