/*
 * Rebuilds the price and volume plots for the window of bars chosen by hScrollBar1. DrawChart
 * turns the scroll position into a start index and count, has SliceViewArrays fill the view
 * arrays, and then clears and refills the price plot with candles, Y limits and ticks, averages,
 * overlays, guide lines and a close marker. It then clears and refills the volume plot with bars
 * that use the same X limits and the same date tick generator, so the two plots line up slot for
 * slot. Along the way it reads and clears the 휠사용중 flag and writes state kept on the control: the
 * window bounds, 캔들너비, 라인영역px, _cachedLineAreaPx, _currentYMin/_currentYMax and new crosshair
 * objects.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using System.Data;
using System.Drawing;
using static HEALER.GlobalSetting;
using ScottPlot;
using ScottPlot.TickGenerators;
using System.Diagnostics;
using ScottPlot.Plottables;

namespace HEALER {
    public partial class ucChartNew : XtraUserControl {
        private void DrawChart() {
            // Nothing is drawn while _jisuChartMode is set, or when no series is loaded or it has
            // no bars; in those cases both plots keep their previous content.
            if (_jisuChartMode) return;
            if (FullTime == null || totalCnt < 1) return;
            Stopwatch sw = Stopwatch.StartNew();

            //dataset
            extraPoints = 0;
            // si is the first visible bar and LargeChange is the window size. ei is clamped to the
            // last bar, so with totalCnt 100, Value 80 and LargeChange 30, ei becomes 99 rather
            // than 109 and the window holds 20 bars.
            int si = hScrollBar1.Value;
            int sc = hScrollBar1.LargeChange;
            int ei = si + sc - 1;
            if (ei >= totalCnt) ei = totalCnt - 1;

            //extra data for ma drawing
            extraPoints = Math.Min(extraPoints, si);
            // extraPoints widens the slice to the left but is capped by si, so the start never
            // goes below zero; because it is reset to 0 just above, si is unchanged here.
            si -= extraPoints;
            int viewCnt = ei - si + 1;
            // The flag is copied before it is cleared, so the candle-width and padding steps below
            // still know that this redraw came from a wheel zoom.
            bool wheelZoomed = 휠사용중;
            if (휠사용중) {
                // A wheel zoom writes the new visible count back into intInputCntView. Clearing
                // the flag means the next redraw chooses the candle width again.
                intInputCntView.Value = viewCnt - extraPoints;
                휠사용중 = false;
            }

            //가시구간 배열 추출
            SliceViewArrays(si, viewCnt);
            // An empty volume slice ends the draw before any plot is cleared, so the previous
            // chart stays on screen.
            if (viewVo == null || viewVo.Length == 0) return;
            // 배열 길이가 viewCnt보다 작을 수 있음 (경계 체크)
            int actualLen = Math.Min(viewVo.Length, viewTime.Length);
            if (viewCnt > actualLen) { viewCnt = actualLen; ei = si + viewCnt - 1; }
            if (viewCnt < 1) return;

            // ── 가시구간 좌표 캐시 ──
            _viewStartIndex = si;
            // The window bounds and extra point count are kept on the control so that they are
            // still available after this method returns.
            _viewEndIndex = ei;
            _viewExtraPoints = extraPoints;

            //drawing
            //바 시리즈 생성
            List<OHLC> candles = new List<OHLC>();
            // Builds one OHLC per visible bar. Its X position comes from the bar's index in the
            // window, because the series is made Sequential below.
            for (int i = 0; i < viewCnt; i++) {
                double o = viewOp[i], h = viewHi[i], l = viewLo[i], c = viewCl[i];
                // 수정주가로 인해 H<L이 된 경우 OHLC 값을 보정
                if (h < o) h = o;
                if (h < c) h = c;
                if (l > o) l = o;
                if (l > c) l = c;
                // A low at or below zero is replaced by 1, together with any open, high or close
                // at or below zero. This keeps Log10 finite in log mode.
                if (l <= 0) { l = 1; if (o <= 0) o = 1; if (h <= 0) h = 1; if (c <= 0) c = 1; }
                // In log mode prices become log10 values, so 1,000 plots at 3. The Y limits, the
                // price ticks and every overlay line below are converted the same way, so they
                // share these coordinates.
                if (logScaleCheck && l > 0) {
                    o = Math.Log10(o);
                    h = Math.Log10(h);
                    l = Math.Log10(l);
                    c = Math.Log10(c);
                }
                // The stored time and the one-day span do not set the X position, because
                // Sequential places candle i at X = i.
                candles.Add(new OHLC(o, h, l, c, viewTime[i], TimeSpan.FromDays(1)));
            }

            // Layout stays suspended for both plots until the matching ResumeLayout calls near the
            // end.
            formsPlotPrice.SuspendLayout();
            formsPlotVolume.SuspendLayout();

            // 기존 커서 일시 숨김
            if (_crosshairPrice != null) _crosshairPrice.IsVisible = false;
            // Hides the previous crosshairs before Clear removes them. Fresh crosshairs are
            // created further down.
            if (_crosshairVolume != null) _crosshairVolume.IsVisible = false;

            Plot ppt = formsPlotPrice.Plot;
            // Clear removes every plottable, so each overlay has to be added again on every draw.
            ppt.Clear();

            //기준선 계산
            int lineAreaPx = 16; //최소 폭 고정
            // lineAreaPx is the width in pixels kept free to the right of the last candle for line
            // labels, and it is never less than 16. It allows 7 px per character of the largest
            // non-deleted "value" in lineTable's DefaultView, formatted as "#,#", plus 10 px. For
            // example 125000 becomes "125,000", 7 characters, so the width is 59 px.
            if (isDispLine && lineTable != null) {
                int maxY = 0;
                foreach (DataRowView drv in lineTable.DefaultView) {
                    DataRow dr = drv.Row;
                    if (dr.RowState == DataRowState.Deleted) continue;
                    // Convert.ToInt32 throws on DBNull or on a value it cannot convert, and that
                    // exception aborts the whole draw.
                    int v = Convert.ToInt32(dr["value"]);
                    if (v > maxY) maxY = v;
                }
                // 라인글자길이 is set to the character count even when the maximum is not positive, but
                // only a positive maximum widens lineAreaPx.
                라인글자길이 = maxY.ToString("#,#").Length;
                if (maxY > 0) {
                    lineAreaPx = maxY.ToString("#,#").Length * 7 + 10;
                }
            }
            // A horizontal (not 사선) resistance line from GlobalCurrent.추출차트라인 is used only while
            // ChoochoolLineActive is set. When its label needs more room, it widens the area with
            // the same 7 px per character rule.
            var chartLine = ChoochoolLineActive ? GlobalCurrent.추출차트라인 : null;
            if (chartLine != null && !chartLine.사선 && chartLine.저항선 > 0) {
                int resistanceLabelW = ((long)chartLine.저항선).ToString("#,#").Length * 7 + 10;
                if (resistanceLabelW > lineAreaPx) lineAreaPx = resistanceLabelW;
            }
            // A positive MinChoochoolR can also widen the area to fit its own label.
            if (MinChoochoolR > 0) {
                int minResistanceLabelW = ((long)MinChoochoolR).ToString("#,#").Length * 7 + 10;
                if (minResistanceLabelW > lineAreaPx) lineAreaPx = minResistanceLabelW;
            }
            // 라인영역px holds the final label width, taking the largest of the candidates above.
            라인영역px = lineAreaPx;

            // A fixed 55 px right padding holds the right axis labels. Layout.Fixed turns off
            // automatic margins, and the volume plot uses the same left and right padding, so bar
            // X positions match pixel for pixel in both plots.
            int paddingBottom = 0, paddingRight = 55;
            int paddingLeft = 0;
            ppt.Layout.Fixed(new PixelPadding(paddingLeft, paddingRight, 0, 0));
            ppt.FigureBackground.Color = ScottPlot.Color.FromColor(ColorChartFigureBg);
            ppt.DataBackground.Color = ScottPlot.Color.FromColor(ColorChartDataBg);
            ppt.Grid.MajorLineColor = ScottPlot.Color.FromColor(ColorChartGrid);
            var frameColor = ScottPlot.Color.FromColor(ColorChartFrame);
            ppt.Axes.Bottom.FrameLineStyle.Color = frameColor;
            ppt.Axes.Top.FrameLineStyle.Color = frameColor;
            ppt.Axes.Top.TickGenerator = new EmptyTickGenerator();
            ppt.Axes.Left.FrameLineStyle.Color = frameColor;
            ppt.Axes.Right.FrameLineStyle.Color = frameColor;
            // Anti-aliasing is off and hairlines are on, so frame lines are drawn one pixel wide
            // and sharp.
            ppt.Axes.AntiAlias(false);
            ppt.Axes.Hairline(true);

            // width calc — 캔들 수에 비례하여 피팅 (5/7/10/12/14/16)
            double chartAreaWidth = formsPlotPrice.Width - paddingRight;
            // availableBarWidth is the data area in pixels after the label area is removed. When
            // it is zero or negative, the padding below falls back to half a slot.
            double availableBarWidth = chartAreaWidth - lineAreaPx;

            // Takes the widest candle width in the list whose slot (width plus a 1 px gap) lets
            // every visible bar fit, and falls back to 5. For example, with 900 px and 60 bars:
            // 900/17 = 52.9 is too few, and 900/15 = 60 fits, so 14 is chosen. On a wheel zoom the
            // existing 캔들너비 is kept.
            if (!wheelZoomed) {
                int[] candleWidths = { 16, 14, 12, 10, 7, 5 };
                캔들너비 = 5;
                foreach (int cw in candleWidths) {
                    if (availableBarWidth / (cw + 1) >= viewCnt) {
                        캔들너비 = cw;
                        break;
                    }
                }
            }

            // pxPerInt is the number of pixels in one X unit, which is one bar slot. All X padding
            // below is counted in these slots.
            int pxPerInt = 캔들너비 + 1;
            int lineThickness = 캔들너비 >= 10 ? 2 : 1;

            // sidePaddingX is the number of empty slots to the right of the last bar, and it is at
            // least 0.5 in every branch of this if.
            double sidePaddingX;
            if (availableBarWidth <= 0) {
                sidePaddingX = 0.5;
            } else if (_cachedLineAreaPx < 0 && !wheelZoomed) {
                // While _cachedLineAreaPx is negative and this is not a wheel zoom, the slots left
                // over after the bars become padding, and that padding is remembered in pixels.
                // For example, 1000 px with 15 px slots and 60 bars gives 6.67 slots, which is
                // cached as 100 px.
                sidePaddingX = (chartAreaWidth / pxPerInt) - viewCnt;
                if (sidePaddingX < 0.5) sidePaddingX = 0.5;
                _cachedLineAreaPx = sidePaddingX * pxPerInt;
            } else {
                // Otherwise the padding keeps a constant pixel width p. Solving p·viewCnt/(W−p)
                // gives the slot count, so p=100, W=1000 and 80 bars give 8.89 slots. Clamping p
                // to W−1 keeps the divisor positive.
                double lineAreaPx2 = _cachedLineAreaPx > 0 ? _cachedLineAreaPx : lineAreaPx;
                if (lineAreaPx2 >= chartAreaWidth) lineAreaPx2 = chartAreaWidth - 1;
                sidePaddingX = lineAreaPx2 * viewCnt / (chartAreaWidth - lineAreaPx2);
                if (sidePaddingX < 0.5) sidePaddingX = 0.5;
            }

            // leftPaddingX is the number of empty slots placed to the left of bar 0 when
            // xLimitLeft fixes the X window to the full plot width.
            double leftPaddingX = 0;
            bool xLimitLeft = false;

            //왼쪽 고정제한
            if (hScrollBar1.LargeChange >= totalCnt && !wheelZoomed) {
                // When the window covers the whole series (and this is not a wheel zoom), any
                // spare whole slots go to the left, which pushes the bars to the right. For
                // example, 1000 px with 17 px slots gives 58 slots; with 40 bars and a padding of
                // ceil(2.3) = 3, leftPaddingX is 15.
                int wDay = (int)(chartAreaWidth / pxPerInt);
                int totalSidePaddingX = (int)Math.Ceiling(sidePaddingX);
                if (wDay >= viewCnt + totalSidePaddingX) {
                    xLimitLeft = true;
                    leftPaddingX = wDay - viewCnt - totalSidePaddingX;
                }
            }

            //왼쪽 최대제한 (구간이 전체봉보다 큰경우)
            int wDay2 = (int)(chartAreaWidth / pxPerInt);
            {
                {
                    // maxLineIntCount is the number of slots that holds the label area plus one
                    // extra slot, and it is at least 1. For example, 59 px with 15 px slots gives
                    // ceil(74/15) = 5.
                    int maxLineIntCount = Math.Max(1, (int)Math.Ceiling((double)(lineAreaPx + pxPerInt) / pxPerInt));
                    // When every bar is visible and slots are left over, this step overrides the
                    // padding chosen above, with no wheel-zoom check. The right padding becomes
                    // exactly maxLineIntCount and the rest goes to the left, and the cache is
                    // reset to that pixel width. For example, 66.67 slots with 40 bars gives
                    // leftPaddingX 21.67.
                    if (viewCnt >= totalCnt && wDay2 > viewCnt + maxLineIntCount) {
                        leftPaddingX = (chartAreaWidth / pxPerInt) - viewCnt - maxLineIntCount;
                        sidePaddingX = maxLineIntCount;
                        xLimitLeft = true;
                        _cachedLineAreaPx = maxLineIntCount * pxPerInt;
                    }

                    //캔들 봉넓이 정확히
                    var candleSeries = ppt.Add.Candlestick(candles);
                    // Sequential places candle i at X = i. This matches the −0.5 window offsets,
                    // the date tick indexes and the volume bar positions used below.
                    candleSeries.Sequential = true;
                    // SymbolWidth is a fraction of one slot: a 14 px candle in a 15 px slot gives
                    // 14/15, which leaves the 1 px gap.
                    candleSeries.SymbolWidth = (double)캔들너비 / pxPerInt;
                    var rise = ScottPlot.Color.FromColor(ColorCandleRising);
                    var fall = ScottPlot.Color.FromColor(ColorCandleFalling);
                    candleSeries.RisingColor = rise;
                    candleSeries.FallingColor = fall;
                    candleSeries.RisingFillStyle.Color = rise;
                    candleSeries.RisingFillStyle.AntiAlias = false;
                    candleSeries.FallingFillStyle.Color = fall;
                    candleSeries.FallingFillStyle.AntiAlias = false;
                    candleSeries.RisingLineStyle.Width = lineThickness;
                    candleSeries.RisingLineStyle.AntiAlias = false;
                    candleSeries.RisingLineStyle.Color = rise;
                    candleSeries.FallingLineStyle.Width = lineThickness;
                    candleSeries.FallingLineStyle.AntiAlias = false;
                    candleSeries.FallingLineStyle.Color = fall;

                    //y축 limit
                    double maxy;
                    double miny;
                    // With allScaleCheck set, the Y range comes from the whole series instead of
                    // the window. Lows at or below zero are ignored, and if no low is positive,
                    // miny is set to maxy.
                    if (allScaleCheck) {
                        maxy = FullHigh[0];
                        miny = FullLow[0] > 0 ? FullLow[0] : double.MaxValue;
                        for (int i = 1; i < totalCnt; i++) {
                            if (FullHigh[i] > maxy) maxy = FullHigh[i];
                            if (FullLow[i] > 0 && FullLow[i] < miny) miny = FullLow[i];
                        }
                        if (miny == double.MaxValue) miny = maxy;
                        // Log padding adds 5% of the log range above and 3% below, as ratios. For
                        // example, a high of 200 and a low of 100 give about 207.06 and 97.94.
                        // Linear padding would give 210 and 97.
                        if (logScaleCheck && miny > 0) {
                            double logRange = Math.Log(maxy) - Math.Log(miny);
                            maxy = Math.Exp(Math.Log(maxy) + logRange * 0.05);
                            miny = Math.Exp(Math.Log(miny) - logRange * 0.03);
                        } else {
                            maxy = maxy * 1.05;
                            miny = miny * 0.97;
                        }
                    } else {
                        // The window scan starts at index extraPoints, so any leading extra bars
                        // do not affect the scale, and Math.Min keeps that start index inside the
                        // array. The loop runs over viewTime.Length rather than viewCnt.
                        maxy = viewHi[Math.Min(extraPoints, viewHi.Length - 1)];
                        double lo0 = viewLo[Math.Min(extraPoints, viewLo.Length - 1)];
                        miny = lo0 > 0 ? lo0 : double.MaxValue;
                        for (int i = extraPoints; i < viewTime.Length; i++) {
                            if (maxy < viewHi[i]) maxy = viewHi[i];
                            if (viewLo[i] > 0 && miny > viewLo[i]) miny = viewLo[i];
                        }
                        if (miny == double.MaxValue) miny = maxy;
                        double origMax = maxy, origMin = miny;
                        if (logScaleCheck && origMin > 0) {
                            double logRange = Math.Log(origMax) - Math.Log(origMin);
                            maxy = Math.Exp(Math.Log(origMax) + logRange * 0.05);
                            miny = Math.Exp(Math.Log(origMin) - logRange * 0.03);
                        } else {
                            maxy = origMax * 1.05;
                            miny = origMin * 0.97;
                        }
                    }
                    // 추출라인/저항선 잘림 방지
                    var specialLine = ChoochoolLineActive && GlobalCurrent.추출차트라인 != null && !GlobalCurrent.추출차트라인.사선
                        ? GlobalCurrent.추출차트라인.저항선 : 0;
                    // MinChoochoolR and a horizontal resistance line push the range outward with a
                    // 0.5% margin, so their lines stay inside the plot. For example, a resistance
                    // of 12,000 above a maxy of 10,000 gives a top of 12,060.
                    double[] adjVals = { MinChoochoolR, specialLine };
                    foreach (double adjVal in adjVals) {
                        if (adjVal <= 0) continue;
                        if (adjVal > maxy) maxy = adjVal * 1.005;
                        if (adjVal < miny) miny = adjVal * 0.995;
                    }
                    // A CurYScaleDown above 1 multiplies only the top of the range. A value of 2
                    // doubles maxy, so the candles fill the lower half of the plot.
                    if (CurYScaleDown > 1) maxy = maxy * CurYScaleDown;

                    // ── 로그 모드: 축 범위를 log10 좌표로 ──
                    double axisMin, axisMax;
                    // The axis limits are converted to log10 to match the candles. _currentYMin
                    // and _currentYMax keep the raw price values.
                    if (logScaleCheck && miny > 0) {
                        axisMin = Math.Log10(miny);
                        axisMax = Math.Log10(maxy);
                    } else {
                        axisMin = miny;
                        axisMax = maxy;
                    }
                    _currentYMin = miny;
                    _currentYMax = maxy;

                    if (xLimitLeft) {
                        double totalWidth = chartAreaWidth / pxPerInt;
                        // With xLimitLeft the X window is exactly the plot width in slots, shifted
                        // left by leftPaddingX empty slots. The -0.5 centres bar 0 in its slot.
                        ppt.Axes.SetLimitsX(-0.5 - leftPaddingX, -0.5 - leftPaddingX + totalWidth);
                    } else {
                        // Without xLimitLeft, the window runs from half a slot before bar 0 to the
                        // last bar plus sidePaddingX. For example, 60 bars with 6.67 slots of
                        // padding gives −0.5 to 66.17.
                        ppt.Axes.SetLimitsX(-0.5, viewCnt - 0.5 + sidePaddingX);
                    }
                    ppt.Axes.SetLimitsY(axisMin, axisMax);

                    // ── 정수 모양 Y축 틱 생성 ──
                    string labelFormat = curJm != null && curJm.미국주식 ? "#,0.00" : "#,#";
                    // In log mode, ticks are placed at log10 of round values but labelled with the
                    // price, using two decimals when curJm.미국주식 is set and "#,#" otherwise.
                    if (logScaleCheck && miny > 0) {
                        // 로그 스케일: ×10 배수 기준 mantissa 선택
                        // joogiInt 0~1: [1,1.2,1.5,2,2.5,3,4,5,7]
                        // joogiInt 2+: [1,2,5]
                        var mantissas = joogiInt < 2 ? new[] { 1.0, 1.2, 1.5, 2, 2.5, 3, 4, 5, 7 } : new[] { 1.0, 2, 5 };
                        var logTicks = new List<Tick>();
                        {
                            // The candidate ticks are each mantissa times every power of ten from
                            // the decade below miny up to the decade above maxy, and only those
                            // inside [miny, maxy] are kept. For example, with 8,000 to 30,000 and
                            // mantissas 1, 2 and 5, only 10,000 and 20,000 remain.
                            int manBase = (int)Math.Floor(Math.Log10(miny));
                            int manMax = (int)Math.Ceiling(Math.Log10(maxy));
                            for (int decade = manBase; decade <= manMax; decade++) {
                                foreach (double m in mantissas) {
                                    double val = m * Math.Pow(10, decade);
                                    if (val >= miny && val <= maxy)
                                        logTicks.Add(new Tick(Math.Log10(val), val.ToString(labelFormat)));
                                }
                            }
                        }
                        // ×10 배수만으로 부족하면 fallback
                        if (logTicks.Count < 5) {
                            // With fewer than 5 candidates, the ticks switch to a linear step.
                            // range/5 is rounded up to 1, 2, 5 or 10 times its power of ten. A
                            // range of 22,000 gives a raw step of 4,400 and a step of 5,000, so
                            // the ticks are 10,000, 15,000, 20,000, 25,000 and 30,000.
                            logTicks.Clear();
                            double range = maxy - miny;
                            double rawStep = range / 5.0;
                            double step;
                            // A step that is zero, NaN or infinite falls back to the range, or to
                            // 1, whichever is larger. The step <= 0 check on the next branch's
                            // result makes sure the while loop always advances.
                            if (rawStep <= 0 || double.IsNaN(rawStep) || double.IsInfinity(rawStep)) {
                                step = Math.Max(range, 1.0);
                            } else {
                                double magnitude = Math.Pow(10, Math.Floor(Math.Log10(rawStep)));
                                var niceSteps = new[] { 1.0, 2.0, 5.0, 10.0 };
                                step = magnitude;
                                foreach (double ns in niceSteps) { if (magnitude * ns >= rawStep) { step = magnitude * ns; break; } }
                            }
                            if (step <= 0) step = 1;
                            // The first tick is the first multiple of the step at or above miny.
                            // Values at or below zero are not added, because they have no log10
                            // position.
                            double val = Math.Ceiling(miny / step) * step;
                            while (val <= maxy) {
                                if (val > 0) logTicks.Add(new Tick(Math.Log10(val), val.ToString(labelFormat)));
                                val += step;
                            }
                        }
                        // 5개 초과 시 5개 균등 간격으로 축소
                        if (logTicks.Count > 5) {
                            // More than 5 ticks are cut down to the ones at fractions 0, ¼, ½, ¾
                            // and 1 of the list. With 9 ticks these are indexes 0, 2, 4, 6 and 8.
                            var reduced = new List<Tick>();
                            for (int ti = 0; ti < 5; ti++)
                                reduced.Add(logTicks[(int)(ti / 4.0 * (logTicks.Count - 1))]);
                            logTicks = reduced;
                        }
                        ppt.Axes.Left.TickGenerator = new NumericManual(logTicks.ToArray());
                    } else {
                        // On a linear scale, ScottPlot's automatic ticks are used, with a
                        // two-decimal label format when curJm.미국주식 is set.
                        var numTickGen = new NumericAutomatic();
                        if (curJm != null && curJm.미국주식)
                            numTickGen.LabelFormatter = v => v.ToString("#,0.00");
                        ppt.Axes.Left.TickGenerator = numTickGen;
                    }

                    // 오른쪽 Y축도 동일 틱 적용
                    ppt.Axes.Right.TickGenerator = ppt.Axes.Left.TickGenerator;
                    // The right axis gets the same limits as the price data, so its ticks and
                    // labels match the candles.
                    ppt.Axes.Right.Min = axisMin;
                    ppt.Axes.Right.Max = axisMax;
                    ppt.Axes.Right.IsVisible = true;
                    ppt.Axes.Right.FrameLineStyle.Width = 1;
                    ppt.Axes.Right.TickLabelStyle.FontSize = 11;
                    ppt.Axes.Right.TickLabelStyle.ForeColor = ScottPlot.Color.FromColor(ColorChartText);
                    // The right axis copies the left generator before this line, so this
                    // replacement hides only the left labels. Reversing the order would leave the
                    // right axis with empty ticks. The grid then follows the right axis.
                    ppt.Axes.Left.TickGenerator = new EmptyTickGenerator();
                    ppt.Axes.Left.FrameLineStyle.Width = 0;
                    ppt.Axes.Left.IsVisible = false;
                    ppt.Grid.YAxis = ppt.Axes.Right;

                    // x축 날자 포멧
                    var majorTicks = new List<Tick>();
                    // Date ticks go at bar indexes where a period changes. Bar 0 never gets a
                    // tick, because every loop starts at 1. For joogiInt 4, only year changes are
                    // marked, as yy.MM.
                    if (joogiInt == 4) {
                        // yy.MM (연도 변경 시)
                        int lastYear = viewTime[0].Year;
                        for (int i = 1; i < viewCnt; i++) {
                            int curYear = viewTime[i].Year;
                            if (viewTime[i - 1].Year == curYear) { lastYear = curYear; continue; }
                            if (curYear != lastYear) { lastYear = curYear; majorTicks.Add(new Tick(i, viewTime[i].ToString("yy.MM"))); }
                        }
                    } else if (joogiInt == 3) {
                        // yy.MM (연도 변경 시), MM (반기 변경 시)
                        int lastYear = viewTime[0].Year;
                        // For joogiInt 3, a year change gives yy.MM. A change between January–June
                        // and July–December within the same year gives the month as two digits:
                        // "%M" alone yields "7", and padding turns it into "07".
                        int lastPeriod = viewTime[0].Month <= 6 ? 1 : 2;
                        for (int i = 1; i < viewCnt; i++) {
                            int curYear = viewTime[i].Year;
                            int curPeriod = viewTime[i].Month <= 6 ? 1 : 2;
                            if (viewTime[i - 1].Year == curYear && (viewTime[i - 1].Month <= 6 ? 1 : 2) == curPeriod) { lastYear = curYear; lastPeriod = curPeriod; continue; }
                            if (curYear != lastYear) { lastYear = curYear; lastPeriod = curPeriod; majorTicks.Add(new Tick(i, viewTime[i].ToString("yy.MM"))); }
                            else if (curPeriod != lastPeriod) { lastPeriod = curPeriod; majorTicks.Add(new Tick(i, viewTime[i].ToString("%M").PadLeft(2, '0'))); }
                        }
                    } else if (joogiInt == 2) {
                        // yy.MM (연도 변경 시), M (월 변경 시)
                        int lastYear = viewTime[0].Year;
                        // For joogiInt 2, a year change gives yy.MM and a month change within the
                        // year gives the bare month number, such as "7".
                        int lastMonth = viewTime[0].Month;
                        for (int i = 1; i < viewCnt; i++) {
                            int curYear = viewTime[i].Year;
                            int curMonth = viewTime[i].Month;
                            if (viewTime[i - 1].Year == curYear && viewTime[i - 1].Month == curMonth) { lastYear = curYear; lastMonth = curMonth; continue; }
                            if (curYear != lastYear) {
                                // 연도 변경 → yy.MM (major)
                                lastYear = curYear; lastMonth = curMonth;
                                majorTicks.Add(new Tick(i, viewTime[i].ToString("yy.MM")));
                            } else if (curMonth != lastMonth) {
                                // 같은 연도 월 변경 → M (일반)
                                lastMonth = curMonth;
                                majorTicks.Add(new Tick(i, viewTime[i].ToString("%M")));
                            }
                        }
                    } else {
                        // MM/dd HH:mm (일 변경 시), HH:mm (시 변경 시)
                        int lastDay = viewTime[0].Day;
                        // Any other joogiInt marks day changes as MM/dd HH:mm and hour changes as
                        // HH:mm. Only the day-of-month and hour fields are compared.
                        int lastHour = viewTime[0].Hour;
                        for (int i = 1; i < viewCnt; i++) {
                            int curDay = viewTime[i].Day;
                            int curHour = viewTime[i].Hour;
                            if (viewTime[i - 1].Day == curDay && viewTime[i - 1].Hour == curHour) { lastDay = curDay; lastHour = curHour; continue; }
                            if (curDay != lastDay) {
                                lastDay = curDay; lastHour = curHour;
                                majorTicks.Add(new Tick(i, viewTime[i].ToString("MM/dd HH:mm")));
                            } else if (curHour != lastHour) {
                                lastHour = curHour;
                                majorTicks.Add(new Tick(i, viewTime[i].ToString("HH:mm")));
                            }
                        }
                    }
                    // 날짜 경계 눈금이 하나도 없으면 강제 삽입 (짧은 조회 구간 방어)
                    if (majorTicks.Count == 0 && viewCnt > 0) {
                        // The fallback count is 1 tick (at the middle bar) for fewer than 20 bars,
                        // 2 (first and last) for fewer than 60, and 3 otherwise. For example, 45
                        // bars give ticks at indexes 0 and 44, and 100 bars give ticks at 0, 50
                        // and 99.
                        string fallbackFmt =
                            joogiInt == 4 ? "yy.MM" :
                            joogiInt == 3 ? "yy.MM" :
                            joogiInt == 2 ? "yy.MM.dd" : "MM/dd HH:mm";
                        // 눈금 개수: 캔들 수에 따라 자동 (최대 3개)
                        int tc = viewCnt <= 1 ? 1 : viewCnt < 20 ? 1 : viewCnt < 60 ? 2 : 3;
                        for (int k = 0; k < tc; k++) {
                            int idx = tc == 1 ? viewCnt / 2 :
                                      (int)Math.Round(k / (double)(tc - 1) * (viewCnt - 1));
                            if (idx < 0) idx = 0;
                            if (idx >= viewCnt) idx = viewCnt - 1;
                            majorTicks.Add(new Tick(idx, viewTime[idx].ToString(fallbackFmt)));
                        }
                    }
                    // The same tick generator is used by the price plot's bottom axis, where
                    // labels are hidden, and the volume plot's bottom axis, where they are shown.
                    // The vertical grid lines therefore match, and dates appear only under the
                    // volume bars.
                    var timeTickGen = new NumericManual(majorTicks.ToArray());
                    // 하단 시간축 라벨 숨김
                    ppt.Axes.Bottom.TickGenerator = timeTickGen;
                    ppt.Axes.Bottom.TickLabelStyle.IsVisible = false;
                    ppt.Axes.Bottom.TickLabelStyle.ForeColor = ScottPlot.Color.FromColor(ColorChartText);


                    // 가격플랏추가
                    // 이동평균선
                    if (btnMa5.Checked) DrawMA(ppt, FullClose, totalCnt, si, viewCnt, 5,
                        ColorMA5, logScaleCheck);
                    // Like the MA5 call above, each average is given the full FullClose series
                    // with the window start si and the count, rather than the view slices,
                    // together with the log flag so that it matches the candle coordinates.
                    if (btnMa20.Checked) DrawMA(ppt, FullClose, totalCnt, si, viewCnt, 20,
                        ColorMA20, logScaleCheck);
                    if (btnMa60.Checked) DrawMA(ppt, FullClose, totalCnt, si, viewCnt, 60,
                        ColorMA60, logScaleCheck);
                    if (btnMa120.Checked) DrawMA(ppt, FullClose, totalCnt, si, viewCnt, 120,
                        ColorMA120, logScaleCheck);
                    if (btnMa240.Checked) DrawMA(ppt, FullClose, totalCnt, si, viewCnt, 240,
                        ColorMA240, logScaleCheck);
                    if (btnMa330.Checked) DrawMA(ppt, FullClose, totalCnt, si, viewCnt, 330,
                        ColorMA330, logScaleCheck);
                    // Custom periods from ParseCustomMaPeriods are paired by position with the
                    // three custom colors in maColors.
                    if (btnMaQuestion.Checked) {
                        var maColors = new[] { ColorMACustom, ColorMACustom2, ColorMACustom3 };
                        List<int> customPeriods = ParseCustomMaPeriods();
                        for (int p = 0; p < customPeriods.Count; ++p)
                            DrawMA(ppt, FullClose, totalCnt, si, viewCnt, customPeriods[p], maColors[p], logScaleCheck);
                    }

                    // 볼린져 밴드 (MA20 기준, 표준편차 2배)
                    if (btnBollinger.Checked)
                        DrawBollinger(ppt, FullClose, totalCnt, si, viewCnt, 20, 2.0,
                            ColorBollingerBorder, ColorBollingerFill, logScaleCheck);

                    // ─── 지수 ─────────────────
                    if (jisuOverlayMode == 1 && joogiInt == 2 && curJm != null) {
                        // Overlay mode 1 draws with DrawJisuLine and mode 2 with DrawJisuBar. Each
                        // is drawn only when joogiInt is 2 and curJm is set.
                        DrawJisuLine(ppt);
                    }
                    if (jisuOverlayMode == 2 && joogiInt == 2 && curJm != null) {
                        DrawJisuBar(ppt);
                    }

                    // 대각선 그리기
                    // 대각선: 토글(isDispDiagonal), 추출라인, MinChoochoolR
                    if (isDispDiagonal || ChoochoolLineActive || MinChoochoolR > 0) {
                        // The right end passed to DrawDiagonals is the last bar plus the padding,
                        // minus two pixels expressed in slots. With 15 px slots, 2.0/15 takes
                        // 0.133 off.
                        DrawDiagonals(ppt, sidePaddingX, viewCnt - 0.5 + sidePaddingX - 2.0 / pxPerInt);
                    }

                    // 기준선 그리기
                    if (isDispLine && lineTable != null) {
                        // Horizontal guide lines end at the same X as the diagonals.
                        double aftX = viewCnt - 0.5 + sidePaddingX - 2.0 / pxPerInt;
                        var yValues = new List<int>();

                        // With no line table loaded yet nothing is drawn, as in the width
                        // calculation above.
                        foreach (DataRowView drv in lineTable.DefaultView) {
                            DataRow dr = drv.Row;
                            if (dr.RowState == DataRowState.Deleted) continue;
                            int yVal = Convert.ToInt32(dr["value"]);
                            string joogi = dr["joogi"].ToString().Trim();

                            // With onlyJoogi set, only rows whose trimmed joogi equals joogiStr
                            // are drawn and used for the percentages. The label width above was
                            // measured over every row.
                            if (onlyJoogi) {
                                if (joogi == joogiStr) {
                                    DrawHLine(ppt, yVal, aftX);
                                    yValues.Add(yVal);
                                }
                            } else {
                                DrawHLine(ppt, yVal, aftX);
                                yValues.Add(yVal);
                            }
                        }

                        // 기준선 간 등락률 표시
                        if (yValues.Count >= 2) {
                            // Neighbouring line values are sorted, and the rise from each one to
                            // the next is printed midway between them, two pixels right of the
                            // left edge of the window. For example, 10,000 and 12,500 give "+25%".
                            // In log mode the midpoint is taken in log10 coordinates.
                            yValues.Sort();
                            double textX = (xLimitLeft ? -0.5 - leftPaddingX : -0.5) + 2.0 / pxPerInt;
                            for (int li = 0; li + 1 < yValues.Count; li++) {
                                int bot = yValues[li], top = yValues[li + 1];
                                // A non-positive lower value would divide by zero, and duplicate
                                // values would give 0%, so both are skipped.
                                if (bot <= 0 || top <= bot) continue;
                                double chgPct = ((double)top / bot - 1) * 100;
                                double botPx = logScaleCheck ? Math.Log10(bot) : bot;
                                double topPx = logScaleCheck ? Math.Log10(top) : top;
                                var chgLabel = ppt.Add.Text(string.Format("+{0:0.#}%", chgPct), textX, (botPx + topPx) / 2);
                                chgLabel.LabelFontSize = 14;
                                chgLabel.LabelFontColor = ScottPlot.Color.FromColor(ColorChartText);
                                chgLabel.LabelBackgroundColor = ScottPlot.Colors.Transparent;
                                chgLabel.LabelAlignment = Alignment.MiddleLeft;
                            }
                        }
                    }

                    // 상한가 라인

                    if (chkLineanghanga.Checked && sanghanga > 0) {
                        // The upper-limit line is drawn at sanghanga, converted to log10 in log
                        // mode. Its label sits at the start of the right padding, on the same
                        // color as the line.
                        double slHL = logScaleCheck && sanghanga > 0 ? Math.Log10(sanghanga) : sanghanga;
                        var limHL = ppt.Add.HorizontalLine(slHL);
                        var limColor = ScottPlot.Color.FromColor(ColorUpperLine);
                        limHL.Color = limColor;
                        limHL.LineStyle.Width = 1;
                        limHL.LineStyle.AntiAlias = false;
                        double lblX = viewCnt - 0.5 + sidePaddingX;
                        var limLabel = ppt.Add.Text(sanghanga.ToString("#,#"), lblX, slHL);
                        limLabel.LabelFontSize = 11;
                        limLabel.LabelFontColor = ScottPlot.Colors.White;
                        limLabel.LabelBackgroundColor = limColor;
                        limLabel.LabelAlignment = Alignment.MiddleLeft;
                    }

                    // The close marker is a vertical bar at the start of the right padding. It
                    // goes from the last close up 30% in translucent red and down 30% in
                    // translucent blue, so a close of 10,000 spans 7,000 to 13,000.
                    if (viewCl != null && viewCl.Length > 0) {
                        double circClose = viewCl[viewCl.Length - 1];
                        double circClosePx = logScaleCheck && circClose > 0 ? Math.Log10(circClose) : circClose;
                        double circUpRaw = circClose * 1.30;
                        double circDnRaw = circClose * 0.70;
                        double circUpPx = logScaleCheck && circUpRaw > 0 ? Math.Log10(circUpRaw) : circUpRaw;
                        double circDnPx = logScaleCheck && circDnRaw > 0 ? Math.Log10(circDnRaw) : circDnRaw;
                        double circX = viewCnt - 0.5 + sidePaddingX;
                        // The marker width is about half the candle width plus 2, never more than
                        // the candle and never less than 4. For example, a 14 px candle gives 9
                        // and a 5 px candle gives 4.
                        int circWidth = Math.Max(4, Math.Min(캔들너비, 캔들너비 / 2 + 2));
                        var circUp = ppt.Add.Line(circX, circClosePx, circX, circUpPx);
                        circUp.Color = ScottPlot.Color.FromColor(System.Drawing.Color.FromArgb(136, 255, 0, 0));
                        circUp.LineWidth = circWidth;
                        circUp.LineStyle.AntiAlias = false;
                        var circDn = ppt.Add.Line(circX, circDnPx, circX, circClosePx);
                        circDn.Color = ScottPlot.Color.FromColor(System.Drawing.Color.FromArgb(136, 0, 0, 255));
                        circDn.LineWidth = circWidth;
                        circDn.LineStyle.AntiAlias = false;
                        // 종가 라벨 + 등락률 표시
                        string closeStr = circClose.ToString("#,#");
                        string chgStr = null;
                        bool hasChg = false;
                        double totalChgPct = 0;
                        // For joogiInt 2 and above, the change is measured against the previous
                        // bar in the window. For example, 10,500 after 10,000 shows +5.0%. With
                        // only one bar, no change is shown.
                        if (joogiInt >= 2) {
                            if (viewCl.Length >= 2) {
                                double prevClose = viewCl[viewCl.Length - 2];
                                if (prevClose > 0) {
                                    totalChgPct = (circClose - prevClose) * 100 / prevClose;
                                    hasChg = true;
                                }
                            }
                        } else {
                            // Otherwise, if the last bar falls on today, curJm.등락률 is used. If
                            // not, the change is measured against the latest serverDayList entry
                            // that is dated before that bar and has a positive 종가.
                            DateTime lastDate = viewTime[viewTime.Length - 1].Date;
                            if (lastDate == DateTime.Today && curJm != null) {
                                totalChgPct = curJm.등락률;
                                hasChg = true;
                            } else if (curJm != null) {
                                // serverDayList is read only while curJm.chartLock is held.
                                lock (curJm.chartLock) {
                                    var svDays = curJm.serverDayList;
                                    if (svDays != null && svDays.Count > 0) {
                                        for (int di = svDays.Count - 1; di >= 0; --di) {
                                            var svBongDay = svDays[di];
                                            if (svBongDay != null && svBongDay.날자.Date < lastDate && svBongDay.종가 > 0) {
                                                totalChgPct = (circClose - svBongDay.종가) * 100 / svBongDay.종가;
                                                hasChg = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // A "+" is added only for positive values, so zero shows as "0.0%".
                        if (hasChg) chgStr = (totalChgPct > 0 ? "+" : "") + totalChgPct.ToString("0.0") + "%";
                        // This is an invisible horizontal line that is used only for its label on
                        // the right axis. The label has two lines when a change is known, and the
                        // offset and padding differ so that a single line stays centred.
                        var circLine = ppt.Add.HorizontalLine(circClosePx);
                        circLine.LineWidth = 0;
                        circLine.LineColor = ScottPlot.Colors.Transparent;
                        circLine.LabelOppositeAxis = true;
                        circLine.LabelStyle.BackgroundColor = ScottPlot.Color.FromHex("#339933");
                        circLine.LabelStyle.ForeColor = ScottPlot.Colors.White;
                        circLine.LabelStyle.Bold = true;
                        circLine.LabelStyle.FontSize = 11;
                        circLine.LabelStyle.Rotation = 0;
                        circLine.LabelStyle.OffsetX = 2;
                        circLine.LabelStyle.OffsetY = chgStr != null ? 0 : -7;
                        circLine.LabelPixelPadding = chgStr != null ? new PixelPadding(2, 2, 2, 2) : new PixelPadding(2, 2, 0, 2);
                        circLine.ManualLabelAlignment = Alignment.MiddleLeft;
                        circLine.Text = chgStr != null ? closeStr + "\n" + chgStr : closeStr;
                    }

                    // 북마크 그룹 주석 (가격차트 좌상단)
                    _bookmarkAnnotationItems.Clear();
                    // _bookmarkAnnotationItems is cleared first, so it only ever holds the groups
                    // for the current curJm. The title joins each group's Item2 with spaces.
                    if (curJm != null) {
                        var grpItems = GetBookmarkGroups(curJm.종목코드);
                        if (grpItems.Count > 0) {
                            _bookmarkAnnotationItems.AddRange(grpItems);
                            // The joined title ends with a trailing space.
                            string title = string.Join(" ", grpItems.Select(g => g.Item2)) + " ";
                            var bmAnnotation = ppt.Add.Annotation(title, Alignment.UpperLeft);
                            bmAnnotation.OffsetX = 5;
                            bmAnnotation.OffsetY = 5;
                            bmAnnotation.LabelStyle.FontName = "굴림";
                            bmAnnotation.LabelStyle.FontSize = 14;
                            bmAnnotation.LabelStyle.Bold = true;
                            bmAnnotation.LabelStyle.ForeColor = ScottPlot.Colors.Black;
                            bmAnnotation.LabelStyle.BackgroundColor = ScottPlot.Colors.White;
                            bmAnnotation.LabelStyle.BorderColor = ScottPlot.Colors.Transparent;
                        }
                    }
                    // 커서 (ScottPlot.WinForms 방식)
                    _crosshairPrice = ppt.Add.Crosshair(0, 0);
                    // New crosshairs are created hidden, because Clear has removed the old ones.
                    // The price crosshair's horizontal label is drawn on the right axis.
                    _crosshairPrice.IsVisible = false;
                    _crosshairPrice.LineColor = ScottPlot.Colors.Gray;
                    _crosshairPrice.LineWidth = 1;
                    _crosshairPrice.HorizontalLine.LinePattern = ScottPlot.LinePattern.Dotted;
                    _crosshairPrice.VerticalLine.LinePattern = ScottPlot.LinePattern.Dotted;
                    _crosshairPrice.HorizontalLine.LineStyle.AntiAlias = false;
                    _crosshairPrice.VerticalLine.LineStyle.AntiAlias = false;
                    _crosshairPrice.HorizontalLine.LabelOppositeAxis = true;
                    _crosshairPrice.HorizontalLine.LabelStyle.BackgroundColor = ScottPlot.Colors.Black;
                    _crosshairPrice.HorizontalLine.LabelStyle.ForeColor = ScottPlot.Colors.Yellow;
                    _crosshairPrice.HorizontalLine.LabelStyle.Bold = true;
                    _crosshairPrice.HorizontalLine.LabelStyle.FontSize = 11;
                    _crosshairPrice.HorizontalLine.LabelStyle.Rotation = 0;
                    _crosshairPrice.HorizontalLine.LabelStyle.OffsetX = 2;
                    _crosshairPrice.HorizontalLine.LabelStyle.OffsetY = -7;
                    _crosshairPrice.HorizontalLine.LabelPixelPadding = new PixelPadding(1, 1, 0, 1);
                    _crosshairPrice.HorizontalLine.ManualLabelAlignment = Alignment.MiddleLeft;

                    // volume plot ────────────────────────────────
                    Plot pv = formsPlotVolume.Plot;
                    // The volume plot is cleared and laid out with the same left and right padding
                    // as the price plot, plus 20 px at the top.
                    pv.Clear();
                    pv.Layout.Fixed(new PixelPadding(paddingLeft, paddingRight, 20, 0));
                    pv.FigureBackground.Color = ScottPlot.Color.FromColor(ColorChartFigureBg);
                    pv.DataBackground.Color = ScottPlot.Color.FromColor(ColorChartDataBg);
                    pv.Grid.MajorLineColor = ScottPlot.Color.FromColor(ColorChartGrid);
                    pv.Axes.Bottom.FrameLineStyle.Color = frameColor;
                    pv.Axes.Top.FrameLineStyle.Color = frameColor;
                    pv.Axes.Top.TickGenerator = new EmptyTickGenerator();
                    pv.Axes.Left.FrameLineStyle.Color = frameColor;
                    pv.Axes.Right.FrameLineStyle.Color = frameColor;
                    pv.Axes.AntiAlias(false);
                    pv.Axes.Hairline(true);

                    // 거래량 바 차트
                    var barList = new List<ScottPlot.Bar>();
                    // The volume unit is chosen from chart_MaxJdVol: millions from 1,000,000 and
                    // thousands from 1,000. For example, a maximum of 2,500,000 makes a bar of
                    // 350,000 plot as 0.35.
                    if (1000000 <= chart_MaxJdVol) yUnitValue = 1000000;
                    else if (1000 <= chart_MaxJdVol) yUnitValue = 1000;
                    else yUnitValue = 1;

                    var volRising = ScottPlot.Color.FromColor(ColorCandleRising);
                    var volFalling = ScottPlot.Color.FromColor(ColorCandleFalling);
                    for (int i = 0; i < viewCnt; i++) {
                        double vo = viewVo[i] / yUnitValue;
                        // 종가 >= 시가면 상승색, 아니면 하락색
                        var bc = viewCl[i] >= viewOp[i] ? volRising : volFalling;
                        // Bar color uses the raw view open and close (close at or above open
                        // counts as rising), not the corrected candle values. The width is the
                        // same fraction of a slot as the candles.
                        var volBar = new ScottPlot.Bar() { Position = i, Value = vo, Size = (double)캔들너비 / pxPerInt, FillColor = bc, LineColor = bc, LineWidth = 0 };
                        volBar.FillStyle.AntiAlias = false;
                        volBar.LineStyle.AntiAlias = false;
                        barList.Add(volBar);
                    }

                    pv.Add.Bars(barList.ToArray());

                    // The X limits are computed exactly as for the price plot, so each bar sits
                    // under its candle.
                    if (xLimitLeft) {
                        double totalWidth = chartAreaWidth / pxPerInt;
                        pv.Axes.SetLimitsX(-0.5 - leftPaddingX, -0.5 - leftPaddingX + totalWidth);
                    } else {
                        pv.Axes.SetLimitsX(-0.5, viewCnt - 0.5 + sidePaddingX);
                    }
                    // With allScaleCheck set, the top is chart_MaxJdVol plus 10%. Otherwise it is
                    // the largest visible volume plus 10%, and both use the same unit as the bars.
                    if (allScaleCheck)
                        pv.Axes.SetLimitsY(0, chart_MaxJdVol / yUnitValue * 1.1);
                    else {
                        double volumeViewMax = 0;
                        for (int i = 0; i < viewCnt; i++) if (viewVo[i] > volumeViewMax) volumeViewMax = viewVo[i];
                        // An all-zero window uses 1 as its maximum, so the Y range is never empty.
                        if (volumeViewMax <= 0) volumeViewMax = 1;
                        pv.Axes.SetLimitsY(0, volumeViewMax / yUnitValue * 1.1);
                    }
                    // This shares the generator built for the price plot; on this plot the date
                    // labels are made visible.
                    pv.Axes.Bottom.TickGenerator = timeTickGen;
                    pv.Axes.Left.TickGenerator = new EmptyTickGenerator();
                    pv.Axes.Left.FrameLineStyle.Width = 0;
                    pv.Axes.Left.IsVisible = false;
                    pv.Axes.Right.IsVisible = true;
                    pv.Axes.Right.TickLabelStyle.FontSize = 11;
                    pv.Axes.Right.TickLabelStyle.ForeColor = ScottPlot.Color.FromColor(ColorChartText);

                    pv.Axes.Bottom.TickLabelStyle.IsVisible = true;
                    pv.Axes.Bottom.TickLabelStyle.ForeColor = ScottPlot.Color.FromColor(ColorChartText);

                    // 볼륨 커서 (ScottPlot.WinForms 방식)
                    _crosshairVolume = pv.Add.Crosshair(0, 0);
                    // The volume crosshair's vertical line shows its label on the bottom axis, on
                    // a green background, because LabelOppositeAxis is false.
                    _crosshairVolume.IsVisible = false;
                    _crosshairVolume.LineColor = ScottPlot.Colors.Gray;
                    _crosshairVolume.LineWidth = 1;
                    _crosshairVolume.HorizontalLine.LinePattern = ScottPlot.LinePattern.Dotted;
                    _crosshairVolume.VerticalLine.LinePattern = ScottPlot.LinePattern.Dotted;
                    _crosshairVolume.HorizontalLine.LineStyle.AntiAlias = false;
                    _crosshairVolume.VerticalLine.LineStyle.AntiAlias = false;
                    _crosshairVolume.HorizontalLine.LabelOppositeAxis = true;
                    _crosshairVolume.HorizontalLine.LabelStyle.BackgroundColor = ScottPlot.Colors.Black;
                    _crosshairVolume.HorizontalLine.LabelStyle.ForeColor = ScottPlot.Colors.Yellow;
                    _crosshairVolume.HorizontalLine.LabelStyle.Bold = true;
                    _crosshairVolume.HorizontalLine.LabelStyle.FontName = "굴림";
                    _crosshairVolume.HorizontalLine.LabelStyle.FontSize = 11;
                    _crosshairVolume.HorizontalLine.LabelStyle.Rotation = 0;
                    _crosshairVolume.HorizontalLine.LabelStyle.OffsetX = 2;
                    _crosshairVolume.HorizontalLine.LabelStyle.OffsetY = -8;
                    _crosshairVolume.HorizontalLine.LabelPixelPadding = new PixelPadding(1, 1, 4, 1);
                    _crosshairVolume.HorizontalLine.ManualLabelAlignment = Alignment.MiddleLeft;
                    _crosshairVolume.VerticalLine.LabelOppositeAxis = false;
                    _crosshairVolume.VerticalLine.LabelStyle.BackgroundColor = ScottPlot.Color.FromHex("#339933");
                    _crosshairVolume.VerticalLine.LabelStyle.ForeColor = ScottPlot.Colors.White;
                    _crosshairVolume.VerticalLine.LabelStyle.Bold = true;
                    _crosshairVolume.VerticalLine.LabelStyle.FontSize = 11;
                    _crosshairVolume.VerticalLine.LabelStyle.Rotation = 0;
                    _crosshairVolume.VerticalLine.LabelPixelPadding = new PixelPadding(2, 2, 0, 2);
                    _crosshairVolume.VerticalLine.LabelOffsetY = 4;

                    // Layout resumes only after both plots have been fully rebuilt. The crosshairs
                    // are restored before Refresh, so they appear in the same render.
                    formsPlotPrice.ResumeLayout();
                    formsPlotVolume.ResumeLayout();

                    // 마우스가 차트 위에 있으면 크로스헤어 복원
                    RestoreCrosshairIfMouseOver();

                    // Both plots are redrawn here. If the mouse is not over the bookmark area, a
                    // visible listBoxBookmark is hidden.
                    formsPlotPrice.Refresh();
                    formsPlotVolume.Refresh();
                    if (listBoxBookmark.Visible && !IsMouseOverBookmarkArea())
                        listBoxBookmark.Visible = false;
                    sw.Stop();
                }
            }
        }
    }
}
