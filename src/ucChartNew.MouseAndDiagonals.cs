/*
 * Handles mouse input on a price chart and a volume chart: a crosshair with an OHLC legend and a
 * floating info window, panning by drag, zooming by wheel through the horizontal scroll bar,
 * drawing and adjusting trend lines (diagonals), and toggling horizontal lines stored in
 * lineTable. There are two modes: the stock chart, and an index mode (_jisuChartMode) in which the
 * upper plot holds KOSPI and the lower plot holds KOSDAQ. A diagonal is built in three steps.
 * MouseDown stores the start bar date and price in curJm and sets 사선그리는중. Each MouseMove
 * recomputes the end point with ExtrapolateDiagonalEndPoint. MouseUp sends the finished line to
 * MySocket.InsertDiagonal and adds it to the local list. 선택된사선 and panelControl3 are shared
 * between the click handlers and the adjust buttons: a hit selects a line, and the arrow buttons
 * change it until Apply sends it with UpdateDiagonal.
 */
using DevExpress.XtraEditors;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.TickGenerators;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using DevExpress.XtraBars;

namespace HEALER
{
    public partial class ucChartNew : DevExpress.XtraEditors.XtraUserControl
    {

        #region 마우스 오버 Chart 측정

        /// <summary>
        /// Creates the info window on first use, and again after it has been disposed. Its Owner is
        /// set to the form that holds this control, so the window is tied to that form.
        /// </summary>
        private ucChartNew.InfoOverlay GetOverlay() {
            if (_infoOverlay == null || _infoOverlay.IsDisposed) {
                _infoOverlay = new ucChartNew.InfoOverlay();
                _infoOverlay.Owner = this.FindForm();
            }
            return _infoOverlay;
        }

        // 현재 마우스 커서가 가격/거래량 차트 위에 있는지 확인
        private bool IsMouseOverAnyChart()
        {
            // Reads the screen cursor position instead of event coordinates, so any handler can
            // call this. It converts the point into each plot's client space before the bounds
            // test.
            Point cursorPos = System.Windows.Forms.Cursor.Position;
            if (formsPlotPrice.ClientRectangle.Contains(formsPlotPrice.PointToClient(cursorPos))) return true;
            if (formsPlotVolume.ClientRectangle.Contains(formsPlotVolume.PointToClient(cursorPos))) return true;
            return false;
        }

        // 추적 결과를 정보창에 반영 (사선 작업 중이거나 차트 밖이면 숨김)
        private void ApplyTrackResult(TrackResult r, bool fromVolume = false)
        {
            // The tracked price and pixel are stored before the hide check, so currentYvalue stays
            // current even while the window is hidden.
            currentYvalue = r.YValue;
            currentYpixel = r.YPixel;
            // The window is hidden while either diagonal button is pressed, while a line is being
            // drawn, or once the cursor is over neither chart.
            if (btnDiagonal.Checked || 사선그리는중
                || (_jisuChartMode && _btnDiagonalKosdaq != null && _btnDiagonalKosdaq.Checked)
                || !IsMouseOverAnyChart())
            {
                _infoOverlay?.Hide();
                return;
            }

            var overlay = GetOverlay();
            overlay.UpdateContent(r);
            // For moves on the volume chart, the window keeps the cursor's x but its bottom edge
            // sits on the price chart's bottom. Example: with a price chart 400 px high and a
            // window 120 px high, the window's top is at client y 280 of the price chart, in
            // screen coordinates.
            if (fromVolume)
            {
                // 거래량 차트에서 온 경우 가격 차트 하단에 붙여 표시
                Point priceBottom = formsPlotPrice.PointToScreen(new Point(0, formsPlotPrice.Height));
                Point pnlScreen = formsPlotPrice.PointToScreen(r.PnlLocation);
                overlay.Location = new Point(pnlScreen.X, priceBottom.Y - overlay.Height);
            }
            else
            {
                // PnlLocation is 16 px right of the cursor and 90 px above it, clipped at 0. It is
                // converted from price-plot client coordinates to screen coordinates.
                overlay.Location = formsPlotPrice.PointToScreen(r.PnlLocation);
            }
            if (!overlay.Visible) overlay.Show();
        }

        #endregion

        #region 사선 그리기
        /// <summary>
        /// True from a left MouseDown in diagonal mode until the matching MouseUp. MouseMove uses
        /// it to keep moving the end point instead of panning or tracking.
        /// </summary>
        private bool 사선그리는중 { get; set; }

        /// <summary>
        /// Holds the last tracked or clicked price. A right click that adds a horizontal line
        /// stores this value, rounded to an int.
        /// </summary>
        private double currentYvalue { get; set; }   // update properties
        /// <summary>
        /// Set to the rounded price of the last horizontal line added on the stock chart.
        /// </summary>
        private int addedYvalue { get; set; }    // update properties
        #endregion

        #region 사선  마우스 작업

