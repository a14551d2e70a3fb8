/*
 * Renders the price and volume plots into one bitmap for clipboard copy or file save, adds
 * select-all conveniences to input boxes, and deletes all lines or diagonals of the current code.
 * RenderChartBitmap sets both plots' ScaleFactor to the requested scale, renders each to BMP
 * bytes, and restores the factors. It then stacks price above volume and paints the overlay labels
 * that plot rendering does not capture. The screenshot button and both SaveChartImage overloads
 * build on it, and SaveBitmapByExtension picks the encoder. The delete handlers call the server
 * first, clear the local collection, then redraw either the index chart or the regular chart.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using System;
using System.ComponentModel.Design;
using System.Data.OleDb;
using System.Drawing;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace HEALER
{
    // 차트 이미지 복사/저장, 입력 편의, 라인·사선 전체 삭제.
    public partial class ucChartNew : DevExpress.XtraEditors.XtraUserControl
    {
        /// <summary>
        /// Returns the sayoo of the first entry whose mydate falls on the same calendar day as
        /// _date. Returns null when the list is null, nothing matches, or _date cannot be parsed,
        /// because the parse fails on every pass of the loop.
        /// </summary>
        private string 상승사유해당일자찾기(string _date)
        {
            if (상승사유리스트 != null)
            {
                foreach (SReasonInfo sReasonInfo in 상승사유리스트)
                {
                    if (DateTime.TryParse(_date, out DateTime dt))
                        if (sReasonInfo.mydate.Date == dt.Date)
                            return sReasonInfo.sayoo;
                }
            }
            return null;
        }
        private void iptMin_Click(object sender, EventArgs e)
        {
            // Only SpinEdit senders are handled; the whole value ends up selected, so a typed
            // number replaces it.
            DevExpress.XtraEditors.SpinEdit _spin = sender as DevExpress.XtraEditors.SpinEdit;
            if (_spin != null)
            {
                _spin.SelectionStart = _spin.Text.Length;
                _spin.SelectAll();
            }
        }
        private void txtJmCode_Click(object sender, EventArgs e)
        {
            this.txtJmCode.SelectAll();
        }
        private void gridView2_ShownEditor(object sender, EventArgs e)
        {
            // Selects the full text of a cell editor as soon as it opens in gridView2; editors
            // that are not TextEdit are left alone.
            DevExpress.XtraEditors.TextEdit tb = ((DevExpress.XtraGrid.Views.Grid.GridView)sender).ActiveEditor as DevExpress.XtraEditors.TextEdit;
            if (tb != null)
                tb.SelectAll();
        }
        private void chkTopFrm_CheckedChanged(object sender, EventArgs e)
        {
            this.fmain.TopMost = chkTopFrm.Checked;
        }
        // 클립보드에 올린 그림 — Mono 의 X11 클립보드는 다른 프로그램이 읽을 때 꺼내므로 다음 복사까지 살려 둔다
        private Bitmap _clipBmp;
        /// <summary>
        /// A right click copies to the clipboard; any other button opens a save dialog, but only
        /// when candles are loaded.
        /// </summary>
        private void btnScreenShot_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                // 고화질(2배)로 클립보드 복사. 실패 시 1배 폴백.
                Bitmap prev = _clipBmp;
                try
                {
                    // The new bitmap is kept in _clipBmp, and the previous one is disposed only
                    // after its replacement is on the clipboard.
                    Clipboard.SetImage(_clipBmp = RenderChartBitmap(2));
                }
                catch (Exception _ex)
                {
                    MyLog.AddLogMM("[스크린샷] 고화질 클립보드 복사 실패 — 1배로 폴백: " + _ex.Message);
                    Clipboard.SetImage(_clipBmp = RenderChartBitmap(1));
                }
                prev?.Dispose();
                toastNotificationsManager1.ShowNotification(toastNotificationsManager1.Notifications[1]);
                return;
            }
            if (totalCnt > 0)
            {
                using var saveFileDialog = new SaveFileDialog();
                // Default file name is the stock name plus the last visible bar's date in yyyyMMdd
                // form.
                saveFileDialog.FileName = curJm.종목명 + "_" + viewTime[viewTime.Length - 1].ToString("yyyyMMdd");
                saveFileDialog.DefaultExt = ".png";
                saveFileDialog.Filter = "Png Image|*.png|JPeg Image|*.jpg|Bitmap Image|*.bmp|Gif Image|*.gif";
                saveFileDialog.Title = "Save an Image File";
                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                {
                    string path = saveFileDialog.FileName;
                    // Files are always rendered at 2x and the bitmap is disposed right after
                    // saving.
                    using (Bitmap bmp = RenderChartBitmap(2))
                        SaveBitmapByExtension(bmp, path);
                }
            }
        }
        /// <summary>확장자에 따라 포맷 지정 저장 — .jpg/.jpeg는 품질 95.</summary>
        private static void SaveBitmapByExtension(Bitmap bmp, string path)
        {
            // The extension is compared in lower case, so "chart.JPG" becomes ".jpg" and is saved
            // as JPEG at quality 95. A missing or unknown extension such as ".tiff" falls through
            // to PNG.
            string ext = (System.IO.Path.GetExtension(path) ?? "").ToLowerInvariant();
            if (ext == ".jpg" || ext == ".jpeg")
            {
                // If no JPEG encoder is installed, the image is saved as JPEG with default
                // settings and no quality parameter.
                var jpegCodec = System.Drawing.Imaging.ImageCodecInfo
                    .GetImageEncoders().FirstOrDefault(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                if (jpegCodec != null)
                {
                    using (var ep = new System.Drawing.Imaging.EncoderParameters(1))
                    {
                        ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                            System.Drawing.Imaging.Encoder.Quality, 95L);
                        bmp.Save(path, jpegCodec, ep);
                    }
                }
                else
                    bmp.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
                return;
            }
            if (ext == ".bmp") { bmp.Save(path, System.Drawing.Imaging.ImageFormat.Bmp); return; }
            if (ext == ".gif") { bmp.Save(path, System.Drawing.Imaging.ImageFormat.Gif); return; }
            bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png); // 기본 PNG (무손실)
        }
        /// <summary>현재 차트(가격+거래량)를 PNG로 저장.</summary>
        public void SaveChartImage(string pngPath, int scale = 2)
        {
            // Always writes PNG, whatever extension pngPath has.
            using (var bmp = RenderChartBitmap(scale))
                bmp.Save(pngPath, System.Drawing.Imaging.ImageFormat.Png);
        }
        public enum CaptureMode { ChartOnly, UiExceptMemoButton }

        /// <summary>UiExceptMemoButton: 알람/매매 메모 영역을 숨긴 이 컨트롤 화면 전체, ChartOnly: 차트만.</summary>
        public void SaveChartImage(string pngPath, CaptureMode mode)
        {
            // ChartOnly delegates to the scale-2 overload.
            if (mode == CaptureMode.ChartOnly) { SaveChartImage(pngPath); return; }
            // The memo panel is hidden only while capturing, and the finally block restores its
            // previous visibility even if drawing or saving throws.
            bool memoVisible = panel알람Section.Visible;
            panel알람Section.Visible = false;
            try
            {
                // Sizes are kept at least 1x1 so a collapsed control does not make Bitmap throw.
                using (var bmp = new Bitmap(Math.Max(1, Width), Math.Max(1, Height)))
                {
                    // After the control snapshot, a 1x chart render is painted over it at
                    // pnlChart's origin, translated into this control's coordinates.
                    DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                    // 차트는 플롯 렌더로 덮어 그린다 (DrawToBitmap 이 FormsPlot 내용을 못 그리는 환경 대비)
                    using (var chart = RenderChartBitmap(1))
                    using (var g = Graphics.FromImage(bmp))
                        g.DrawImageUnscaled(chart, PointToClient(pnlChart.PointToScreen(Point.Empty)));
                    bmp.Save(pngPath, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            finally { panel알람Section.Visible = memoVisible; }
        }
        /// <summary>화면(가격+거래량 차트+OHLC 라벨)을 무손실 비트맵으로 렌더.</summary>
        public Bitmap RenderChartBitmap(int scale = 2)
        {
            // Scales below 1 are raised to 1.
            if (scale < 1) scale = 1;
            // Minimum sizes apply before scaling: an 800x400 price plot at scale 2 gives 1600x800,
            // and a zero-width plot still gives 400.
            int w = Math.Max(200, formsPlotPrice.Width) * scale;
            int h = Math.Max(120, formsPlotPrice.Height) * scale;
            int w2 = Math.Max(200, formsPlotVolume.Width) * scale;
            int h2 = Math.Max(60, formsPlotVolume.Height) * scale;
            // Original scale factors are saved and restored in finally, so the on-screen plots
            // keep their look even when rendering throws.
            double priceSF = formsPlotPrice.Plot.ScaleFactor;
            double volSF = formsPlotVolume.Plot.ScaleFactor;
            byte[] priceImg, volImg;
            try
            {
                formsPlotPrice.Plot.ScaleFactor = scale;   // 라인·텍스트까지 배율 적용
                formsPlotVolume.Plot.ScaleFactor = scale;
                using (var pi = formsPlotPrice.Plot.GetImage(w, h))
                    priceImg = pi.GetImageBytes(ScottPlot.ImageFormat.Bmp, 100);
                using (var vi = formsPlotVolume.Plot.GetImage(w2, h2))
                    volImg = vi.GetImageBytes(ScottPlot.ImageFormat.Bmp, 100);
            }
            finally
            {
                formsPlotPrice.Plot.ScaleFactor = priceSF;
                formsPlotVolume.Plot.ScaleFactor = volSF;
            }
            Bitmap merged = null;
            // If anything fails after the merged bitmap is created, it is disposed before the
            // exception is rethrown.
            try
            {
                using (var msP = new System.IO.MemoryStream(priceImg))
                using (var msV = new System.IO.MemoryStream(volImg))
                using (var pimg = System.Drawing.Image.FromStream(msP))
                using (var vimg = System.Drawing.Image.FromStream(msV))
                {
                    // Width is that of the wider image and height the sum of both; clearing to the
                    // chart background fills whatever the narrower image leaves.
                    merged = new Bitmap(Math.Max(pimg.Width, vimg.Width), pimg.Height + vimg.Height);
                    using (var mg = Graphics.FromImage(merged))
                    {
                        mg.Clear(GlobalSetting.ColorChartDataBg);
                        mg.DrawImageUnscaled(pimg, 0, 0);
                        mg.DrawImageUnscaled(vimg, 0, pimg.Height);
                        // The OHLC legend is placed relative to the price part, and the date box
                        // is shifted down by the price height onto the volume part.
                        DrawOverlayLabel(mg, lblOhlcLegend, scale, 0);
                        DrawOverlayLabel(mg, lblDateBox, scale, pimg.Height);
                    }
                }
                return merged;
            }
            catch { merged?.Dispose(); throw; }
        }
        /// <summary>FormsPlot 위의 오버레이 라벨(Label)을 비트맵에 그림 - 차트 렌더에는 안 잡힘. yOffset: 아래 패널에 그릴 때 위쪽 높이만큼 내림.</summary>
        private static void DrawOverlayLabel(Graphics g, Label lb, int scale, int yOffset)
        {
            if (lb == null || !lb.Visible || string.IsNullOrEmpty(lb.Text)) return;
            // Label positions are multiplied by the scale: Left 10, Top 5 at scale 2 with no
            // offset draws at (20, 10).
            int x = lb.Left * scale; int y = lb.Top * scale + yOffset;
            if (lb.BackColor != System.Drawing.Color.Transparent)     // 투명 배경이면 배경 칠하지 않음
                using (var br = new SolidBrush(lb.BackColor))
                    g.FillRectangle(br, x, y, lb.Width * scale, lb.Height * scale);
            // Font size and padding are scaled to match the enlarged plot; NoPadding stops
            // TextRenderer from adding its own margins.
            using (var f = new System.Drawing.Font(lb.Font.FontFamily, lb.Font.SizeInPoints * scale, lb.Font.Style))
                TextRenderer.DrawText(g, lb.Text, f, new System.Drawing.Point(x + lb.Padding.Left * scale, y + lb.Padding.Top * scale),
                    lb.ForeColor, TextFormatFlags.NoPadding);
        }
        private void chkHtsTo_CheckedChanged(object sender, EventArgs e)
        {
            GlobalSetting.Set_isToHts(chkHtsTo.Checked);
        }
        private void btnRemoveLine_Click(object sender, EventArgs e)
        {
            // With no lines there is no prompt.
            if (lineTable == null || lineTable.Rows.Count == 0) return;
            if (XtraMessageBox.Show("현재 종목의 라인을 전체 삭제하시겠습니까?", "라인 전체 지우기",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // In index chart mode the server deletion uses KOSPI_CODE, otherwise the current
            // stock. AcceptChanges after Clear leaves no pending row changes in the table.
            MySocket.DeleteAllLines(MySocket.GetUserGroupid(), _jisuChartMode ? KOSPI_CODE : currentJmCode);
            lineTable.Clear();
            lineTable.AcceptChanges();
            // The index chart is always redrawn; the regular chart only after initial loading and
            // when candles exist.
            if (_jisuChartMode) { DrawJisuFullChart(); return; }
            if (hasFinishedInitial && totalCnt > 0) DrawChart();
        }
        private void btnRemoveDiagonal_Click(object sender, EventArgs e)
        {
            // Same order as line deletion: confirm, delete on the server for the same code choice,
            // clear locally, redraw.
            if (diagonalList == null || diagonalList.Count == 0) return;
            if (XtraMessageBox.Show("현재 종목의 사선을 전체 삭제하시겠습니까?", "사선 전체 지우기",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            int gid = MySocket.GetUserGroupid();
            string code = _jisuChartMode ? KOSPI_CODE : currentJmCode;
            MySocket.DeleteAllDiagonals(gid, code);
            diagonalList.Clear();
            if (_jisuChartMode) { DrawJisuFullChart(); return; }
            if (hasFinishedInitial && totalCnt > 0) DrawChart();
        }
    }
}
