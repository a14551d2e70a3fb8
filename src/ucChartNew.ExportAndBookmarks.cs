/*
 * Handles this chart control's user actions around price lines, candle export and bookmark labels,
 * and tears the control down on disposal. Pressing Enter in the price box checks for a positive
 * integer, skips a value already in lineTable, then adds a row, saves and redraws. Candle export
 * takes either the window shown by hScrollBar1 or all totalCnt candles, formats it through
 * BuildCandleText, and returns the text to GetVisibleCandleText callers or writes it through a
 * save dialog. Bookmark labels are hit-tested by measuring their text again, and a right-click
 * menu removes the current stock from the clicked group. Dispose detaches static event handlers
 * and releases timers.
 */
using DevExpress.Utils.Formatting;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.Drawing;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraRichEdit;
using ScottPlot.Plottables;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace HEALER
{
    public partial class ucChartNew : XtraUserControl
    {
        // =========================================================================
        // 설정 변경 이벤트
        // =========================================================================
        #region 설정 변경 이벤트

        private void chkHtsFrom_CheckedChanged(object sender, EventArgs e)
        {
            GlobalSetting.Set_isFromHts(chkHtsFrom.Checked);
        }

        private void txtAddLine_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return)
                return;
            // Only Enter is handled; suppressing the key press keeps the single-line box from
            // receiving the Enter character.
            e.SuppressKeyPress = true;

            string input = txtAddLine.Text.Trim();
            int price;
            // Text such as "12.5", "abc", "0" or "-100" leaves the box unchanged and adds nothing.
            if (string.IsNullOrEmpty(input) || !int.TryParse(input, out price) || price <= 0)
                return;

            // 이미 같은 값의 라인이 있으면 중복 추가하지 않음 (deleted 제외)
            foreach (DataRowView rv in lineTable.DefaultView)
            {
                DataRow r = rv.Row;
                if (r.RowState == DataRowState.Deleted)
                    continue;
                if (Convert.ToInt32(r["value"]) != price)
                    continue;
                // With onlyJoogi set, a row with the same price but a different period does not
                // count as a duplicate. Without it, any row with that price blocks the add.
                if (onlyJoogi && r["joogi"].ToString() != joogiStr)
                    continue;
                // A duplicate only clears the box; nothing is saved or redrawn.
                txtAddLine.Text = "";
                return; // 이미 있음
            }

            DataRow newRow = lineTable.NewRow();
            newRow["groupid"] = MySocket.GetUserGroupid();
            // 지수 차트의 보류선은 KOSPI 코드와 주기 "일"로 저장
            newRow["shcode"] = _jisuChartMode ? KOSPI_CODE : currentJmCode;
            newRow["value"] = price;
            newRow["joogi"] = _jisuChartMode ? "일" : joogiStr;

            lineTable.Rows.Add(newRow);

            // The row is saved before the redraw, so the new line is stored even if drawing fails.
            this.MySave();
            if (_jisuChartMode) DrawJisuFullChart(); else this.DrawChart();

            txtAddLine.Text = "";
        }

        private void txtAddLine_Click(object sender, EventArgs e)
        {
            txtAddLine.SelectAll();
        }

        private void btnDwnLoadChartData_Click(object sender, EventArgs e)
        {
            if (_jisuChartMode) { DevExpress.XtraEditors.XtraMessageBox.Show(this, "지수 차트 모드에서는 캔들 내보내기를 지원하지 않습니다.\n(지수 데이터는 별도 배열 — 종목 데이터 오표기 방지)"); return; }
            // With no loaded candles there is nothing to offer, so the menu is never shown.
            if (FullTime == null || totalCnt <= 0)
                return;

            var cms = new ContextMenuStrip();
            cms.Items.Add("보이는 캔들 내보내기", null, (s, ev) => ExportChartDataVisible());
            // Index 0 with count totalCnt covers every loaded candle. The "전체" suffix is appended
            // to the default file name.
            cms.Items.Add("전체 캔들 내보내기", null, (s, ev) => ExportChartDataRange(0, totalCnt, "전체"));
            // 닫힌 메뉴는 항목 클릭 처리가 끝난 뒤 버린다
            cms.Closed += (s, ev) => BeginInvoke(new Action(cms.Dispose));
            cms.Show(btnDwnLoadChartData, new Point(0, btnDwnLoadChartData.Height));
        }

        // 현재 화면 범위만 내보내기 (줌된 화면 반영)
        private void ExportChartDataVisible()
        {
            int startIdx = hScrollBar1.Value;
            int visibleCount = hScrollBar1.LargeChange;
            // The visible window starts at the scroll position and spans LargeChange candles. For
            // example, Value 90, LargeChange 30 and totalCnt 100 give endIdx 119, which is clamped
            // to 99, so 10 candles are exported.
            int endIdx = startIdx + visibleCount - 1;
            if (endIdx >= totalCnt)
                endIdx = totalCnt - 1;
            if (startIdx < 0)
                startIdx = 0;

            int count = endIdx - startIdx + 1;
            if (count <= 0)
            {
                MessageBox.Show("내보낼 캔들이 없습니다.", "알림", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A null suffix makes the file name just the stock name plus the last date.
            ExportChartDataRange(startIdx, count, null);
        }

        // 클립보드 전송용: 화면에 보이는 캔들만 텍스트로 반환 (종목명 + 날짜 O H L C V 형식)
        public string GetVisibleCandleText()
        {
            // Returns null instead of showing a message, so callers must handle the no-data case
            // themselves.
            if (FullTime == null || totalCnt <= 0 || curJm == null)
                return null;

            int startIdx = hScrollBar1.Value;
            int visibleCount = hScrollBar1.LargeChange;
            int endIdx = startIdx + visibleCount - 1;
            if (endIdx >= totalCnt)
                endIdx = totalCnt - 1;
            if (startIdx < 0)
                startIdx = 0;

            int count = endIdx - startIdx + 1;
            if (count <= 0)
                return null;

            return BuildCandleText(startIdx, count);
        }

        // 표시할 시가총액 정보: (시가총액 N억 · yyyy-MM-dd HH:mm 기준)
        // 종목 없음 또는 0억 이하이면 null 반환.
        public string GetStockInfoLine()
        {
            JM jm = curJm;
            if (jm == null) return null;
            // Market cap is truncated to units of 100 million won. For example, 123,456,789,012
            // becomes 1234 and prints as "1,234". Anything under 100 million becomes 0 and yields
            // null.
            long eok = (long)(jm.시가총액 / 100000000.0);
            if (eok <= 0) return null;
            return string.Format("(시가총액 {0}억 · {1:yyyy-MM-dd HH:mm} 기준)",
                eok.ToString("#,#"), DateTime.Now);
        }

        // 캔들 텍스트 생성 (startIdx부터 count개) — 종목명 + 날짜·OHLCV 형식
        private string BuildCandleText(int startIdx, int count)
        {
            if (FullTime == null || totalCnt <= 0 || curJm == null)
                return null;
            // Rejects any range that would read past the loaded arrays. For example, startIdx 95
            // with count 10 and totalCnt 100 returns null.
            if (startIdx < 0 || count <= 0 || startIdx + count > totalCnt)
                return null;

            System.Text.StringBuilder value = new System.Text.StringBuilder();
            // The output is the stock name line, a header line, then one line per candle in index
            // order.
            value.AppendLine(curJm.종목명);
            value.AppendLine("일자 시가 고가 저가 종가 거래량 거래대금");
            int endIdx = startIdx + count;
            for (int i = startIdx; i < endIdx; i++)
            {
                // Each row is space-separated with thousands separators inside the numbers, so
                // consumers must split on spaces, not commas. A zero value prints as "0", so the
                // column count never changes; every period writes the 8-digit date its readers parse.
                value.Append(FullTime[i].ToString("yyyyMMdd"));
                value.Append(" ");
                value.Append(FullOpen[i].ToString("#,0"));
                value.Append(" ");
                value.Append(FullHigh[i].ToString("#,0"));
                value.Append(" ");
                value.Append(FullLow[i].ToString("#,0"));
                value.Append(" ");
                value.Append(FullClose[i].ToString("#,0"));
                value.Append(" ");
                value.Append(FullVol[i].ToString("#,0"));
                value.Append(" ");
                value.AppendLine(FullValue[i].ToString("#,0"));
            }

            return value.ToString();
        }

        private void ExportChartDataRange(int startIdx, int count, string suffix)
        {
            string textToSave = BuildCandleText(startIdx, count);
            if (textToSave == null)
                return;

            int endIdx = startIdx + count - 1;
            // The file name uses the date of the last exported candle, not the first.
            string lastDate = FullTime[endIdx].ToString("yyyyMMdd");

            using SaveFileDialog sfd = new SaveFileDialog();
            sfd.FileName = string.IsNullOrEmpty(suffix)
                ? curJm.종목명 + "_" + lastDate
                : curJm.종목명 + "_" + lastDate + "_" + suffix;
            sfd.Title = "차트 데이터 파일 저장 위치 선택";
            sfd.DefaultExt = "txt";
            sfd.Filter = "텍스트 파일 (*.txt)|*.txt|모든 파일 (*.*)|*.*";
            sfd.FilterIndex = 1;
            sfd.RestoreDirectory = true;

            // Cancelling the dialog writes nothing. A failed write is reported in a message box
            // and not rethrown.
            if (sfd.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    // File.WriteAllText with no encoding argument writes UTF-8 without a byte
                    // order mark, so the Korean name and header keep their characters.
                    File.WriteAllText(sfd.FileName, textToSave);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"파일 저장 중 오류가 발생했습니다: {ex.Message}", "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void SetBookmark()
        {
        }

        // 종목 코드에 해당하는 북마크 그룹(ID, 이름) 목록 — 다중 북마크 지원.
        private List<(int id, string name)> GetBookmarkGroups(string _shcode)
        {
            var groups = new List<(int id, string name)>();
            var parents = MySocket.ServerBookmarkParents;
            var children = MySocket.ServerBookmarkChildren;
            // If either server bookmark list is not loaded yet, the result is an empty list rather
            // than null.
            if (parents == null || children == null) return groups;
            var pids = new List<int>();
            foreach (var child in children)
            {
                // Group order follows the order of the children list. Two children with this code
                // under the same parent add that group twice.
                if (child.shcode == _shcode) pids.Add(child.bookmarkPid);
            }
            for (int i = 0; i < pids.Count; i++)
            {
                var parent = parents.FirstOrDefault(p => p.ID == pids[i]);
                if (parent != null) groups.Add((parent.ID, parent.groupName));
            }
            return groups;
        }

        // 북마크 라벨 클릭 좌표 → null(미클릭) 또는 (parentId, groupName)
        private (int id, string name)? HitTestBookmark(int x, int y)
        {
            if (_bookmarkAnnotationItems.Count == 0) return null;
            var rect = formsPlotPrice.Plot.LastRender.DataRect;
            if (rect.Width <= 0 || rect.Height <= 0) return null;
            // Labels are laid out left to right from 5 pixels inside the plot's data area. Each
            // label is as wide as its measured text, and one space width separates neighbouring
            // labels.
            int labelX = (int)rect.Left + 5;
            int labelY = (int)rect.Top + 5;
            using (var font = new Font("굴림", 14, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                int spaceW = TextRenderer.MeasureText(" ", font).Width;
                int textH = TextRenderer.MeasureText("가", font).Height;
                const int padY = 4;
                const int padX = 2;
                int cx = labelX;
                foreach (var item in _bookmarkAnnotationItems)
                {
                    int w = TextRenderer.MeasureText(item.Item2, font).Width;
                    // The hit box is widened by 2 pixels on each side and 4 pixels above and below
                    // the text. With labels 40 and 60 pixels wide and a 4-pixel space, the second
                    // label starts 44 pixels after the first one.
                    if (x >= cx - padX && x <= cx + w + padX && y >= labelY - padY && y <= labelY + textH + padY)
                        return (item.Item1, item.Item2);
                    cx += w + spaceW;
                }
            }
            return null;
        }

        // 북마크 라벨의 [선택 북마크 삭제] 우클릭 메뉴
        private void ShowBookmarkDeleteMenu(int parentId, string groupName, Point location)
        {
            var cms = new ContextMenuStrip();
            cms.Items.Add("[" + groupName + "] 북마크에서 삭제", null, (s, ev) =>
            {
                // The stock is read when the item is clicked, not when the menu opens, so the
                // deletion applies to whatever stock is current at that moment.
                if (curJm == null) return;
                GlobalCurrent.북마크삭제(parentId, curJm.종목코드);
                if (listBoxBookmark.Visible)
                    listBoxBookmark.Invalidate();
                // The chart is redrawn so the removed group's label disappears.
                DrawChart();
            });
            cms.Closed += (s, ev) =>
            {
                _bookmarkMenuOpen = false;
                _bookmarkMenuEverClosed = true;
                // Environment.TickCount counts milliseconds and wraps around, so the stored tick
                // is only meaningful as a difference from a later tick.
                _bookmarkMenuClosedTick = Environment.TickCount;
                BeginInvoke(new Action(cms.Dispose));   // 항목 클릭 처리가 끝난 뒤 버린다
            };
            // The open flag is set before Show, and only the Closed handler clears it.
            _bookmarkMenuOpen = true;
            cms.Show(formsPlotPrice, location);
        }

        #endregion

        /// <summary>이 컨트롤이 소유한 타이머·이벤트 구독 해제 + 리소스 정리</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // 전역 이벤트 구독 해제
                ClassEbest.EbestChartReceive8412 -= new ClassEbest.MyDelegate8412(ClassEbest_EbestChartReceive8412);
                ClassEbest.EbestChartReceive8410 -= new ClassEbest.MyDelegate8410(ClassEbest_EbestChartReceive8410);
                GlobalCurrent.CurrentJmcodeChanged -= new GlobalCurrent.MyDel_CurrentChanged(ClassCurrent_CurrentJmcodeChanged);
                ClassEbest.EbestJisuUpdated -= OnJisuUpdated;
                ClassEbest.EbestJisuMinuteUpdated -= OnJisuMinuteReceived;
                MySocket.OnLineNotify -= OnLineNotifyReceived;
                GlobalSetting.ColorsChanged -= GlobalSetting_ColorsChanged;

                // fmain 핸들러 해제
                if (fmain != null)
                    fmain.thisReady -= new FrmMain.MyDelViewrReady(_fmain_thisReady1);

                // 타이머 정리
                _realChartTimer?.Stop();
                // Each timer is stopped before it is disposed, so none fires during teardown.
                _realChartTimer?.Dispose();
                _tokenTimer?.Stop();
                _tokenTimer?.Dispose();
                _chartRetryTimer?.Dispose();

                // 오버레이 참조 해제
                _infoOverlay?.Dispose();

                if (components != null)
                    components.Dispose();
            }
            // The base Dispose runs on both the disposing and finalizer paths.
            base.Dispose(disposing);
        }
    }
}