        private void FormsPlotPrice_MouseDown(object sender, MouseEventArgs e)
        {
            // 우클릭 메뉴가 떠 있거나 방금 닫혔으면 (추가 우클릭 등) 무시 → 오삭제 방지
            // 삭제 메뉴가 떠 있거나 방금 닫혔으면, 같은 우클릭을 차트 패닝/라벨삭제로 재해석하지 않는다.
            if (e.Button == MouseButtons.Right) {
                // While the bookmark menu is open, right clicks are ignored here.
                if (_bookmarkMenuOpen) {
                    return;
                }
                // TickCount is in milliseconds. Example: if the menu closed at tick 10000, a right
                // click at tick 10200 is 200 ms later, below 250, and is dropped.
                if (_bookmarkMenuEverClosed && Environment.TickCount - _bookmarkMenuClosedTick < 250) {
                    return;
                }
            }

            // 차트 우클릭 삭제 기능(boolJotDel)
            if (e.Button == MouseButtons.Right && _bookmarkAnnotationItems.Count > 0) {
                // The hit returns a pair that is passed unchanged to the delete menu, and the menu
                // is placed at the click point.
                var hitBm = HitTestBookmark(e.X, e.Y);
                if (hitBm.HasValue) {
                    ShowBookmarkDeleteMenu(hitBm.Value.Item1, hitBm.Value.Item2, e.Location);
                    return;
                }
            }

        // 지수 모드에서 KOSDAQ 사선 버튼이 눌려 있으면 끈다.
        if (_jisuChartMode && _btnDiagonalKosdaq != null && _btnDiagonalKosdaq.Checked)
        _btnDiagonalKosdaq.Checked = false;
        // 차트 드래그(PAN)
        if (e.Button == MouseButtons.Left && !btnDiagonal.Checked) {
            // Any left click with the diagonal button off starts a pan, even when the same click
            // also selects a line below. PanChart then follows the mouse until MouseUp clears
            // _chartDragging.
            _chartDragging = true;
            _dragStartX = e.X;
            _dragStartScrollVal = hScrollBar1.Value;
            formsPlotPrice.Cursor = Cursors.Hand;
        }

        // The index chart is handled entirely in this branch, which always returns. The stock
        // logic below never runs in index mode.
        if (_jisuChartMode) {
            // 분봉 지수에는 사선·보류선이 표시되지 않으므로 클릭으로 지우거나 저장하지 않는다
            if (_jisuMinuteMode) return;
            // (A) 사선 모드 + 드래그 시작: 위치/최신 날짜 초기화
            if (btnDiagonal.Checked && isDispDiagonal && e.Button == MouseButtons.Left) {
                // Starting a drag on the upper (KOSPI) chart. _jisuDiagOnKosdaq stays false, so
                // the price-plot move and up handlers own this drawing.
                사선그리는중 = true;
                _jisuDiagOnKosdaq = false; // KOSPI로 시작
                _infoOverlay?.Hide();
                사선시작X = e.X; 사선시작Y = e.Y;
                사선끝X = e.X; 사선끝Y = e.Y;

                // The plot's X coordinate is a bar index within the view. Rounding and clamping
                // keep it inside viewTime. Example: X 12.6 becomes 13, and -0.4 becomes 0.
                var coord = formsPlotPrice.Plot.GetCoordinates(new Pixel(e.X, e.Y));
                int idx = (int)Math.Round(coord.X);
                if (idx < 0) idx = 0;
                if (idx >= viewTime.Length) idx = viewTime.Length - 1;
                curJm.xDate1 = viewTime[idx];
                // Index diagonals store the plot Y directly, with no log conversion.
                curJm.yValue1 = coord.Y;
                curJm.xDate2 = curJm.xDate1;
                curJm.yValue2 = curJm.yValue1;
            } else if (e.Button == MouseButtons.Left && !btnDiagonal.Checked) {
                // (B) 일반 클릭: 기존 사선/보류선 선택·조정 패널 토글
                var hitD = FindNearestJisuDiagonal(formsPlotPrice, _jisuDiagKospi, GlobalChart.KospiDates, hScrollBar1.Value, e.X, e.Y, 8);
                if (hitD != null) {
                    선택된사선 = hitD;
                    // false places the adjust panel for the upper chart. The lower chart's handler
                    // passes true.
                    MoveDiagAdjustPanel(false);
                    panelControl3.Visible = true;
                    DrawJisuFullChart();
                    return;
                }
                // A left click on empty space closes an open adjust panel and clears the
                // selection, so the line is redrawn in its own color.
                if (panelControl3.Visible) {
                    선택된사선 = null;
                    panelControl3.Visible = false;
                    DrawJisuFullChart();
                }
            }

            // (C) 우클릭: FindNearestJisuDiagonal로 사선 삭제
        if (e.Button == MouseButtons.Right)
            {
                // Every right click drops the selection first. The chart is redrawn only when
                // something was selected, so the contrast color goes away.
                bool wasSelDiag = (선택된사선 != null);
                선택된사선 = null;
                panelControl3.Visible = false;
                if (wasSelDiag) DrawJisuFullChart();

                var coordY = formsPlotPrice.Plot.GetCoordinates(new Pixel(e.X, e.Y));
                // Kept for the horizontal line that may be added further down.
                currentYvalue = coordY.Y;

                var hitC = FindNearestJisuDiagonal(formsPlotPrice, _jisuDiagKospi, GlobalChart.KospiDates, hScrollBar1.Value, e.X, e.Y, 8);
                if (hitC != null) {
                    // The server row is deleted by Id, GroupId and Shcode, then the item is
                    // removed locally. diagonalList is pointed at the KOSPI list again after the
                    // removal.
                    MySocket.DeleteDiagonal(hitC.Id, hitC.GroupId, hitC.Shcode);
                    _jisuDiagKospi.Remove(hitC);
                    diagonalList = _jisuDiagKospi;
                    DrawJisuFullChart();
                    return;
                }

                // (D) 우클릭: 보류선 삭제 — 지수는 shcode가 'JS0001'
                var coordC = formsPlotPrice.Plot.GetCoordinates(new Pixel(e.X, e.Y - 2));
                var coordD2 = formsPlotPrice.Plot.GetCoordinates(new Pixel(e.X, e.Y + 2));
                double hitHigh = coordC.Y, hitLow = coordD2.Y;
                if (hitHigh < hitLow) (hitHigh, hitLow) = (hitLow, hitHigh);

                bool deleted = false;
                // Only the first line inside the band is deleted, because of the break, so lines
                // that overlap are removed one per click. Rows already marked Deleted are skipped.
                foreach (System.Data.DataRowView rowView in lineTable.DefaultView)
                {
                    DataRow r = rowView.Row;
                    if (r.RowState != DataRowState.Deleted)
                    {
                        // Line values are stored as ints, so the comparison uses the stored whole
                        // number against the fractional band.
                        int val = Convert.ToInt32(r["value"]);
                        if (hitLow <= val && val <= hitHigh)
                        {
                            r.Delete();
                            deleted = true;
                            break;
                        }
                    }
                }
                // When no line was inside the band, the click adds one at the clicked price
                // instead. A right click therefore toggles a line at that level.
                if (!deleted)
                {
                    DataRow row = lineTable.NewRow();
                    row["groupid"] = MySocket.GetUserGroupid();
                    row["shcode"] = KOSPI_CODE;             // ← 지수 보류선은 KOSPI 코드로 저장
                    row["value"] = Convert.ToInt32(currentYvalue);
                    row["joogi"] = "일";
                    lineTable.Rows.Add(row);
                }
                // The changes are sent and then accepted, and the chart is redrawn from lineTable.
                MySave();
                DrawJisuFullChart();
            }
            return;
            }
            // 위까지 지수 분기 전용 — 아래부터는 종목차트/일자차트 로직

            // (1) 차트 상태 확인
            if (FullTime == null || totalCnt < 1 || totalCnt == 0) return;
            // When lines and diagonals are both hidden and diagonal mode is off, no click on the
            // stock chart has any effect.
            if (!isDispLine && !isDispDiagonal && !btnDiagonal.Checked) return;

            // =======================================================
            // (2) 좌클릭: 사선(추세선) 시작
            // =======================================================
            if (btnDiagonal.Checked)
            {
                // In diagonal mode, only a left click with diagonals shown starts a line. Right
                // clicks and other buttons fall through without doing anything.
                if (e.Button == MouseButtons.Left && isDispDiagonal)
                {
                    사선그리는중 = true;
                    _infoOverlay?.Hide();
                    사선시작X = e.X; 사선시작Y = e.Y;
                    사선끝X = e.X; 사선끝Y = e.Y;

                    var coord = formsPlotPrice.Plot.GetCoordinates(new Pixel(e.X, e.Y));
                    int idx = (int)Math.Round(coord.X);
                    if (idx < 0) idx = 0;
                    if (idx >= viewTime.Length) idx = viewTime.Length - 1;
                    double rawY = coord.Y;
                    // On a log axis the plot Y is log10 of the price, so it is converted back
                    // before it is stored. Example: Y 4.0 becomes 10000.
                    if (logScaleCheck) rawY = Math.Pow(10, rawY);
                    curJm.xDate1 = viewTime[idx];
                    curJm.yValue1 = rawY;
                    curJm.xDate2 = curJm.xDate1;
                    curJm.yValue2 = curJm.yValue1;
                    return;
                }
            }
            else
            {
                // ===================================================
                // (3) 가격 보류선 계산 및 클릭 → Delete 처리
                // ===================================================
                var coordA = formsPlotPrice.Plot.GetCoordinates(new Pixel(e.X, e.Y));
                double tempYvalue = coordA.Y;                 // GUI가 표시 중인 값(로그 변환 상태)
                // Stored prices are always real prices, whatever the axis scale.
                if (logScaleCheck) tempYvalue = Math.Pow(10, tempYvalue);
                currentYvalue = tempYvalue;
                currentYpixel = e.Y;

                // The same ±2 px band as in the index branch, with each edge converted from log
                // space when needed.
                var coordB = formsPlotPrice.Plot.GetCoordinates(new Pixel(e.X, e.Y - 2));
                var coordC = formsPlotPrice.Plot.GetCoordinates(new Pixel(e.X, e.Y + 2));
                double hitHigh = logScaleCheck ? Math.Pow(10, coordB.Y) : coordB.Y;
                double hitLow = logScaleCheck ? Math.Pow(10, coordC.Y) : coordC.Y;
                if (hitHigh < hitLow) { var t = hitHigh; hitHigh = hitLow; hitLow = t; }

                if (e.Button == MouseButtons.Left)
                {
                    // Diagonals are hit-tested only while they are shown. Otherwise a left click
                    // just closes an open adjust panel.
                    var hitD = isDispDiagonal ? FindNearestDiagonal(e.X, e.Y, 8.0) : null;
                    if (hitD != null)
                    {
                        선택된사선 = hitD;
                        panelControl3.Visible = true;
                        DrawChart();
                        return;
                    }
                    if (panelControl3.Visible)
                    {
                        선택된사선 = null;
                        panelControl3.Visible = false;
                        DrawChart();
                    }
                }

                // A right click first tries to delete a diagonal. When none is hit and lines are
                // shown, it toggles a horizontal line.
                if (e.Button == MouseButtons.Right)
                {
                    bool wasSelDiag = (선택된사선 != null);
                    선택된사선 = null;
                    panelControl3.Visible = false;
                    if (wasSelDiag) DrawChart();

                    // (i) 우클릭: FindNearestDiagonal로 사선 삭제
                    var hitD = isDispDiagonal ? FindNearestDiagonal(e.X, e.Y, 8.0) : null;
                    if (hitD != null)
                    {
                        MySocket.DeleteDiagonal(hitD.Id, hitD.GroupId, hitD.Shcode);
                        diagonalList.Remove(hitD);
                        DrawChart();
                        return;
                    }

                    // With horizontal lines hidden, a right click that misses every diagonal does
                    // nothing.
                    if (!isDispLine) return;

                    // ---------------------------------------------------
                    // (ii) 가격 보류선 Delete 로직
                    // ---------------------------------------------------
                        bool deleted = false;
                        // The first line whose value falls in the band is deleted. Later matches
                        // survive until the next click.
                        foreach (DataRowView rowView in lineTable.DefaultView)
                        {
                            DataRow r = rowView.Row;
                            if (r.RowState != DataRowState.Deleted)
                            {
                                int val = Convert.ToInt32(r["value"]);
                                // When onlyJoogi is set, only lines of the current period
                                // (joogiStr) can be hit. Otherwise a line of any period at that
                                // price is deleted.
                                if (onlyJoogi)
                                {
                                    if (r["joogi"].ToString() == joogiStr && hitLow <= val && val <= hitHigh)
                                    {
                                        r.Delete();
                                        deleted = true;
                                        break;
                                    }
                                }
                                else
                                {
                                    if (hitLow <= val && val <= hitHigh)
                                    {
                                        r.Delete();
                                        deleted = true;
                                        break;
                                    }
                                }

                            }
                        }

                        if (!deleted)
                        {
                        // The new row stores the clicked price rounded to an int, together with
                        // the current stock code and period.
                        addedYvalue = Convert.ToInt32(currentYvalue);
                        DataRow row = lineTable.NewRow();
                            row["groupid"] = MySocket.GetUserGroupid();
                            row["shcode"] = currentJmCode;
                            row["value"] = Convert.ToInt32(currentYvalue);
                            row["joogi"] = joogiStr;
                            lineTable.Rows.Add(row);
                        }

                        MySave();
                        // 라벨 글자길이가 바뀌면 오른쪽이 가려지므로 표시 개수와 스크롤 위치를 다시 맞춘다
                        {
                        // Finds the largest remaining line value. The width of its "#,#" text is
                        // compared with 라인글자길이, the width the layout was last sized for. Example:
                        // a maximum of 98,500 gives 6 characters, and adding 105,000 makes it 7,
                        // which triggers the refit.
                        int maxVal = 0;
                        foreach (DataRowView pv in lineTable.DefaultView) { DataRow pr = pv.Row; if (pr.RowState == DataRowState.Deleted) continue; int pval = Convert.ToInt32(pr["value"]); if (pval > maxVal) maxVal = pval; }
                        if (라인글자길이 != maxVal.ToString("#,#").Length) {
                            int drawPoints = (int)intInputCntView.Value;
                            // 캔들너비 is saved before 표시개수측정 and restored after it, so only the
                            // visible count changes.
                            int savedCandleW = 캔들너비;
                            int newVisible = 표시개수측정();
                            캔들너비 = savedCandleW;
                            int oldScroll = hScrollBar1.Value;
                            hScrollBar1.LargeChange = newVisible;
                            intInputCntView.Value = newVisible;
                            // Keeps the right edge of the view in place. Example: with scroll 200,
                            // 120 bars before and 115 bars now, the new scroll is 205 and the last
                            // visible bar stays at 320. The value is clamped at 0.
                            int candidate = oldScroll + drawPoints - newVisible;
                            hScrollBar1.Value = candidate > 0 ? candidate : 0;
                            // -1 marks the cached line-area width as stale for the next draw.
                            _cachedLineAreaPx = -1; // 보류선 변경 → overlay 플롯영역 캐시 무효화
                        }
                        DrawChart();
                        }
                }
            }
        }

