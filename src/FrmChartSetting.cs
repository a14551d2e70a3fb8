/*
 * Builds a fixed-size dialog of labelled color editors for chart colors, filled from GlobalSetting
 * when it is built and written back only on Apply. The constructor stacks rows through a shared y
 * offset, which AddRow and AddGroupResetButton advance by reference. The reset buttons change only
 * the editors. Apply also calls the save and change-notification methods, while Cancel sets the
 * result without touching any setting.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace HEALER
{
    public class FrmChartSetting : XtraForm
    {
        // ── 색상 편집기 ──────────────────────────────────────────
        private ColorEdit ceMA5, ceMA20, ceMA60, ceMA120, ceMA240, ceMA330;
        /// <summary>
        /// Each editor here and above pairs with exactly one GlobalSetting color property. Adding a
        /// color means updating LoadCurrentColors, BtnApply_Click and the reset handlers together.
        /// </summary>
        private ColorEdit ceMACustom, ceMACustom2, ceMACustom3;
        private ColorEdit ceBolBorder, ceBolFill;
        private ColorEdit ceLine, ceDiagonal, ceUpperLine, ceJisu, ceChoochoolLine;
        private ColorEdit ceChartFigureBg, ceChartDataBg;
        private ColorEdit ceCandleRising, ceCandleFalling;
        private ColorEdit ceChartText, ceChartGrid, ceChartFrame;

        private SimpleButton btnApply, btnCancel, btnReset;

        public FrmChartSetting()
        {
            // Layout is suspended while the 51 controls are added and resumed with false, so no
            // layout pass is forced at that point.
            this.SuspendLayout();
            this.Text = "차트 색상 설정";
            this.Size = new Size(340, 1020);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.DoubleBuffered = true;

            // y is the running top of the next row. lx and ex are the label and editor left edges,
            // ew is the editor width, and rowH is the step per color row.
            int y = 15;
            int lx = 15;
            int ex = 150;
            int ew = 160;
            int rowH = 35;

            ceMA5 = AddRow("MA 5", lx, ex, ew, ref y, rowH);
            ceMA20 = AddRow("MA 20", lx, ex, ew, ref y, rowH);
            ceMA60 = AddRow("MA 60", lx, ex, ew, ref y, rowH);
            ceMA120 = AddRow("MA 120", lx, ex, ew, ref y, rowH);
            ceMA240 = AddRow("MA 240", lx, ex, ew, ref y, rowH);
            ceMA330 = AddRow("MA 330", lx, ex, ew, ref y, rowH);
            ceMACustom = AddRow("MA Custom 1", lx, ex, ew, ref y, rowH);
            ceMACustom2 = AddRow("MA Custom 2", lx, ex, ew, ref y, rowH);
            ceMACustom3 = AddRow("MA Custom 3", lx, ex, ew, ref y, rowH);

            // Nine MA rows move y from 15 to 15 + 9 × 35 = 330, and this gap starts the Bollinger
            // pair at 340.
            y += 10;
            ceBolBorder = AddRow("볼린저 테두리", lx, ex, ew, ref y, rowH);
            ceBolFill = AddRow("볼린저 배경", lx, ex, ew, ref y, rowH);

            // 라인 그룹 + 초기화 버튼
            y += 10;
            // With y at 420 here, the button's fixed 30-pixel step starts the line rows at 450,
            // and they end at 625.
            AddGroupResetButton("라인 색상 초기화", lx, ex, ew, ref y, BtnLineGroupReset_Click);
            ceLine = AddRow("라인 색상", lx, ex, ew, ref y, rowH);
            ceDiagonal = AddRow("사선 색상", lx, ex, ew, ref y, rowH);
            ceUpperLine = AddRow("상라인 색상", lx, ex, ew, ref y, rowH);
            ceJisu = AddRow("지수선 색상", lx, ex, ew, ref y, rowH);
            ceChoochoolLine = AddRow("추출라인 색상", lx, ex, ew, ref y, rowH);

            // 차트 그룹 + 초기화 버튼
            y += 10;
            // From 635, the button pushes the chart rows to 665, and seven rows leave y at 910, so
            // the bottom buttons land at 930 inside the 1020-pixel form.
            AddGroupResetButton("차트 초기화", lx, ex, ew, ref y, BtnChartGroupReset_Click);
            ceChartFigureBg = AddRow("차트 외곽 배경", lx, ex, ew, ref y, rowH);
            ceChartDataBg = AddRow("차트 데이터 배경", lx, ex, ew, ref y, rowH);
            ceCandleRising = AddRow("캔들 상승색", lx, ex, ew, ref y, rowH);
            ceCandleFalling = AddRow("캔들 하락색", lx, ex, ew, ref y, rowH);
            ceChartText = AddRow("차트 글자색", lx, ex, ew, ref y, rowH);
            ceChartGrid = AddRow("차트내부선", lx, ex, ew, ref y, rowH);
            ceChartFrame = AddRow("차트 테두리", lx, ex, ew, ref y, rowH);

            y += 20;
            btnReset = new SimpleButton() { Text = "초기화", Location = new Point(20, y), Size = new Size(90, 30) };
            btnApply = new SimpleButton() { Text = "적용", Location = new Point(120, y), Size = new Size(90, 30) };
            btnCancel = new SimpleButton() { Text = "취소", Location = new Point(220, y), Size = new Size(90, 30) };

            btnReset.Click += BtnReset_Click;
            btnApply.Click += BtnApply_Click;
            btnCancel.Click += BtnCancel_Click;

            Controls.Add(btnReset); Controls.Add(btnApply); Controls.Add(btnCancel);
            this.ResumeLayout(false);
            // This must run after every editor exists, because it assigns to each field; called
            // earlier, it would hit null editors.
            LoadCurrentColors();
        }

        /// <summary>
        /// Adds a label and a ColorEdit on the current row, then advances y by rowH so the caller's
        /// next row goes below. It returns the editor for the caller to store.
        /// </summary>
        private ColorEdit AddRow(string labelText, int lx, int ex, int ew, ref int y, int rowH)
        {
            // The 130-pixel label placed at lx 15 ends at 145, just left of the editor at 150. It
            // sits 4 pixels below the editor's top.
            LabelControl lbl = new LabelControl()
            {
                Text = labelText,
                Location = new Point(lx, y + 4),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size = new Size(130, 20)
            };
            lbl.Appearance.ForeColor = Color.White;
            ColorEdit ce = new ColorEdit() { Location = new Point(ex, y), Size = new Size(ew, 24) };
            Controls.Add(lbl);
            Controls.Add(ce);
            y += rowH;
            return ce;
        }

        /// <summary>
        /// Places a button in the editor column, as wide as an editor, wires onClick, and advances
        /// y by a fixed 30 rather than a row height.
        /// </summary>
        private void AddGroupResetButton(string text, int lx, int ex, int ew, ref int y, EventHandler onClick)
        {
            SimpleButton btn = new SimpleButton()
            {
                Text = text,
                Location = new Point(ex, y),
                Size = new Size(ew, 24)
            };
            btn.Click += onClick;
            Controls.Add(btn);
            y += 30;
        }

        /// <summary>
        /// Each editor must read the same property that BtnApply_Click writes for it; otherwise a
        /// color would load from one setting and save to another.
        /// </summary>
        private void LoadCurrentColors()
        {
            ceMA5.Color = GlobalSetting.ColorMA5;
            ceMA20.Color = GlobalSetting.ColorMA20;
            ceMA60.Color = GlobalSetting.ColorMA60;
            ceMA120.Color = GlobalSetting.ColorMA120;
            ceMA240.Color = GlobalSetting.ColorMA240;
            ceMA330.Color = GlobalSetting.ColorMA330;
            ceMACustom.Color = GlobalSetting.ColorMACustom;
            ceMACustom2.Color = GlobalSetting.ColorMACustom2;
            ceMACustom3.Color = GlobalSetting.ColorMACustom3;
            ceBolBorder.Color = GlobalSetting.ColorBollingerBorder;
            ceBolFill.Color = GlobalSetting.ColorBollingerFill;
            ceLine.Color = GlobalSetting.ColorLine;
            ceDiagonal.Color = GlobalSetting.ColorDiagonal;
            ceUpperLine.Color = GlobalSetting.ColorUpperLine;
            ceJisu.Color = GlobalSetting.ColorJisu;
            ceChoochoolLine.Color = GlobalSetting.ColorChoochoolLine;
            ceChartFigureBg.Color = GlobalSetting.ColorChartFigureBg;
            ceChartDataBg.Color = GlobalSetting.ColorChartDataBg;
            ceCandleRising.Color = GlobalSetting.ColorCandleRising;
            ceCandleFalling.Color = GlobalSetting.ColorCandleFalling;
            ceChartText.Color = GlobalSetting.ColorChartText;
            ceChartGrid.Color = GlobalSetting.ColorChartGrid;
            ceChartFrame.Color = GlobalSetting.ColorChartFrame;
        }

        /// <summary>
        /// Writes all 23 editor values back to GlobalSetting before the save call and the change
        /// event, so the event's handlers see the new values already assigned.
        /// </summary>
        private void BtnApply_Click(object sender, EventArgs e)
        {
            GlobalSetting.ColorMA5 = ceMA5.Color;
            GlobalSetting.ColorMA20 = ceMA20.Color;
            GlobalSetting.ColorMA60 = ceMA60.Color;
            GlobalSetting.ColorMA120 = ceMA120.Color;
            GlobalSetting.ColorMA240 = ceMA240.Color;
            GlobalSetting.ColorMA330 = ceMA330.Color;
            GlobalSetting.ColorMACustom = ceMACustom.Color;
            GlobalSetting.ColorMACustom2 = ceMACustom2.Color;
            GlobalSetting.ColorMACustom3 = ceMACustom3.Color;
            GlobalSetting.ColorBollingerBorder = ceBolBorder.Color;
            GlobalSetting.ColorBollingerFill = ceBolFill.Color;
            GlobalSetting.ColorLine = ceLine.Color;
            GlobalSetting.ColorDiagonal = ceDiagonal.Color;
            GlobalSetting.ColorUpperLine = ceUpperLine.Color;
            GlobalSetting.ColorJisu = ceJisu.Color;
            GlobalSetting.ColorChoochoolLine = ceChoochoolLine.Color;
            GlobalSetting.ColorChartFigureBg = ceChartFigureBg.Color;
            GlobalSetting.ColorChartDataBg = ceChartDataBg.Color;
            GlobalSetting.ColorCandleRising = ceCandleRising.Color;
            GlobalSetting.ColorCandleFalling = ceCandleFalling.Color;
            GlobalSetting.ColorChartText = ceChartText.Color;
            GlobalSetting.ColorChartGrid = ceChartGrid.Color;
            GlobalSetting.ColorChartFrame = ceChartFrame.Color;

            GlobalSetting.SaveChartColors();
            GlobalSetting.RaiseColorsChanged();

            // On a form shown with ShowDialog, setting DialogResult closes it and returns OK to
            // the caller.
            this.DialogResult = DialogResult.OK;
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // Only the result is set, so GlobalSetting keeps the values it had when the dialog
            // opened.
            this.DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Restores defaults in the editors only; they take effect after Apply. The line and chart
        /// defaults here repeat those in the two group handlers, so a changed default must be
        /// edited in both places.
        /// </summary>
        private void BtnReset_Click(object sender, EventArgs e)
        {
            ceMA5.Color = Color.Black;
            ceMA20.Color = Color.Black;
            ceMA60.Color = Color.Black;
            ceMA120.Color = Color.Black;
            ceMA240.Color = Color.Black;
            ceMA330.Color = Color.Black;
            ceMACustom.Color = Color.Black;
            ceMACustom2.Color = Color.DarkOrange;
            ceMACustom3.Color = Color.Purple;
            ceBolBorder.Color = Color.Black;
            ceBolFill.Color = Color.Black;
            ceLine.Color = Color.Blue;
            ceDiagonal.Color = Color.Black;
            ceUpperLine.Color = Color.Red;
            ceJisu.Color = Color.Gray;
            ceChoochoolLine.Color = Color.DarkOrange;
            ceChartFigureBg.Color = Color.FromArgb(240, 240, 240);
            ceChartDataBg.Color = Color.White;
            ceCandleRising.Color = Color.FromArgb(206, 41, 8);
            ceCandleFalling.Color = Color.FromArgb(16, 99, 189);
            ceChartText.Color = Color.Black;
            ceChartGrid.Color = Color.FromArgb(220, 220, 220);
            ceChartFrame.Color = Color.FromArgb(180, 180, 180);
        }

        /// <summary>
        /// Resets only the five line editors to the same defaults BtnReset_Click uses.
        /// </summary>
        private void BtnLineGroupReset_Click(object sender, EventArgs e)
        {
            ceLine.Color = Color.Blue;
            ceDiagonal.Color = Color.Black;
            ceUpperLine.Color = Color.Red;
            ceJisu.Color = Color.Gray;
            ceChoochoolLine.Color = Color.DarkOrange;
        }

        /// <summary>
        /// Resets only the seven chart editors, matching BtnReset_Click, and leaves the MA,
        /// Bollinger and line editors alone.
        /// </summary>
        private void BtnChartGroupReset_Click(object sender, EventArgs e)
        {
            ceChartFigureBg.Color = Color.FromArgb(240, 240, 240);
            ceChartDataBg.Color = Color.White;
            ceCandleRising.Color = Color.FromArgb(206, 41, 8);
            ceCandleFalling.Color = Color.FromArgb(16, 99, 189);
            ceChartText.Color = Color.Black;
            ceChartGrid.Color = Color.FromArgb(220, 220, 220);
            ceChartFrame.Color = Color.FromArgb(180, 180, 180);
        }
    }
}