        #endregion

        #region 차트 이벤트

        /// <summary>
        /// 클릭한 픽셀 근처의 사선을 찾음 (픽셀 거리 임계값 threshold 이내)
        /// </summary>
        private DiagonalItem FindNearestDiagonal(int mouseX, int mouseY, double threshold)
        {
            // Converts each line's endpoints from dates and prices into pixels on the price plot,
            // then measures the cursor's distance to the drawn segment. It returns the first line
            // in list order that is within the threshold, not the nearest one.
            if (viewTime == null || viewTime.Length == 0) return null;

            foreach (var line in diagonalList)
            {
                // viewTime[extraPoints]로 뷰 시작 인덱스 찾기
                int extraPts = extraPoints;
                // viewTime[extraPts] is taken as the first real bar of the view. Its position in
                // FullTime maps full-array indices to plot X, so plot X = full index −
                // viewStartIdx + extraPts.
                int viewStartIdx = -1;
                if (FullTime != null && viewTime.Length > extraPts)
                    viewStartIdx = Array.IndexOf(FullTime, viewTime[Math.Min(extraPts, viewTime.Length - 1)], 0, totalCnt);
                // If the view start cannot be found in FullTime, no line can be placed, so each
                // line is skipped.
                if (viewStartIdx < 0) continue;

                // For dates beyond the data, FindDateIndex returns extrapolated indices outside
                // 0..totalCnt−1, so lines that reach past the last bar can still be hit.
                int startIdx = FindDateIndex(FullTime, totalCnt, line.Date1);
                int endIdx = FindDateIndex(FullTime, totalCnt, line.Date2);
                if (startIdx == FIND_DATE_FAIL || endIdx == FIND_DATE_FAIL) continue;

                // extraPts 오프셋 적용
                double x1 = startIdx - viewStartIdx + extraPts;
                double x2 = endIdx - viewStartIdx + extraPts;
                double y1 = line.Price1;
                // Prices are converted to log10 to match a log axis. Values of 0 or below are left
                // as they are.
                if (logScaleCheck && y1 > 0) y1 = Math.Log10(y1);
                double y2 = line.Price2;
                if (logScaleCheck && y2 > 0) y2 = Math.Log10(y2);
                var p1px = formsPlotPrice.Plot.GetPixel(new Coordinates(x1, y1));
                var p2px = formsPlotPrice.Plot.GetPixel(new Coordinates(x2, y2));

                // 점과 직선 최소 거리
                double dx = p2px.X - p1px.X;
                double dy = p2px.Y - p1px.Y;
                double len2 = dx * dx + dy * dy;
                // Segments shorter than 1 px are skipped. This also keeps len2 from being a
                // divisor near zero.
                if (len2 < 1.0) continue;

                // t is the projection of the cursor onto the line through both endpoints, measured
                // in units of the segment length, kept on the drawn segment (0..1).
                double t = Math.Max(0, Math.Min(1, ((mouseX - p1px.X) * dx + (mouseY - p1px.Y) * dy) / len2));
                double closestX = p1px.X + t * dx;
                double closestY = p1px.Y + t * dy;

                // Example: endpoints at (0,0) and (100,0) with the mouse at (50,6) give t = 0.5,
                // the closest point (50,0) and a distance of 6, which is within the 8 px
                // threshold.
                double dist = Math.Sqrt((mouseX - closestX) * (mouseX - closestX)
                                      + (mouseY - closestY) * (mouseY - closestY));
                if (dist <= threshold) return line;
            }
            return null;
        }

        /// <summary>
        /// 사선 그리는 중 마우스 위치로 끝점 추정.
        /// 지수 사선(_jisuChartMode)은 활성 차트의 스크롤/날짜 배열(_jisuDiagOnKosdaq 기준) 기준으로.
        /// </summary>
        private void ExtrapolateDiagonalEndPoint(int mx, int my)
        {
            // Turns the current mouse pixel into the end date and price of the line being drawn.
            // Inside the view it uses viewTime. Past either end of the data it extrapolates dates
            // with the average bar spacing, so a line can end in the empty area or before the
            // first bar.
            if (formsPlotPrice == null || viewTime == null) return;
            if (_jisuChartMode)
            {
                // 현재 보고 있는 지수(코스피/코스닥)의 축 배열 기준으로 끝점 계산
                var _dates = _jisuDiagOnKosdaq ? GlobalChart.KosdaqDates : GlobalChart.KospiDates;
                // A drawing started on the lower chart uses the volume plot and KOSDAQ dates.
                // Otherwise the KOSPI dates and the price plot are used.
                var _plot  = _jisuDiagOnKosdaq ? formsPlotVolume : formsPlotPrice;
                if (_dates == null || _dates.Length < 2)
                    return;
                try
                {
                    var endCoordRaw = _plot.Plot.GetCoordinates(new Pixel(mx, my));
                    curJm.yValue2 = endCoordRaw.Y;          // 지수 사선은 로그축 안 씀
                    int rawX = (int)Math.Round(endCoordRaw.X);
                    int scrollVal = hScrollBar1.Value;
                    // Inside the view, the rounded X picks the bar's date directly.
                    if (rawX >= 0 && rawX < viewTime.Length)
                    {
                        curJm.xDate2 = viewTime[rawX];
                    }
                    else
                    {
                        // Outside the view, the date index is the scroll value plus X, and it is
                        // extrapolated past either end of the date array. Example: 1000 dates
                        // spanning 1998 days give a step of 2 days, so index 1004 lands 5 steps,
                        // or 10 days, after the last date.
                        int dateIdx = scrollVal + rawX;
                        if (dateIdx >= 0 && dateIdx < _dates.Length)        curJm.xDate2 = _dates[dateIdx];
                        else if (dateIdx >= _dates.Length)
                        {
                            long dayStep = (_dates[_dates.Length - 1].Ticks - _dates[0].Ticks) / (_dates.Length - 1);
                            curJm.xDate2 = _dates[_dates.Length - 1].AddTicks(dayStep * (dateIdx - (_dates.Length - 1)));
                        }
                        else
                        {
                            long dayStep = (_dates[_dates.Length - 1].Ticks - _dates[0].Ticks) / (_dates.Length - 1);
                            // dateIdx is negative here, so the date is counted back from the first
                            // date.
                            curJm.xDate2 = _dates[0].AddTicks(dayStep * dateIdx);
                        }
                    }
                }
                catch { }
                return;
            }
            // At least two bars are needed to derive a spacing for extrapolation.
            if (totalCnt < 2) return;

            try
            {
                var endCoordRaw = formsPlotPrice.Plot.GetCoordinates(new Pixel(mx, my));
                double endRaw = endCoordRaw.Y;
                // The end price is stored as a real price, the same way as the start price in
                // MouseDown.
                if (logScaleCheck) endRaw = Math.Pow(10, endRaw);
                curJm.yValue2 = endRaw;

                // xDate2: y2와 동일한 GetCoordinates에서 rawX 추출 — 좌표 1회 계산으로 y/x 일관성 보장
                int rawX = (int)Math.Round(endCoordRaw.X);

                if (rawX >= 0 && rawX < viewTime.Length)
                {
                    curJm.xDate2 = viewTime[rawX];
                }
                else if (rawX >= viewTime.Length)
                {
                    // 차트 오른쪽 extraPoints 영역: 마지막 봉 이후는 평균 봉 간격으로 외삽
                    int extraPts = extraPoints;
                    // Locates the view start in FullTime, which converts plot X into a full-array
                    // index.
                    int viewStartIdx = Array.IndexOf(FullTime, viewTime[Math.Min(extraPts, viewTime.Length - 1)], 0, totalCnt);
                    if (viewStartIdx < 0) return;
                    // Example: with viewStartIdx 500, extraPts 5 and rawX 130, the index is 625.
                    // If totalCnt is 600, the date becomes 25 average steps after the last bar.
                    int fullDayIdx = viewStartIdx + (rawX - extraPts);
                    if (fullDayIdx >= 0 && fullDayIdx < totalCnt)
                    {
                        curJm.xDate2 = FullTime[fullDayIdx];
                    }
                    else if (fullDayIdx >= totalCnt)
                    {
                        long dayStep = totalCnt > 1 ? (FullTime[totalCnt - 1].Ticks - FullTime[0].Ticks) / (totalCnt - 1) : TimeSpan.TicksPerDay;
                        curJm.xDate2 = FullTime[totalCnt - 1].AddTicks(dayStep * (fullDayIdx - (totalCnt - 1)));
                    }
                }
                else
                {
                    // 차트 왼쪽(rawX < 0): 첫 번째 봉 왼쪽 영역 — 앞에서부터 거슬러감
                    int extraPts = extraPoints;
                    // The same mapping as on the right side, applied to the area left of the view.
                    int viewStartIdx = Array.IndexOf(FullTime, viewTime[Math.Min(extraPts, viewTime.Length - 1)], 0, totalCnt);
                    if (viewStartIdx < 0) return;
                    int fullDayIdx = viewStartIdx + (rawX - extraPts); // 음수
                    if (fullDayIdx >= 0 && fullDayIdx < totalCnt)
                    {
                        curJm.xDate2 = FullTime[fullDayIdx];
                    }
                    else
                    {
                        long dayStep = totalCnt > 1 ? (FullTime[totalCnt - 1].Ticks - FullTime[0].Ticks) / (totalCnt - 1) : TimeSpan.TicksPerDay;
                        // When the index is below 0, the negative multiple of dayStep moves the
                        // date before the first bar.
                        curJm.xDate2 = FullTime[0].AddTicks(dayStep * fullDayIdx);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Ends either a pan or a KOSPI or stock diagonal. A pan is checked first and returns at
        /// once. KOSDAQ drawings are finished in FormsPlotVolume_MouseUp instead.
        /// </summary>
        private void FormsPlotPrice_MouseUp(object sender, MouseEventArgs e)
        {
            // 차트 드래그 끝
            if (_chartDragging)
            {
                _chartDragging = false;
                formsPlotPrice.Cursor = Cursors.Default;
                return;
            }

            if (사선그리는중 && !_jisuDiagOnKosdaq)
            {
                사선그리는중 = false;
                // The diagonal button is released after each drawing, so a new line needs another
                // press.
                btnDiagonal.Checked = false;

                // A line is saved only when a start was recorded, the two ends fall on different
                // dates and both prices are positive. A click that never leaves its bar saves
                // nothing, and curJm then keeps its values until the next MouseDown overwrites
                // them.
                if (curJm.xDate1 != DateTime.MinValue && curJm.xDate1 != curJm.xDate2
                 && curJm.yValue1 > 0 && curJm.yValue2 > 0)
                {
                    // 지수 차트 사선은 KOSPI 코드와 주기 "일"로 저장
                    var diag = new DiagonalItem
                    {
                        GroupId = MySocket.GetUserGroupid(),
                        Shcode = _jisuChartMode ? KOSPI_CODE : currentJmCode,
                        Joogi = _jisuChartMode ? "일" : joogiStr,
                        Date1 = curJm.xDate1,
                        Price1 = curJm.yValue1,
                        Date2 = curJm.xDate2,
                        Price2 = curJm.yValue2,
                        Color = ColorToArgbInt(GlobalSetting.ColorDiagonal),
                        Thickness = diagonalThickness
                    };
                    // The Id returned by the server is stored on the item before it enters the
                    // list, so later delete and update calls can use it.
                    diag.Id = MySocket.InsertDiagonal(diag);
                    // In index mode the new line joins the KOSPI list, and diagonalList is pointed
                    // back at that list.
                    if (_jisuChartMode) { _jisuDiagKospi.Add(diag); diagonalList = _jisuDiagKospi; }
                    else diagonalList.Add(diag);

                    // Resetting to MinValue and -1 makes the validity check above fail until a new
                    // start is set.
                    curJm.xDate1 = DateTime.MinValue;
                    curJm.yValue1 = -1;
                    curJm.xDate2 = DateTime.MinValue;
                    curJm.yValue2 = -1;
                }

                if (_jisuChartMode) DrawJisuFullChart(); else DrawChart();
            }
        }

        /// <summary>System.Drawing.Color → 32비트 ARGB 정수 변환 (DB 저장용)</summary>
        private static int ColorToArgbInt(System.Drawing.Color c) => c.ToArgb();

        /// <summary>사선 그리기용 ARGB(32비트) — 선택된 사선은 배경이랑 섞이지 않도록 반대색</summary>
        private int DiagRenderArgb(DiagonalItem d)
        {
            // Only the selected line gets a contrast color. A blue-dominant color (B ≥ 128 and
            // above both R and G) is drawn red, and any other color is drawn blue. Example: R
            // 0x33, G 0x66, B 0xCC has B = 204, the highest channel, so the line turns red.
            if (!ReferenceEquals(d, 선택된사선)) return d.Color;
            Color basic = Color.FromArgb(d.Color);
            int r = basic.R, b = basic.B, g = basic.G;
            Color opp = (b >= 128 && b > r && b > g) ? Color.Red : Color.Blue;
            return opp.ToArgb();
        }

        private void SetTxtDiagonal()
        {
        }

        // 사선 가격/날짜 조정 ( "▲, "▼", "◀", "▶" 버튼 생성 )
        private void CreateDiagonalAdjustButtons()
        {
            // Two rows of four 22×22 buttons with 2 px gaps. The top row (y 10) moves Date1 and
            // Price1, and the bottom row (y 36) moves Date2 and Price2. The buttons start at x 24,
            // so they sit at x 24, 48, 72 and 96. Apply sits at x 124, and its height of R3 − R1 =
            // 48 spans both rows.
            const int R1 = 10;
            const int R2 = R1 + 26;
            const int BTW = 22;
            const int BTH = 22;
            const int LEFT = 2;
            const int B1L = LEFT + 22;

            var lblL = new System.Windows.Forms.Label
            {
                Text = "좌",
                ForeColor = System.Drawing.Color.White,
                BackColor = System.Drawing.Color.Transparent,
                Location = new Point(LEFT, R1 + 4),
                AutoSize = true,
                Font = new System.Drawing.Font("맑은 고딕", 9f)
            };
            panelControl3.Controls.Add(lblL);

            var btnL_Left = MakeBtn("◀", new Point(B1L, R1), BTW, BTH, btnDiagL_Left_Click);
            var btnL_Right = MakeBtn("▶", new Point(B1L + BTW + 2, R1), BTW, BTH, btnDiagL_Right_Click);
            var btnL_Up = MakeBtn("▲", new Point(B1L + BTW * 2 + 4, R1), BTW, BTH, btnDiagL_Up_Click);
            var btnL_Down = MakeBtn("▼", new Point(B1L + BTW * 3 + 6, R1), BTW, BTH, btnDiagL_Down_Click);

            var lblR = new System.Windows.Forms.Label
            {
                Text = "우",
                ForeColor = System.Drawing.Color.White,
                BackColor = System.Drawing.Color.Transparent,
                Location = new Point(LEFT, R2 + 4),
                AutoSize = true,
                Font = new System.Drawing.Font("맑은 고딕", 9f)
            };
            panelControl3.Controls.Add(lblR);

            var btnR_Left = MakeBtn("◀", new Point(B1L, R2), BTW, BTH, btnDiagR_Left_Click);
            var btnR_Right = MakeBtn("▶", new Point(B1L + BTW + 2, R2), BTW, BTH, btnDiagR_Right_Click);
            var btnR_Up = MakeBtn("▲", new Point(B1L + BTW * 2 + 4, R2), BTW, BTH, btnDiagR_Up_Click);
            var btnR_Down = MakeBtn("▼", new Point(B1L + BTW * 3 + 6, R2), BTW, BTH, btnDiagR_Down_Click);

            const int R3 = R2 + BTH;

            var btnApply = new DevExpress.XtraEditors.SimpleButton
            {
                Text = "적용",
                Location = new Point(B1L + 100, R1),
                Size = new Size(38, R3 - R1),
                TabStop = false
            };

            // 폰트 그대로 적용
            btnApply.Appearance.Font = new System.Drawing.Font("맑은 고딕", 9f);
            btnApply.Appearance.Options.UseFont = true;

            // "적용" 클릭 이벤트
            btnApply.Click += (s, e2) =>
            {
                // The arrow buttons change the selected item inside its list directly. Only this
                // handler sends those changes to the server, and then it closes the panel.
                if (선택된사선 == null) return;

                // Both branches send the same item. They differ only in which chart they redraw.
                if (_jisuChartMode)
                {
                    MySocket.UpdateDiagonal(선택된사선);
                    선택된사선 = null;
                    panelControl3.Visible = false;
                    DrawJisuFullChart();
                    return;
                }

                MySocket.UpdateDiagonal(선택된사선);
                선택된사선 = null;
                panelControl3.Visible = false;
                DrawChart();
            };

            panelControl3.Controls.AddRange(new System.Windows.Forms.Control[] {
                btnL_Left, btnL_Right, btnL_Up, btnL_Down,
                btnR_Left, btnR_Right, btnR_Up, btnR_Down,
                btnApply
            });
        }


        /// <summary>
        /// Builds one arrow button with a 7 pt font. UseFont must be on for the DevExpress
        /// appearance font to take effect.
        /// </summary>
        private DevExpress.XtraEditors.SimpleButton MakeBtn(string text, Point loc, int w, int h, EventHandler click)
        {
            var btn = new DevExpress.XtraEditors.SimpleButton
            {
                Text = text,
                Location = loc,
                Size = new Size(w, h),
                TabStop = false
            };

            btn.Appearance.Font = new System.Drawing.Font("맑은 고딕", 7f);
            // 폰트 강제 적용
            btn.Appearance.Options.UseFont = true;

            btn.Click += click;
            return btn;
        }

        // 공통 AdjustDiagonal (isLeft true=Date1/Price1, false=Date2/Price2)
        private void AdjustDiagonal(bool isLeft, int dayDelta, double priceDelta)
        {
            // dayDelta moves an endpoint by bars in the date array, not by calendar days.
            // priceDelta is added to the stored real price, whatever the axis scale.
            if (선택된사선 == null) return;
            if (isLeft)
            {
                선택된사선.Date1 = _jisuChartMode ? GetAdjustedDateJisu(선택된사선.Date1, dayDelta, 선택된사선.Shcode) : GetAdjustedDate(선택된사선.Date1, dayDelta);
                선택된사선.Price1 += priceDelta;
            }
            else
            {
                선택된사선.Date2 = _jisuChartMode ? GetAdjustedDateJisu(선택된사선.Date2, dayDelta, 선택된사선.Shcode) : GetAdjustedDate(선택된사선.Date2, dayDelta);
                선택된사선.Price2 += priceDelta;
            }
            if (_jisuChartMode) DrawJisuFullChart(); else DrawChart();
        }

        // 지수(코스피/코스닥) 차트 전용 사선 날짜 조정
        private DateTime GetAdjustedDateJisu(DateTime baseDate, int dayDelta, string shcode)
        {
            // A KOSDAQ code selects the KOSDAQ dates. Any other code uses the KOSPI dates.
            DateTime[] dates = (shcode == KOSDAQ_CODE) ? GlobalChart.KosdaqDates : GlobalChart.KospiDates;
            // With no dates loaded, the date moves by calendar days.
            if (dates == null || dates.Length < 1) return baseDate.AddDays(dayDelta);
            const long TICKS_PER_DAY = 864000000000L;

            // The average bar spacing is used to extrapolate beyond the array. It falls back to
            // one day when there is only one date or the spacing is not positive.
            long dayStep = (dates.Length >= 2) ? (dates[dates.Length - 1].Ticks - dates[0].Ticks) / (dates.Length - 1) : TICKS_PER_DAY;
            if (dayStep <= 0) dayStep = TICKS_PER_DAY;

            int baseIdx;
            // Dates past either end get a virtual index. Example: with a 2-day step and a date 7
            // days after the last one, 3.5 steps round to 4, giving index Length − 1 + 4.
            if (baseDate > dates[dates.Length - 1])
                baseIdx = (dates.Length - 1) + (int)Math.Round((baseDate.Ticks - dates[dates.Length - 1].Ticks) / (double)dayStep);
            else if (baseDate < dates[0])
                baseIdx = -(int)Math.Round((dates[0].Ticks - baseDate.Ticks) / (double)dayStep);
            else
            {
                baseIdx = FindJisuDateIndex(dates, baseDate);
                // 그날 봉이 없으면(휴장일 등) 가장 가까운 날짜의 봉에 맞춘다
                if (baseIdx == FIND_DATE_FAIL)
                {
                    // A date with no bar is matched to the nearest bar by calendar day. On a tie
                    // the earlier bar wins, because the comparison is strict.
                    long minDiff = long.MaxValue;
                    for (int i = 0; i < dates.Length; i++)
                    {
                        long diff = Math.Abs((dates[i].Date - baseDate.Date).Ticks);
                        if (diff < minDiff) { minDiff = diff; baseIdx = i; }
                    }
                }
            }

            // Inside the array the result is a real bar date. Outside it, the date is extrapolated
            // from the first or last date by whole steps, so an endpoint can move into the empty
            // area.
            int newIdx = baseIdx + dayDelta;
            if (newIdx >= 0 && newIdx < dates.Length) return dates[newIdx];
            else if (newIdx < dates.Length) return dates[0].AddTicks(dayStep * newIdx);
            else return dates[dates.Length - 1].AddTicks(dayStep * (newIdx - (dates.Length - 1)));
        }

        /// <summary>
        /// Moves a stock-chart date by dayDelta bars in FullTime, and extrapolates with the average
        /// spacing once the result leaves the data. Dates without a bar are first matched to the
        /// nearest bar by calendar day.
        /// </summary>
        private DateTime GetAdjustedDate(DateTime baseDate, int dayDelta)
        {
            if (FullTime == null || totalCnt < 1) return baseDate.AddDays(dayDelta);
            int baseIdx = FindDateIndex(FullTime, totalCnt, baseDate);
            if (baseIdx == FIND_DATE_FAIL)
            {
                DateTime bd = baseDate.Date;
                int bestIdx = 0;
                long minDiff = long.MaxValue;
                for (int i = 0; i < totalCnt; i++)
                {
                    long diff = Math.Abs((FullTime[i].Date - bd).Ticks);
                    if (diff < minDiff) { minDiff = diff; bestIdx = i; }
                }
                baseIdx = bestIdx;
            }

            int newIdx = baseIdx + dayDelta;
            if (newIdx >= 0 && newIdx < totalCnt) return FullTime[newIdx];

            // With a single bar there is no spacing, so the date stays on that bar.
            if (totalCnt < 2) return FullTime[0];
            long dayStep = (FullTime[totalCnt - 1].Ticks - FullTime[0].Ticks) / (totalCnt - 1);
            // A spacing of 0 or below clamps the result to the first or last bar instead of
            // extrapolating.
            if (dayStep <= 0) return FullTime[(newIdx < 0) ? 0 : totalCnt - 1];
            if (newIdx < totalCnt) return FullTime[0].AddTicks(dayStep * newIdx);
            return FullTime[totalCnt - 1].AddTicks(dayStep * (newIdx - (totalCnt - 1)));
        }


        /// <summary>
        /// Returns the index of target in the first count entries of arr. Targets past either end
        /// get an extrapolated virtual index, which can be negative or ≥ count. Inside the range,
        /// arr must be sorted ascending for the binary search.
        /// </summary>
        private int FindDateIndex(DateTime[] arr, int count, DateTime target)
        {
            if (count >= 2)
            {
                long dayStep = (arr[count - 1].Ticks - arr[0].Ticks) / (count - 1);
                // Extrapolation happens only when a positive spacing exists. Otherwise
                // out-of-range targets go through the search below.
                if (dayStep > 0)
                {
                    if (target > arr[count - 1])
                        return (count - 1) + (int)Math.Round((target.Ticks - arr[count - 1].Ticks) / (double)dayStep);
                    if (target < arr[0])
                        return -(int)Math.Round((arr[0].Ticks - target.Ticks) / (double)dayStep);
                }
            }

            int idx = Array.BinarySearch(arr, 0, count, target);
            if (idx >= 0) return idx;
            // There was no exact match. The search walks outward from the insertion point for a
            // bar on the same calendar day, so a bar stamped at midnight still matches a target at
            // 15:30 that same day.
            int insertPoint = ~idx;
            DateTime targetDate = target.Date;
            for (int offset = 0; offset <= count; offset++)
            {
                int lo = insertPoint - offset;
                int hi = insertPoint + offset;
                if (lo >= 0 && lo < count && arr[lo].Date == targetDate) return lo;
                if (hi >= 0 && hi < count && hi != lo && arr[hi].Date == targetDate) return hi;
                // The search stops once both directions have left the array, and then reports
                // FIND_DATE_FAIL.
                if (lo < 0 && hi >= count) break;
            }
            return FIND_DATE_FAIL;
        }

        // 가격 조정 단위(여기에 수치 수정하여 조정가능)
        private double GetPriceTick()
        {
            // The price step grows with the higher of the two endpoint prices. Example: 72,000
            // gives a step of 100, and 8,300 gives 10. Without a selection the step is 100.
            if (선택된사선 == null) return 100;
            double higherPrice = Math.Max(선택된사선.Price1, 선택된사선.Price2);
            if (higherPrice >= 500000) return 1000;
            if (higherPrice >= 100000) return 500;
            if (higherPrice >= 50000) return 100;
            if (higherPrice >= 10000) return 50;
            if (higherPrice >= 5000) return 10;
            if (higherPrice >= 1000) return 5;
            return 1;
        }

        private void btnDiagL_Left_Click(object sender, EventArgs e) => AdjustDiagonal(true, -1, 0);
        private void btnDiagL_Right_Click(object sender, EventArgs e) => AdjustDiagonal(true, 1, 0);
        private void btnDiagL_Up_Click(object sender, EventArgs e) => AdjustDiagonal(true, 0, GetPriceTick());
        private void btnDiagL_Down_Click(object sender, EventArgs e) => AdjustDiagonal(true, 0, -GetPriceTick());
        private void btnDiagR_Left_Click(object sender, EventArgs e) => AdjustDiagonal(false, -1, 0);
        private void btnDiagR_Right_Click(object sender, EventArgs e) => AdjustDiagonal(false, 1, 0);
        private void btnDiagR_Up_Click(object sender, EventArgs e) => AdjustDiagonal(false, 0, GetPriceTick());
        private void btnDiagR_Down_Click(object sender, EventArgs e) => AdjustDiagonal(false, 0, -GetPriceTick());

        // 라인테이블의 추가/삭제분을 서버에 반영
        private void MySave()
        {
            // The table is handed to SaveLines first. AcceptChanges then removes rows marked
            // Deleted and marks added rows Unchanged.
            MySocket.SaveLines(lineTable);
            lineTable.AcceptChanges();
        }

        /// <summary>
        /// The character width of the largest line value, as "#,#" text, that the view was last
        /// sized for. Right clicks compare against it to decide whether to refit the visible bar
        /// count.
        /// </summary>
        private int 라인글자길이 { get; set; }

        #region 마우스 이동 / 휠 / 크로스헤어

        /// <summary>
        /// In index mode, only a KOSPI drawing updates here. Otherwise the priority is drawing,
        /// then panning, then the crosshair. The stock chart requires loaded data first.
        /// </summary>
        private void FormsPlotPrice_MouseMove(object sender, MouseEventArgs e)
        {
            if (_jisuChartMode)
            {
                if (사선그리는중 && !_jisuDiagOnKosdaq) { 사선끝X = e.X; 사선끝Y = e.Y; ExtrapolateDiagonalEndPoint(e.X, e.Y); DrawJisuFullChart(); return; }
                if (_chartDragging) { PanChart(e.X); return; }
                HandleJisuCrosshair(e.X, e.Y);
                return;
            }
            if (FullTime == null || totalCnt < 1 || viewTime == null) return;
            if (사선그리는중)
            {
                사선끝X = e.X; 사선끝Y = e.Y;
                ExtrapolateDiagonalEndPoint(e.X, e.Y);
                DrawChart();
                return;
            }
            if (_chartDragging) { PanChart(e.X); return; }
            TrackCrosshair(e.X, e.Y, false);
        }

        /// <summary>
        /// Drawing is handled here only for KOSDAQ lines in index mode. In stock mode the lower
        /// chart only pans or tracks the crosshair.
        /// </summary>
        private void FormsPlotVolume_MouseMove(object sender, MouseEventArgs e)
        {
            if (_jisuChartMode)
            {
                if (사선그리는중 && _jisuDiagOnKosdaq) { 사선끝X = e.X; 사선끝Y = e.Y; ExtrapolateDiagonalEndPoint(e.X, e.Y); DrawJisuFullChart(); return; }
                if (_chartDragging) { PanChart(e.X); return; }
                HandleJisuCrosshair(e.X, e.Y);
                return;
            }
            if (FullTime == null || totalCnt < 1 || viewTime == null) return;
            if (_chartDragging) { PanChart(e.X); return; }
            TrackCrosshair(e.X, e.Y, true);
        }

        // 드래그한 픽셀만큼 봉 단위로 스크롤
        private void PanChart(int mouseX)
        {
            // Pixels per bar: on the stock chart, the candle width plus a 1 px gap. In index mode,
            // the plot width minus 55 px divided by the visible bar count plus 2, with a minimum
            // of 1.
            int total = _jisuChartMode ? _jisuTotalCnt : totalCnt;
            double pxPerBar = _jisuChartMode
                ? Math.Max(1.0, (formsPlotPrice.Width - 55.0) / Math.Max(1, hScrollBar1.LargeChange + 2))
                : 캔들너비 + 1;
            // Dragging right lowers the scroll value, which shows older bars. Example: at 10 px
            // per bar, a 35 px drag right rounds to 4 bars, so the value drops by 4.
            int v = _dragStartScrollVal - (int)Math.Round((mouseX - _dragStartX) / pxPerBar);
            // The value is clamped so the last page still fills the view. It is set only when it
            // changes.
            int max = Math.Max(0, total - hScrollBar1.LargeChange);
            if (v > max) v = max;
            if (v < 0) v = 0;
            if (v != hScrollBar1.Value) hScrollBar1.Value = v;   // ValueChanged → 다시 그림
        }

        // 마우스 위치 봉의 크로스헤어, OHLC 범례, 정보창
        private void TrackCrosshair(int x, int y, bool fromVolume)
        {
            // Snaps both crosshairs to the bar under the cursor, fills the legend and date box,
            // and sends a TrackResult to the info window. A cursor outside the view's bars hides
            // the crosshairs and the window.
            if (_crosshairPrice == null || _crosshairVolume == null || viewTime == null) return;
            var plot = fromVolume ? formsPlotVolume.Plot : formsPlotPrice.Plot;
            Coordinates c = plot.GetCoordinates(new Pixel(x, y));
            int idx = (int)Math.Round(c.X);
            if (idx < 0 || idx >= viewTime.Length || viewOp == null || idx >= viewOp.Length)
            {
                _crosshairPrice.IsVisible = false; _crosshairVolume.IsVisible = false;
                _infoOverlay?.Hide();
                formsPlotPrice.Refresh(); formsPlotVolume.Refresh();
                return;
            }
            // Remembered so RestoreCrosshairIfMouseOver can put the crosshair back after a redraw.
            _lastCrosshairX = x; _lastCrosshairY = y;
            // joogiInt 1 shows minutes. Every other period shows only the date.
            string dateText = viewTime[idx].ToString(joogiInt == 1 ? "MM/dd HH:mm" : "yyyy.MM.dd");
            // The plot the cursor is not on is sampled at its vertical middle, only to get a valid
            // Y. Its horizontal line is hidden below.
            Coordinates vc = formsPlotVolume.Plot.GetCoordinates(new Pixel(x, fromVolume ? y : formsPlotVolume.Height / 2));
            Coordinates pc = formsPlotPrice.Plot.GetCoordinates(new Pixel(x, fromVolume ? formsPlotPrice.Height / 2 : y));

            _crosshairPrice.IsVisible = true;
            _crosshairPrice.Position = new Coordinates(idx, pc.Y);
            _crosshairPrice.HorizontalLine.IsVisible = !fromVolume;
            double price = logScaleCheck ? Math.Pow(10, pc.Y) : pc.Y;
            _crosshairPrice.HorizontalLine.Text = price.ToString("#,0");
            _crosshairPrice.VerticalLine.Text = "";

            _crosshairVolume.IsVisible = true;
            _crosshairVolume.Position = new Coordinates(idx, vc.Y);
            _crosshairVolume.HorizontalLine.IsVisible = fromVolume;
            // The volume axis is scaled by yUnitValue, so the label multiplies it back.
            _crosshairVolume.HorizontalLine.Text = (vc.Y * yUnitValue).ToString("#,0");
            _crosshairVolume.VerticalLine.Text = dateText;

            // gi is the bar's index in the full arrays. Rates compare with the previous bar's
            // close. Example: a previous close of 10,000 and a high of 10,350 give "3.50%". The
            // first bar has no previous close, so its rates are empty.
            int gi = _viewStartIndex + idx;
            double prev = gi > 0 && gi - 1 < totalCnt ? FullClose[gi - 1] : 0;
            string Rate(double v) => prev > 0 ? ((v - prev) * 100 / prev).ToString("0.00") + "%" : "";
            lblOhlcLegend.Text = string.Format("시 {0:#,0}  고 {1:#,0}  저 {2:#,0}  종 {3:#,0}  량 {4:#,0}",
                viewOp[idx], viewHi[idx], viewLo[idx], viewCl[idx], viewVo[idx]);
            lblDateBox.Text = dateText;

            // Sayoo is looked up only when joogiInt is 2, and only for the bar's date.
            var r = new TrackResult
            {
                PnlLocation = new Point(x + 16, Math.Max(0, y - 90)),
                PnlVisible = true,
                YValue = price,
                YPixel = y,
                CurrentDate = dateText,
                OpenPrice = viewOp[idx].ToString("#,0"), HighPrice = viewHi[idx].ToString("#,0"),
                LowPrice = viewLo[idx].ToString("#,0"), ClosePrice = viewCl[idx].ToString("#,0"),
                OpenRate = Rate(viewOp[idx]), HighRate = Rate(viewHi[idx]), LowRate = Rate(viewLo[idx]), CloseRate = Rate(viewCl[idx]),
                Sayoo = joogiInt == 2 ? 상승사유해당일자찾기(viewTime[idx].ToString("yyyy-MM-dd")) : null
            };
            ApplyTrackResult(r, fromVolume);
            formsPlotPrice.Refresh();
            formsPlotVolume.Refresh();
        }

        // 다시 그린 뒤 마우스가 차트 위에 있으면 마지막 위치로 크로스헤어를 되살린다
        private void RestoreCrosshairIfMouseOver()
        {
            // _lastCrosshairX of -1 means MouseLeave cleared the crosshair, so nothing is
            // restored.
            if (_lastCrosshairX < 0 || _crosshairPrice == null || viewTime == null || !IsMouseOverAnyChart()) return;
            Coordinates c = formsPlotPrice.Plot.GetCoordinates(new Pixel(_lastCrosshairX, _lastCrosshairY));
            int idx = (int)Math.Round(c.X);
            if (idx < 0 || idx >= viewTime.Length) return;
            _crosshairPrice.IsVisible = true;
            _crosshairPrice.Position = new Coordinates(idx, c.Y);
            if (_crosshairVolume != null)
            {
                _crosshairVolume.IsVisible = true;
                // The lower crosshair gets only its vertical line and date label. Its horizontal
                // line stays hidden because the stored Y belongs to the price plot.
                _crosshairVolume.Position = new Coordinates(idx, 0);
                _crosshairVolume.HorizontalLine.IsVisible = false;
                _crosshairVolume.VerticalLine.Text = viewTime[idx].ToString(joogiInt == 1 ? "MM/dd HH:mm" : "yyyy.MM.dd");
            }
        }

        private bool IsMouseOverBookmarkArea()
        {
            // True over a bookmark annotation on the price chart or over the bookmark list box.
            Point p = formsPlotPrice.PointToClient(System.Windows.Forms.Cursor.Position);
            if (HitTestBookmark(p.X, p.Y).HasValue) return true;
            return listBoxBookmark.ClientRectangle.Contains(listBoxBookmark.PointToClient(System.Windows.Forms.Cursor.Position));
        }

        // 휠: 위로 = 확대(표시 개수 감소), 아래로 = 축소. 오른쪽 끝 봉은 고정
        private void FormsPlotPrice_MouseWheel(object sender, MouseEventArgs e)
        {
            // Wheel up shows 10% fewer bars and wheel down 10% more, with a step of at least 1.
            // The count is kept between 10 and the bar total. Example: 120 visible bars with a
            // wheel up gives 108. With a total below 10, the total wins.
            int total = _jisuChartMode ? _jisuTotalCnt : totalCnt;
            if (total < 1 || (!_jisuChartMode && FullTime == null)) return;
            int cur = hScrollBar1.LargeChange;
            int step = Math.Max(1, cur / 10);
            int n = e.Delta > 0 ? cur - step : cur + step;
            if (n < 10) n = 10;
            if (n > total) n = total;
            if (n == cur) return;
            // Keeps the right edge fixed. Example: with scroll 380 and 120 bars, the right edge is
            // 500. At 108 bars the new scroll is 392, clamped to stay within the data.
            int right = hScrollBar1.Value + cur;
            // The handler is detached while LargeChange and Value change, so ValueChanged does not
            // redraw between the two assignments. The chart is redrawn once, below.
            hScrollBar1.ValueChanged -= hScrollBar1_ValueChanged;
            hScrollBar1.LargeChange = n;
            hScrollBar1.Value = Math.Max(0, Math.Min(right - n, total - n));
            hScrollBar1.ValueChanged += hScrollBar1_ValueChanged;
            if (_jisuChartMode) { intInputCntView.Value = n; DrawJisuFullChart(); return; }
            휠사용중 = true;
            DrawChart();
        }

        /// <summary>
        /// The plot takes focus so it receives wheel events. It does not take focus while the code
        /// box or the line box is being edited.
        /// </summary>
        private void FormsPlotPrice_MouseEnter(object sender, EventArgs e)
        {
            // 휠 이벤트를 받으려면 포커스가 있어야 한다 (입력 중인 편집기는 건드리지 않음)
            if (!txtJmCode.IsEditorActive && !txtAddLine.IsEditorActive) ((Control)sender).Focus();
        }

        private void FormsPlotPrice_MouseLeave(object sender, EventArgs e)
        {
            // Moving between the two charts also raises a leave event. The crosshair is cleared
            // only when the cursor is over neither chart.
            if (IsMouseOverAnyChart()) return;
            _lastCrosshairX = -1; _lastCrosshairY = -1;
            _infoOverlay?.Hide();
            // Index mode asks each plot for its last crosshair. Stock mode uses the stored pair.
            var c1 = _jisuChartMode ? GetLastCrosshair(formsPlotPrice.Plot) : _crosshairPrice;
            var c2 = _jisuChartMode ? GetLastCrosshair(formsPlotVolume.Plot) : _crosshairVolume;
            if (c1 != null) c1.IsVisible = false;
            if (c2 != null) c2.IsVisible = false;
            formsPlotPrice.Refresh();
            formsPlotVolume.Refresh();
        }

        // 거래량 차트: 종목 모드는 드래그(패닝), 지수 모드는 아래(코스닥) 차트의 사선/보류선
        private void FormsPlotVolume_MouseDown(object sender, MouseEventArgs e)
        {
            // In stock mode a left click with the diagonal button off only starts a pan.
            if (!_jisuChartMode)
            {
                if (e.Button == MouseButtons.Left && !btnDiagonal.Checked)
                {
                    _chartDragging = true;
                    _dragStartX = e.X;
                    _dragStartScrollVal = hScrollBar1.Value;
                    formsPlotVolume.Cursor = Cursors.Hand;
                }
                return;
            }
            if (_jisuMinuteMode) return;
            // Gets the KOSDAQ start index and length for the current scroll, which map the lower
            // plot's X to KOSDAQ dates.
            GetKosdaqSlice(hScrollBar1.Value, hScrollBar1.LargeChange, out int kqStart, out int kqLen);
            if (_btnDiagonalKosdaq != null && _btnDiagonalKosdaq.Checked && isDispDiagonal && e.Button == MouseButtons.Left)
            {
                사선그리는중 = true;
                _jisuDiagOnKosdaq = true;
                _infoOverlay?.Hide();
                var coord = formsPlotVolume.Plot.GetCoordinates(new Pixel(e.X, e.Y));
                // Example: with kqStart 300 and kqLen 120, X 130.2 is clamped to 119, giving
                // KosdaqDates index 419.
                int idx = kqStart + Math.Max(0, Math.Min(kqLen - 1, (int)Math.Round(coord.X)));
                curJm.xDate1 = GlobalChart.KosdaqDates[idx];
                curJm.yValue1 = coord.Y;
                curJm.xDate2 = curJm.xDate1;
                curJm.yValue2 = curJm.yValue1;
                return;
            }
            if (e.Button == MouseButtons.Left)
            {
                var hitD = FindNearestJisuDiagonal(formsPlotVolume, _jisuDiagKosdaq, GlobalChart.KosdaqDates, kqStart, e.X, e.Y, 8);
                if (hitD != null)
                {
                    선택된사선 = hitD;
                    MoveDiagAdjustPanel(true);
                    panelControl3.Visible = true;
                    DrawJisuFullChart();
                    return;
                }
                if (panelControl3.Visible) { 선택된사선 = null; panelControl3.Visible = false; DrawJisuFullChart(); }
                // Unlike the upper chart, a pan starts here only when no diagonal was hit.
                _chartDragging = true;
                _dragStartX = e.X;
                _dragStartScrollVal = hScrollBar1.Value;
                return;
            }
            if (e.Button != MouseButtons.Right) return;
            선택된사선 = null;
            panelControl3.Visible = false;
            var hitC = FindNearestJisuDiagonal(formsPlotVolume, _jisuDiagKosdaq, GlobalChart.KosdaqDates, kqStart, e.X, e.Y, 8);
            if (hitC != null)
            {
                MySocket.DeleteDiagonal(hitC.Id, hitC.GroupId, hitC.Shcode);
                _jisuDiagKosdaq.Remove(hitC);
                DrawJisuFullChart();
                return;
            }
            // 보류선 토글 — 코스닥은 'JS1001'
            double hi = formsPlotVolume.Plot.GetCoordinates(new Pixel(e.X, e.Y - 2)).Y;
            // The same ±2 px band as on the upper chart, in KOSDAQ values. The first line inside
            // it is deleted.
            double lo = formsPlotVolume.Plot.GetCoordinates(new Pixel(e.X, e.Y + 2)).Y;
            if (hi < lo) (hi, lo) = (lo, hi);
            bool deleted = false;
            foreach (DataRowView rv in _jisuLineTableKosdaq.DefaultView)
            {
                int val = Convert.ToInt32(rv.Row["value"]);
                if (lo <= val && val <= hi) { rv.Row.Delete(); deleted = true; break; }
            }
            // With no hit, a line is added at the clicked value. The int cast truncates toward
            // zero, whereas the KOSPI branch rounds with Convert.ToInt32.
            if (!deleted)
                AddKosdaqLine((int)formsPlotVolume.Plot.GetCoordinates(new Pixel(e.X, e.Y)).Y);
            else
                SaveKosdaqLines();
            DrawJisuFullChart();
        }

        /// <summary>
        /// Ends a pan, or a KOSDAQ drawing started on the lower chart. Drawings that belong to the
        /// upper chart are left to FormsPlotPrice_MouseUp.
        /// </summary>
        private void FormsPlotVolume_MouseUp(object sender, MouseEventArgs e)
        {
            if (_chartDragging)
            {
                _chartDragging = false;
                formsPlotVolume.Cursor = Cursors.Default;
                return;
            }
            if (!사선그리는중 || !_jisuDiagOnKosdaq) return;
            사선그리는중 = false;
            _jisuDiagOnKosdaq = false;
            if (_btnDiagonalKosdaq != null) _btnDiagonalKosdaq.Checked = false;
            // Same validity rule as on the upper chart. The line is saved with the KOSDAQ code and
            // period "일".
            if (curJm.xDate1 != DateTime.MinValue && curJm.xDate1 != curJm.xDate2 && curJm.yValue1 > 0 && curJm.yValue2 > 0)
            {
                var diag = new DiagonalItem
                {
                    GroupId = MySocket.GetUserGroupid(),
                    Shcode = KOSDAQ_CODE,
                    Joogi = "일",
                    Date1 = curJm.xDate1, Price1 = curJm.yValue1,
                    Date2 = curJm.xDate2, Price2 = curJm.yValue2,
                    Color = ColorToArgbInt(GlobalSetting.ColorDiagonal),
                    Thickness = diagonalThickness
                };
                diag.Id = MySocket.InsertDiagonal(diag);
                _jisuDiagKosdaq.Add(diag);
            }
            // Here curJm is cleared whether or not a line was saved.
            curJm.xDate1 = DateTime.MinValue; curJm.yValue1 = -1;
            curJm.xDate2 = DateTime.MinValue; curJm.yValue2 = -1;
            DrawJisuFullChart();
        }

        #endregion
        #endregion
    }
}
