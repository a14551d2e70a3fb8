/*
 * Draws a two-pane index chart inside the chart control, with KOSPI candles in the upper plot and
 * KOSDAQ candles in the lower one, each with moving averages, Bollinger bands, saved horizontal
 * lines and diagonals. BtnJisuChart_Click saves the current stock view, loads lines and diagonals
 * for both indexes, builds the KOSDAQ side panels once, and then calls DrawJisuFullChart.
 * DrawJisuFullChart slices both series from the shared hScrollBar1 window and hands each slice to
 * DrawJisuCandle. Daily data comes from GlobalChart, while minute data arrives asynchronously
 * through OnJisuMinuteReceived into the _jmin* arrays. The flags _jisuChartMode, _jisuMinuteMode
 * and _jisuTotalCnt tie these paths together, and ExitJisuChartMode restores the saved stock view.
 */
namespace HEALER
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Drawing;
    using System.Windows.Forms;
    using DevExpress.XtraEditors;
    using DevExpress.XtraGrid;
    using DevExpress.XtraGrid.Views.Grid;
    using ScottPlot;
    using ScottPlot.Plottables;
    using ScottPlot.TickGenerators;
    using ScottPlot.WinForms;

    public partial class ucChartNew : XtraUserControl
    {
        /// <summary>
        /// Redraws both panes from scratch for the current scrollbar window and leaves the
        /// scrollbar pinned to the newest bars whenever the bar count changes while the view sat at
        /// the end. The upper pane sets the window; the lower pane is mapped onto the same dates
        /// through GetKosdaqSlice.
        /// </summary>
        private void DrawJisuFullChart()
        {
            // Crosshairs from the previous draw are hidden first; DrawJisuCandle then clears each
            // plot and adds a fresh hidden crosshair that HandleJisuCrosshair shows on mouse move.
            var kospiCrosshair = GetLastCrosshair(formsPlotPrice.Plot); 
            if (kospiCrosshair != null)
                kospiCrosshair.IsVisible = false;
            var kosdaqCrosshair = GetLastCrosshair(formsPlotVolume.Plot);
            if (kosdaqCrosshair != null)
                kosdaqCrosshair.IsVisible = false;

            // Minute mode swaps every series to the _jmin* arrays, so all ten locals always come
            // from the same source.
            var kospiDates = _jisuMinuteMode ? _jminKospiDates : GlobalChart.KospiDates;
            var kospiOpen  = _jisuMinuteMode ? _jminKospiOpen  : GlobalChart.KospiOpen;
            var kospiHigh  = _jisuMinuteMode ? _jminKospiHigh  : GlobalChart.KospiHigh;
            var kospiLow   = _jisuMinuteMode ? _jminKospiLow   : GlobalChart.KospiLow;
            var kospiClose = _jisuMinuteMode ? _jminKospiClose : GlobalChart.KospiClose;

            var kosdaqDates = _jisuMinuteMode ? _jminKosdaqDates : GlobalChart.KosdaqDates;
            var kosdaqOpen  = _jisuMinuteMode ? _jminKosdaqOpen  : GlobalChart.KosdaqOpen;
            var kosdaqHigh  = _jisuMinuteMode ? _jminKosdaqHigh  : GlobalChart.KosdaqHigh;
            var kosdaqLow   = _jisuMinuteMode ? _jminKosdaqLow   : GlobalChart.KosdaqLow;
            var kosdaqClose = _jisuMinuteMode ? _jminKosdaqClose : GlobalChart.KosdaqClose;

            // Either index lacking dates or closes stops the whole redraw, so a half-loaded minute
            // fetch never draws one pane alone.
            if (kospiDates == null || kospiClose == null || kospiDates.Length == 0) return;
            if (kosdaqDates == null || kosdaqClose == null || kosdaqDates.Length == 0) return;

            int totalCnt = kospiDates.Length;
            // The scrollbar is set up again only when the bar count changes. Resetting
            // _jisuTotalCnt to 0 elsewhere forces this branch to run.
            if (totalCnt != _jisuTotalCnt)
            {
                // atEnd is measured against the old count. After a reset to 0, Value + LargeChange
                // >= 0 always holds, so a fresh load jumps to the newest bars.
                bool atEnd = (hScrollBar1.Value + hScrollBar1.LargeChange >= _jisuTotalCnt);
                _jisuTotalCnt = totalCnt;
                // The handler is detached while Maximum and Value change, so those assignments
                // cannot trigger a nested redraw.
                hScrollBar1.ValueChanged -= hScrollBar1_ValueChanged;
                // A WinForms scrollbar's Value can reach only Maximum - LargeChange + 1. For
                // example, 500 bars with LargeChange 120 give Maximum 499 and a last Value of 380,
                // which shows bars 380..499.
                hScrollBar1.Maximum = _jisuTotalCnt - 1;
                if (atEnd) {
                    int newVal = _jisuTotalCnt - hScrollBar1.LargeChange;
                    // This clamp covers LargeChange being larger than the bar count.
                    if (newVal < 0) newVal = 0;
                    hScrollBar1.Value = newVal;
                }
                hScrollBar1.ValueChanged += hScrollBar1_ValueChanged;
            }

            int sliceStart = hScrollBar1.Value;
            int duration = hScrollBar1.LargeChange;
            // sliceEnd is inclusive and clamped to the last bar. For example, Value 450 with
            // LargeChange 120 and 500 bars gives sliceEnd 499 and sliceLen 50.
            int sliceEnd = sliceStart + duration - 1;
            if (sliceEnd >= _jisuTotalCnt) sliceEnd = _jisuTotalCnt - 1;
            int sliceLen = sliceEnd - sliceStart + 1;

            extraPoints = 0;

            // viewTime keeps only the visible KOSPI dates. TryEnterJisuMinute indexes it with
            // local, slice-relative X positions.
            viewTime = new DateTime[sliceLen];
            Array.Copy(kospiDates, sliceStart, viewTime, 0, sliceLen);

            _lastSliceStart = -1;
            _viewStartIndex = sliceStart;
            _viewEndIndex = sliceEnd;
            _viewExtraPoints = 0;

            // Layout is suspended for both plots during the rebuild and resumed just before the
            // final Refresh calls.
            formsPlotPrice.SuspendLayout();
            formsPlotVolume.SuspendLayout();

            // ── 코스피(위 차트) ──
            DrawJisuCandle(formsPlotPrice, kospiDates, kospiOpen, kospiHigh, kospiLow, kospiClose, sliceStart, sliceLen, "KOSPI");
            // Indicators are added after DrawJisuCandle, because DrawJisuCandle clears the plot
            // first.
            DrawJisuIndicators(formsPlotPrice.Plot, kospiClose, sliceStart, sliceLen);

            // 가로라인(세로라인)
            if (isDispLine && !_jisuMinuteMode && lineTable != null)
            {
                // rightEdge matches the right X limit that DrawJisuCandle sets (count - 0.5 + 2),
                // so with LowerRight alignment the price labels sit against the right edge of the
                // data area.
                var rightEdge = sliceLen - 0.5 + 2;
                foreach (DataRowView drj in lineTable.DefaultView)
                {
                    var rowj = drj.Row;
                    // Rows marked Deleted are skipped because reading their current "value" field
                    // would throw.
                    if (rowj.RowState == DataRowState.Deleted) continue;
                    // Line values are converted to int, so both the line and its "#,#" label use
                    // whole index points.
                    int valJ = Convert.ToInt32(rowj["value"]);
                    var hlj = formsPlotPrice.Plot.Add.HorizontalLine(valJ);
                    hlj.Color = ScottPlot.Color.FromColor(GlobalSetting.ColorLine);
                    hlj.LineStyle.Width = 1;
                    hlj.LineStyle.AntiAlias = false;
                    var txj = formsPlotPrice.Plot.Add.Text(valJ.ToString("#,#"), rightEdge, valJ);
                    txj.LabelFontSize = 11;
                    txj.LabelFontColor = ScottPlot.Color.FromColor(GlobalSetting.ColorChartText);
                    txj.LabelBackgroundColor = Colors.Transparent;
                    txj.LabelAlignment = ScottPlot.Alignment.LowerRight;
                }
            }

            // 사선(코스피)
            if (isDispDiagonal && !_jisuMinuteMode)
            {
                if (_jisuDiagKospi.Count > 0)
                {
                    DrawJisuDiagonals(formsPlotPrice.Plot, kospiDates, sliceStart, sliceLen, _jisuDiagKospi);
                }
                // The diagonal being drawn is previewed only on the pane chosen by
                // _jisuDiagOnKosdaq, and only after both of its prices have been set.
                if (사선그리는중 && !_jisuDiagOnKosdaq && curJm != null
                    && curJm.xDate1 != DateTime.MinValue
                    && curJm.yValue1 > 0 && curJm.yValue2 > 0)
                {
                    int i1 = FindJisuDateIndex(kospiDates, curJm.xDate1);
                    int i2 = FindJisuDateIndex(kospiDates, curJm.xDate2);
                    // When the two dates map to the same index, including when both lookups return
                    // the same failure value, no zero-length line is added.
                    if (i1 != i2)
                    {
                        // Stored indexes are absolute. Subtracting sliceStart converts them to the
                        // plot's X, which starts at 0 for the first visible bar.
                        int localX1 = i1 - sliceStart;
                        int localX2 = i2 - sliceStart;
                        var scatter = formsPlotPrice.Plot.Add.ScatterLine(
                            new double[] { localX1, localX2 },
                            new double[] { curJm.yValue1, curJm.yValue2 });
                        scatter.Color = ScottPlot.Color.FromColor(GlobalSetting.ColorDiagonal);
                        scatter.LineWidth = diagonalThickness;
                        scatter.LineStyle.AntiAlias = false;
                    }
                }
            }

            // ── 코스닥(아래 차트) ── 코스닥 자신의 날짜로 같은 구간을 자른다
            GetKosdaqSlice(sliceStart, sliceLen, out int kqStart, out int kqLen);
            // The lower pane passes showXLabels false, so the date labels appear only under the
            // upper chart.
            DrawJisuCandle(formsPlotVolume, kosdaqDates, kosdaqOpen, kosdaqHigh, kosdaqLow, kosdaqClose, kqStart, kqLen, "KOSDAQ", false);
            DrawJisuIndicators(formsPlotVolume.Plot, kosdaqClose, kqStart, kqLen);

            // 가로라인(코스닥)
            if (isDispLine && !_jisuMinuteMode && _jisuLineTableKosdaq != null)
            {
                // The same right-edge rule as the KOSPI lines applies, but it uses the KOSDAQ
                // slice length, because the two slices can differ in length.
                var rightEdge = kqLen - 0.5 + 2;
                foreach (DataRowView drj in _jisuLineTableKosdaq.DefaultView)
                {
                    var rowj = drj.Row;
                    if (rowj.RowState == DataRowState.Deleted) continue;
                    int valJ = Convert.ToInt32(rowj["value"]);
                    var hlj = formsPlotVolume.Plot.Add.HorizontalLine(valJ);
                    hlj.Color = ScottPlot.Color.FromColor(GlobalSetting.ColorLine);
                    hlj.LineStyle.Width = 1;
                    hlj.LineStyle.AntiAlias = false;
                    var txj = formsPlotVolume.Plot.Add.Text(valJ.ToString("#,#"), rightEdge, valJ);
                    txj.LabelFontSize = 11;
                    txj.LabelFontColor = ScottPlot.Color.FromColor(GlobalSetting.ColorChartText);
                    txj.LabelBackgroundColor = Colors.Transparent;
                    txj.LabelAlignment = ScottPlot.Alignment.LowerRight;
                }
            }

            // 사선(코스닥)
            if (isDispDiagonal && !_jisuMinuteMode)
            {
                if (_jisuDiagKosdaq.Count > 0)
                {
                    // KOSDAQ diagonals are resolved against KOSDAQ's own dates and its own slice
                    // start kqStart.
                    DrawJisuDiagonals(formsPlotVolume.Plot, kosdaqDates, kqStart, kqLen, _jisuDiagKosdaq);
                }
                if (사선그리는중 && _jisuDiagOnKosdaq && curJm != null
                    && curJm.xDate1 != DateTime.MinValue
                    && curJm.yValue1 > 0 && curJm.yValue2 > 0)
                {
                    int i1 = FindJisuDateIndex(kosdaqDates, curJm.xDate1);
                    int i2 = FindJisuDateIndex(kosdaqDates, curJm.xDate2);
                    if (i1 != i2)
                    {
                        // These offsets are relative to kqStart, not sliceStart, because the
                        // KOSDAQ array may be shifted against KOSPI.
                        int localX1 = i1 - kqStart;
                        int localX2 = i2 - kqStart;
                        var scatter = formsPlotVolume.Plot.Add.ScatterLine(
                            new double[] { localX1, localX2 },
                            new double[] { curJm.yValue1, curJm.yValue2 });
                        scatter.Color = ScottPlot.Color.FromColor(GlobalSetting.ColorDiagonal);
                        scatter.LineWidth = diagonalThickness;
                        scatter.LineStyle.AntiAlias = false;
                    }
                }
            }
            formsPlotPrice.ResumeLayout();
            formsPlotVolume.ResumeLayout();

            // Both plots are refreshed only after every plottable has been added, so each pane
            // repaints once per draw.
            formsPlotPrice.Refresh();
            formsPlotVolume.Refresh();
        }

        /// <summary>
        /// Adds each overlay whose toggle button is checked. It passes the whole close series plus
        /// the window start and length rather than the sliced array.
        /// </summary>
        private void DrawJisuIndicators(Plot plot, double[] fullClose, int startIdx, int duration)
        {
            // Fewer than two closes adds no indicators at all.
            if (fullClose == null || fullClose.Length < 2) return;
            int totalCount = fullClose.Length;
            if (btnMa5.Checked) DrawMA(plot, fullClose, totalCount, startIdx, duration, 5, GlobalSetting.ColorMA5, false);
            if (btnMa20.Checked) DrawMA(plot, fullClose, totalCount, startIdx, duration, 20, GlobalSetting.ColorMA20, false);
            if (btnMa60.Checked) DrawMA(plot, fullClose, totalCount, startIdx, duration, 60, GlobalSetting.ColorMA60, false);
            if (btnMa120.Checked) DrawMA(plot, fullClose, totalCount, startIdx, duration, 120, GlobalSetting.ColorMA120, false);
            if (btnMa240.Checked) DrawMA(plot, fullClose, totalCount, startIdx, duration, 240, GlobalSetting.ColorMA240, false);
            if (btnMa330.Checked) DrawMA(plot, fullClose, totalCount, startIdx, duration, 330, GlobalSetting.ColorMA330, false);
            if (btnMaQuestion.Checked)
            {
                // customColors has three entries, so this loop relies on ParseCustomMaPeriods
                // returning at most three periods.
                var customColors = new System.Drawing.Color[] { GlobalSetting.ColorMACustom, GlobalSetting.ColorMACustom2, GlobalSetting.ColorMACustom3 };
                var customPeriods = ParseCustomMaPeriods();
                for (int i = 0; i < customPeriods.Count; i++)
                    DrawMA(plot, fullClose, totalCount, startIdx, duration, customPeriods[i], customColors[i], false);
            }
            // The Bollinger band always uses period 20 and width 2.0 here.
            if (btnBollinger.Checked) DrawBollinger(plot, fullClose, totalCount, startIdx, duration, 20, 2.0, GlobalSetting.ColorBollingerBorder, GlobalSetting.ColorBollingerFill, false);
        }

        /// <summary>
        /// Clears the plot and rebuilds it with candles, axes, ticks, a title, a last-close label
        /// and a hidden crosshair for one window. It returns the candles it drew, or an empty list
        /// when there is no data.
        /// </summary>
        private List<OHLC> DrawJisuCandle(FormsPlot formsPlot, DateTime[] dates, double[] opens, double[] highs, double[] lows, double[] closes, int startIdx, int duration, string title, bool showXLabels = true)
        {
            Plot jisuPlot = formsPlot.Plot;
            // The plot is cleared before the null checks, so bad input leaves an empty plot rather
            // than a stale one.
            jisuPlot.Clear();
            int totalCount = dates.Length;
            if (totalCount == 0 || opens == null || highs == null || lows == null || closes == null) return new List<OHLC>();

            // endIdx is exclusive and clamped to the array length, so a window running past the
            // end simply yields fewer candles.
            int endIdx = startIdx + duration; if (endIdx > totalCount) endIdx = totalCount;
            var ohlc = new List<OHLC>(); var viewTimeTmp = new List<DateTime>();
            for (int i = startIdx; i < endIdx; i++)
            {
                double openTmp = opens[i]; double highTmp = highs[i]; double lowTmp = lows[i]; double closeTmp = closes[i];
                // A bar with a non-positive low is flattened to a 1/1/1/1 candle instead of being
                // drawn with the raw values.
                if (lowTmp <= 0) { openTmp = 1; highTmp = 1; lowTmp = 1; closeTmp = 1; }
                // Every candle gets a one-day span, even in minute mode. With Sequential set
                // below, candles are placed by index rather than by time, so the span does not
                // affect placement.
                ohlc.Add(new OHLC(openTmp, highTmp, lowTmp, closeTmp, dates[i], TimeSpan.FromDays(1)));
                viewTimeTmp.Add(dates[i]);
            }
            if (ohlc.Count == 0) return ohlc;

            int ohlcCount = ohlc.Count;
            float axisRight = 55;
            double chartWidthPixel = formsPlot.Width - axisRight;
            // The widest body that fits is chosen, with one extra pixel of gap per slot. For
            // example, 945 px of plot area holds 60 bars at 16 px (945/17 ≈ 55.6 is too small for
            // 60? no: 945/17 ≈ 55.6 < 60, so 14 px at 945/15 = 63 is chosen); 120 bars fall
            // through to 5 px because 945/8 ≈ 118 < 120 but 945/6 = 157.5 fits.
            int[] widthList = new int[] { 16, 14, 12, 10, 7, 5 };
            // When even the narrowest width is too wide, candWidth stays at 5.
            int candWidth = 5;
            for (int m = 0; m < widthList.Length; m++)
            {
                if (chartWidthPixel / (widthList[m] + 1) >= ohlcCount) { candWidth = widthList[m]; break; }
            }
            int candSlot = candWidth + 1;
            int thick = candWidth >= 10 ? 2 : 1;

            var candle = jisuPlot.Add.Candlestick(ohlc);
            candle.Sequential = true;
            // SymbolWidth is a fraction of one index unit. For example, candWidth 14 gives 14/15,
            // so about one pixel of gap remains between candles.
            candle.SymbolWidth = (double)candWidth / candSlot;
            var risingColor = ScottPlot.Color.FromColor(GlobalSetting.ColorCandleRising);
            var fallingColor = ScottPlot.Color.FromColor(GlobalSetting.ColorCandleFalling);
            candle.RisingColor = risingColor;
            candle.FallingColor = fallingColor;
            candle.RisingFillStyle.Color = risingColor;
            candle.RisingFillStyle.AntiAlias = false;
            candle.FallingFillStyle.Color = fallingColor;
            candle.FallingFillStyle.AntiAlias = false;
            candle.RisingLineStyle.Width = thick;
            candle.RisingLineStyle.AntiAlias = false;
            candle.RisingLineStyle.Color = risingColor;
            candle.FallingLineStyle.Width = thick;
            candle.FallingLineStyle.AntiAlias = false;
            candle.FallingLineStyle.Color = fallingColor;

            double graphMax, graphMin;
            // Whole-history scaling reads the raw arrays, not the slice. Non-positive lows are
            // skipped, so scrolling keeps one fixed Y range.
            if (allScaleCheck)
            {
                // Lows of zero or below are ignored, with double.MaxValue as the starting minimum.
                // Because the scan covers all bars, the Y range does not change while scrolling.
                graphMax = highs[0]; graphMin = lows[0] > 0 ? lows[0] : double.MaxValue;
                for (int i = 1; i < totalCount; i++)
                {
                    if (highs[i] > graphMax) graphMax = highs[i];
                    if (lows[i] > 0 && lows[i] < graphMin) graphMin = lows[i];
                }
                // The range gets 5% headroom above and 3% below. For example, a high of 2600
                // becomes 2730 and a low of 2400 becomes 2328.
                graphMax = graphMax * 1.05; graphMin = graphMin * 0.97;
            }
            else
            {
                // Slice scaling reads the candle list, so flattened bars count here with a low of
                // 1.
                graphMax = ohlc[0].High; graphMin = ohlc[0].Low;
                for (int i = 1; i < ohlcCount; i++)
                {
                    if (ohlc[i].High > graphMax) graphMax = ohlc[i].High;
                    if (ohlc[i].Low < graphMin) graphMin = ohlc[i].Low;
                }
                graphMax = graphMax * 1.05; graphMin = graphMin * 0.97;
            }
            jisuPlot.Axes.SetLimitsY(graphMin, graphMax);
            // X runs from -0.5 to count + 1.5, which centres each candle on its index and leaves
            // two empty slots on the right for labels and diagonal extensions.
            jisuPlot.Axes.SetLimitsX(-0.5, ohlcCount - 0.5 + 2);

            // The fixed padding reserves 55 px on the right for the price axis and 20 px at the
            // bottom for date labels.
            jisuPlot.Layout.Fixed(new PixelPadding(0, axisRight, 20, 0));

            jisuPlot.FigureBackground.Color = ScottPlot.Color.FromColor(GlobalSetting.ColorChartFigureBg);
            jisuPlot.DataBackground.Color = ScottPlot.Color.FromColor(GlobalSetting.ColorChartDataBg);
            jisuPlot.Grid.MajorLineColor = ScottPlot.Color.FromColor(GlobalSetting.ColorChartGrid);
            var chartFrameColor = ScottPlot.Color.FromColor(GlobalSetting.ColorChartFrame);
            jisuPlot.Axes.Bottom.FrameLineStyle.Color = chartFrameColor;
            jisuPlot.Axes.Top.FrameLineStyle.Color = chartFrameColor;
            jisuPlot.Axes.Top.TickGenerator = new ScottPlot.TickGenerators.EmptyTickGenerator();
            jisuPlot.Axes.Left.FrameLineStyle.Color = chartFrameColor;
            jisuPlot.Axes.Right.FrameLineStyle.Color = chartFrameColor;
            jisuPlot.Axes.AntiAlias(false);
            jisuPlot.Axes.Hairline(true);

            // Y축 눈금
            var yTicks = new List<Tick>();
            // The step is rounded up to a 1, 2, 5 or 10 multiple of a power of ten. For example, a
            // range of 2328..2730 gives baseStep 80.4, magnitude 10 and multiplier 10, so the
            // ticks fall at 2400, 2500, 2600 and 2700.
            double yRange = graphMax - graphMin;
            double baseStep = yRange / 5.0;
            double yInterval;
            // A zero, NaN or infinite step falls back to the whole range, with a floor of 1.
            if (baseStep <= 0 || double.IsNaN(baseStep) || double.IsInfinity(baseStep)) 
                yInterval = Math.Max(yRange, 1);
            else
            {
                double magnitude = Math.Pow(10, Math.Floor(Math.Log10(baseStep)));
                double[] multipliers = { 1, 2, 5, 10 };
                double selectedMult = 1;
                foreach (var m in multipliers) { if (magnitude * m >= baseStep) { selectedMult = m; break; } }
                yInterval = magnitude * selectedMult;
            }
            if (yInterval <= 0) yInterval = 1;
            // The first tick is the first multiple of the interval at or above graphMin, so no
            // tick is placed below the visible range.
            double startTick = Math.Ceiling(graphMin / yInterval) * yInterval;
            for (double val = startTick; val <= graphMax; val += yInterval)
                yTicks.Add(new Tick(val, val.ToString("#,0.00")));

            int tickLimit = 8;
            // More than eight ticks are thinned to eight, picked evenly and always keeping the
            // first and last. For example, 12 ticks keep indexes 0, 1, 3, 4, 6, 7, 9 and 11.
            if (yTicks.Count > tickLimit)
            {
                var filteredTicks = new List<Tick>();
                for (int i = 0; i < tickLimit; i++)
                {
                    double ratio = (double)i / (tickLimit - 1);
                    int originalIndex = (int)(ratio * (yTicks.Count - 1));
                    filteredTicks.Add(yTicks[originalIndex]);
                }
                yTicks = filteredTicks;
            }
            jisuPlot.Axes.Right.TickGenerator = new NumericManual(yTicks.ToArray());
            jisuPlot.Axes.Right.Min = graphMin;
            jisuPlot.Axes.Right.Max = graphMax;
            jisuPlot.Axes.Right.IsVisible = true;
            jisuPlot.Axes.Right.FrameLineStyle.Width = 1;
            jisuPlot.Axes.Right.TickLabelStyle.FontSize = 11;
            jisuPlot.Axes.Right.TickLabelStyle.ForeColor = ScottPlot.Color.FromColor(GlobalSetting.ColorChartText);

            jisuPlot.Axes.Left.TickGenerator = new ScottPlot.TickGenerators.EmptyTickGenerator();
            jisuPlot.Axes.Left.FrameLineStyle.Width = 0;
            jisuPlot.Axes.Left.IsVisible = false;
            // Grid lines follow the right axis, because the left axis is hidden and has no ticks.
            jisuPlot.Grid.YAxis = jisuPlot.Axes.Right;

            // X축 눈금 (Manual, 모든 센터틱 고정)
            var xTicks = new List<Tick>();
            // In minute mode a tick is placed on the first bar of each new hour. For example, bars
            // starting at 09:00 get ticks at 09:00 and at the first 10:xx bar, labelled with that
            // bar's own time.
            if (_jisuMinuteMode)
            {
                int lastH = -1;
                for (int i = 0; i < ohlcCount; i++)
                {
                    int h = viewTimeTmp[i].Hour;
                    if (h != lastH) { lastH = h; xTicks.Add(new Tick(i, viewTimeTmp[i].ToString("HH:mm"))); }
                }
            }
            else
            {
                // In daily mode the first visible bar is never labelled. A later bar gets "yy.MM"
                // when the year changes, or just the month number when only the month changes.
                int lastYear = viewTimeTmp[0].Year, lastMonth = viewTimeTmp[0].Month;
                for (int i = 1; i < ohlcCount; i++)
                {
                    int curYear = viewTimeTmp[i].Year, curMonth = viewTimeTmp[i].Month;
                    // A bar in the same month as the bar before it only updates the trackers, so
                    // each month is labelled at most once.
                    if (viewTimeTmp[i - 1].Year == curYear && viewTimeTmp[i - 1].Month == curMonth) { lastYear = curYear; lastMonth = curMonth; continue; }
                    if (curYear != lastYear) { lastYear = curYear; lastMonth = curMonth; xTicks.Add(new Tick(i, viewTimeTmp[i].ToString("yy.MM"))); }
                    else if (curMonth != lastMonth) { lastMonth = curMonth; xTicks.Add(new Tick(i, viewTimeTmp[i].ToString("%M"))); }
                }
            }
            jisuPlot.Axes.Bottom.TickGenerator = new NumericManual(xTicks.ToArray());
            jisuPlot.Axes.Bottom.TickLabelStyle.IsVisible = showXLabels;
            jisuPlot.Axes.Bottom.TickLabelStyle.ForeColor = ScottPlot.Color.FromColor(GlobalSetting.ColorChartText);
            // Without date labels, the bottom padding is set again to 0, which replaces the 20 px
            // reserved above.
            if (!showXLabels)
            {
                jisuPlot.Layout.Fixed(new PixelPadding(0, axisRight, 0, 0));
            }

            var titleAnn = jisuPlot.Add.Annotation(title, ScottPlot.Alignment.UpperLeft);
            titleAnn.OffsetX = 5; titleAnn.OffsetY = 5;
            titleAnn.LabelFontName = "굴림"; titleAnn.LabelFontSize = 14; titleAnn.LabelBold = true;
            titleAnn.LabelFontColor = Colors.Black; titleAnn.LabelBackgroundColor = Colors.White; titleAnn.LabelBorderColor = Colors.Transparent;

            // 현재가 라인 & 정보 (전체차트는 우측 오버레이 대신 우측 Y축 라벨 + 호버 툴팁)
            double lastClose = ohlc[ohlcCount - 1].Close;
            var latestPriceHorizLine = jisuPlot.Add.HorizontalLine(lastClose);
            latestPriceHorizLine.LineWidth = 0; latestPriceHorizLine.LineColor = Colors.Transparent;
            latestPriceHorizLine.LabelOppositeAxis = true;
            latestPriceHorizLine.LabelBackgroundColor = ScottPlot.Color.FromHex("#339933");
            latestPriceHorizLine.LabelFontColor = Colors.White; latestPriceHorizLine.LabelBold = true; latestPriceHorizLine.LabelFontSize = 11;
            latestPriceHorizLine.LabelRotation = 0; latestPriceHorizLine.LabelOffsetX = 2; latestPriceHorizLine.LabelOffsetY = -7;
            latestPriceHorizLine.LabelPixelPadding = new PixelPadding(2, 2, 0, 2);
            latestPriceHorizLine.ManualLabelAlignment = ScottPlot.Alignment.MiddleLeft;
            latestPriceHorizLine.Text = lastClose.ToString("#,0.00");

            // The crosshair must stay the last crosshair added, because GetLastCrosshair picks the
            // final one in the plottable list. It starts hidden until the mouse moves over the
            // chart.
            var crosshair = jisuPlot.Add.Crosshair(0, 0);
            crosshair.IsVisible = false;
            crosshair.LineColor = Colors.Gray; crosshair.LineWidth = 1;
            crosshair.HorizontalLine.LinePattern = ScottPlot.LinePattern.Dotted;
            crosshair.VerticalLine.LinePattern = ScottPlot.LinePattern.Dotted;
            crosshair.HorizontalLine.LabelOppositeAxis = true; // Y축 라벨은 우측
            crosshair.HorizontalLine.LabelBackgroundColor = Colors.Black;
            crosshair.HorizontalLine.LabelFontColor = Colors.Yellow;
            crosshair.HorizontalLine.LabelBold = true;
            crosshair.HorizontalLine.LabelFontSize = 11;
            crosshair.HorizontalLine.LabelRotation = 0;
            crosshair.HorizontalLine.LabelOffsetX = 2;
            crosshair.HorizontalLine.LabelOffsetY = -7;
            crosshair.HorizontalLine.LabelPixelPadding = new PixelPadding(1, 1, 0, 1);
            crosshair.HorizontalLine.ManualLabelAlignment = ScottPlot.Alignment.MiddleLeft;

            return ohlc;
        }

        /// <summary>
        /// Moves both crosshairs to the mouse position on the upper chart. It shows the date and
        /// price on the upper pane and only a vertical line on the lower pane, then shows that
        /// day's report in daily mode.
        /// </summary>
        private void HandleJisuCrosshair(int mouseX, int mouseY)
        {
            var dates = _jisuMinuteMode ? _jminKospiDates : GlobalChart.KospiDates;
            var kosdaqDates = _jisuMinuteMode ? _jminKosdaqDates : GlobalChart.KosdaqDates;
            if (dates == null || kosdaqDates == null) return;
            int sliceStart = hScrollBar1.Value;
            int sliceDuration = hScrollBar1.LargeChange;
            // sliceEnd is exclusive here, unlike in DrawJisuFullChart, so sliceLen counts the
            // visible bars directly. For example, Value 380 with LargeChange 120 and 500 bars
            // gives sliceLen 120.
            int sliceEnd = sliceStart + sliceDuration;
            if (sliceEnd > dates.Length) sliceEnd = dates.Length;
            int sliceLen = sliceEnd - sliceStart;
            if (sliceLen <= 0) return;
            var coords = formsPlotPrice.Plot.GetCoordinates(new Pixel(mouseX, mouseY));
            // Rounding snaps the cursor to the nearest candle. The two empty slots on the right,
            // and anything left of bar 0, fall outside 0..sliceLen-1 and are ignored.
            int localIdx = (int)Math.Round(coords.X);
            if (localIdx < 0 || localIdx >= sliceLen) return;
            // actualIdx is an absolute KOSPI index, used only to read the date for the label and
            // the report lookup.
            int actualIdx = sliceStart + localIdx;

            String dateTime = _jisuMinuteMode ? dates[actualIdx].ToString("HH:mm") : dates[actualIdx].ToString("yy.MM.dd");

            // 지수는 우측 Y축 라벨(LabelOppositeAxis + LabelPixelPadding)
            double priceValue = coords.Y;
            var crosshairPrice = GetLastCrosshair(formsPlotPrice.Plot);
            if (crosshairPrice != null)
            {
                crosshairPrice.IsVisible = true;
                // The horizontal label is made visible explicitly, since the lower-pane branch
                // hides its own horizontal line and the label state is set per crosshair.
                crosshairPrice.HorizontalLine.IsVisible = true; // 상단에서 숨겨뒀던 라벨 복구
                crosshairPrice.Position = new Coordinates(coords.X, coords.Y);
                crosshairPrice.HorizontalLine.Text = priceValue.ToString("#,0.00");
                crosshairPrice.VerticalLine.IsVisible = true;
                crosshairPrice.VerticalLine.LabelOppositeAxis = false; // X축 라벨 하단
                crosshairPrice.VerticalLine.LabelBackgroundColor = ScottPlot.Color.FromHex("#339933");
                crosshairPrice.VerticalLine.LabelFontColor = Colors.White;
                crosshairPrice.VerticalLine.LabelBold = true;
                crosshairPrice.VerticalLine.LabelFontSize = 11;
                crosshairPrice.VerticalLine.LabelPixelPadding = new PixelPadding(2, 2, 0, 2);
                crosshairPrice.VerticalLine.LabelOffsetY = 6;
                crosshairPrice.VerticalLine.Text = dateTime;
                formsPlotPrice.Refresh();
            }
            
            // X축 눈금은 크로스헤어 숨길 때 다시 그리지 않으므로, 하단 차트(코스닥)에 수직선만 그릴 때도 설정해준다.
            var crosshairVol = GetLastCrosshair(formsPlotVolume.Plot);
            if (crosshairVol != null)
            {
                // The lower crosshair reuses the upper chart's X and takes its Y from the lower
                // plot's vertical midpoint, so only its vertical line shows.
                var midCoord = formsPlotVolume.Plot.GetCoordinates(new Pixel(mouseX, formsPlotVolume.Height / 2));
                crosshairVol.IsVisible = true;
                crosshairVol.Position = new Coordinates(coords.X, midCoord.Y);
                crosshairVol.HorizontalLine.IsVisible = false;
                crosshairVol.HorizontalLine.Text = "";
                crosshairVol.VerticalLine.IsVisible = true;
                crosshairVol.VerticalLine.Text = "";
                formsPlotVolume.Refresh();
            }

            // 일봉: 종목 구간차트와 동일하게 날짜 툴팁 표시(분봉 모드는 시간이 붙어 key 매칭 불가이니 스킵)
            if (!_jisuMinuteMode)
                ShowJisuReportOverlay(dates[actualIdx].Date, mouseX, mouseY, formsPlotPrice);
        }
        // ─── 지수 차트 진입/종료 ───

        // 코스피 구간(sliceStart..)과 같은 날짜 구간의 코스닥 시작/길이 (두 배열 길이가 다를 수 있음)
        private void GetKosdaqSlice(int sliceStart, int sliceLen, out int kqStart, out int kqLen)
        {
            var kpDates = _jisuMinuteMode ? _jminKospiDates : GlobalChart.KospiDates;
            var kqDates = _jisuMinuteMode ? _jminKosdaqDates : GlobalChart.KosdaqDates;
            kqStart = sliceStart; kqLen = sliceLen;
            if (kpDates == null || kqDates == null || kqDates.Length == 0 || sliceLen < 1) return;
            int last = kqDates.Length - 1;
            // The first and last visible KOSPI dates are looked up in the KOSDAQ dates, with each
            // KOSPI index clamped to its array so it cannot run past the end.
            int s = FindJisuDateIndex(kqDates, kpDates[Math.Min(sliceStart, kpDates.Length - 1)]);
            int e = FindJisuDateIndex(kqDates, kpDates[Math.Min(sliceStart + sliceLen - 1, kpDates.Length - 1)]);
            // If either date is not found, the KOSPI window is reused with clamping. For example,
            // sliceStart 380 and sliceLen 120 against 498 KOSDAQ bars give kqStart 380 and kqLen
            // 118.
            if (s == FIND_DATE_FAIL || e == FIND_DATE_FAIL) { kqStart = Math.Min(sliceStart, last); kqLen = Math.Min(sliceLen, kqDates.Length - kqStart); return; }
            kqStart = Math.Max(0, Math.Min(last, s));
            // kqLen is at least 1, so a reversed or collapsed match still draws one bar. For
            // example, s 378 and e 497 give kqStart 378 and kqLen 120.
            kqLen = Math.Max(1, Math.Min(last, e) - kqStart + 1);
        }

        // 지수 라벨 클릭: 종목차트 ↔ 코스피/코스닥 지수차트
        private void BtnJisuChart_Click(object sender, EventArgs e)
        {
            // Acts as a toggle. A second click leaves index mode and restores the saved stock
            // view.
            if (_jisuChartMode) { ExitJisuChartMode(true); return; }
            // Entry needs both daily index series to be loaded; otherwise the click does nothing.
            if (GlobalChart.KospiDates == null || GlobalChart.KospiDates.Length == 0
                || GlobalChart.KosdaqDates == null || GlobalChart.KosdaqDates.Length == 0) return;

            CancelDiagonalMode();
            _infoOverlay?.Hide();
            선택된사선 = null;
            panelControl3.Visible = false;
            // The current stock, focus, splitter position and fixed panel are saved here so that
            // ExitJisuChartMode can put them back.
            _savedJm = curJm;
            _savedJmCode = currentJmCode;
            _savedFocusControl = ActiveControl;
            _savedSplitterPos = splitChart.SplitterDistance;
            _savedFixedPanel = splitContainerControlLineSognal.FixedPanel;

            _jisuChartMode = true;
            _jisuMinuteMode = false;
            _bookmarkAnnotationItems.Clear();
            // Both index JM objects are created once and then reused on later entries.
            if (_jisuJmKospi == null) _jisuJmKospi = new JM(KOSPI_CODE, "KOSPI", "1", "", 0, 0, 0);
            if (_jisuJmKosdaq == null) _jisuJmKosdaq = new JM(KOSDAQ_CODE, "KOSDAQ", "2", "", 0, 0, 0);
            curJm = _jisuJmKospi;

            // 라인: 공유 테이블에 코스닥을 받아 복사해 두고, 코스피로 다시 채운다
            int gid = MySocket.GetUserGroupid();
            MySocket.GetLineGroupShcode(gid, KOSDAQ_CODE);
            _jisuLineTableKosdaq = lineTable.Copy();
            MySocket.GetLineGroupShcode(gid, KOSPI_CODE);
            _jisuLineTableKospi = lineTable;
            // A null result from the server becomes an empty list, so the Count checks in
            // DrawJisuFullChart are always valid.
            _jisuDiagKospi = MySocket.GetDiagonals(gid, KOSPI_CODE, "일") ?? new List<DiagonalItem>();
            _jisuDiagKosdaq = MySocket.GetDiagonals(gid, KOSDAQ_CODE, "일") ?? new List<DiagonalItem>();
            // diagonalList refers to the same list object as _jisuDiagKospi, so changes through
            // either name are seen by the other.
            diagonalList = _jisuDiagKospi;

            BuildKosdaqPanels();
            _lineGridKosdaq.DataSource = _jisuLineTableKosdaq;
            _pnlKosdaqLine.Height = splitContainerControlLineSognal.Panel1.Height / 2;
            _pnlKosdaqLine.Visible = true;
            _lblKospiHeader.Visible = true;
            splitChart.Panel2Collapsed = false;
            // The splitter is set to half the height, but never less than 60 px.
            splitChart.SplitterDistance = Math.Max(60, splitChart.Height / 2);

            // A zero count forces DrawJisuFullChart to set up the scrollbar again and pin it to
            // the newest bars.
            _jisuTotalCnt = 0;
            // The visible bar count is capped at the number of KOSPI bars.
            hScrollBar1.LargeChange = Math.Min(표시개수측정(), GlobalChart.KospiDates.Length);
            hScrollBar1.Enabled = true;
            lblJmName.Text = "지수 (코스피 / 코스닥)";
            DrawJisuFullChart();
        }

        // 지수 모드 종료 → 보존한 종목으로 복원 (restore=false 면 다른 종목으로 바뀌는 중)
        private void ExitJisuChartMode(bool restore)
        {
            CancelDiagonalMode();
            선택된사선 = null;
            panelControl3.Visible = false;
            MoveDiagAdjustPanel(false);
            _jisuChartMode = false;
            _jisuMinuteMode = false;
            _jminKospiReady = _jminKosdaqReady = false;
            _jminKospiDates = _jminKosdaqDates = null;
            _jisuDiagOnKosdaq = false;
            _infoOverlay?.Hide();
            if (_pnlKosdaqLine != null) _pnlKosdaqLine.Visible = false;
            if (_lblKospiHeader != null) _lblKospiHeader.Visible = false;
            // The saved splitter position is applied only if one was stored, then set to -1 so a
            // later exit does not reuse it.
            if (_savedSplitterPos > 0) splitChart.SplitterDistance = _savedSplitterPos;
            splitContainerControlLineSognal.FixedPanel = _savedFixedPanel;
            _savedSplitterPos = -1;
            _jisuTotalCnt = 0;
            diagonalList = new List<DiagonalItem>();
            JM jm = _savedJm;
            curJm = jm;
            // A missing saved code falls back to the literal shown.
            currentJmCode = _savedJmCode ?? "000000";
            _savedJm = null;
            if (!restore) return;
            // A saved stock is reloaded through the normal stock-change handler; with none saved,
            // both plots are cleared and repainted.
            if (jm != null) ClassCurrent_CurrentJmcodeChanged(jm);
            else { formsPlotPrice.Plot.Clear(); formsPlotVolume.Plot.Clear(); formsPlotPrice.Refresh(); formsPlotVolume.Refresh(); }
            _savedFocusControl?.Focus();
        }

        // 코스닥 쪽 라인/사선 패널 (지수 모드 첫 진입 때 한 번 만든다)
        private void BuildKosdaqPanels()
        {
            if (_pnlKosdaqLine != null) return;
            var panel1 = splitContainerControlLineSognal.Panel1;

            _lblKospiHeader = new LabelControl { Text = "코스피", Dock = DockStyle.Top, AutoSizeMode = LabelAutoSizeMode.None, Height = 18 };
            panel1.Controls.Add(_lblKospiHeader);
            // WinForms docks controls from the highest index down, so moving the header to the
            // last index docks it first, at the very top of Panel1.
            panel1.Controls.SetChildIndex(_lblKospiHeader, panel1.Controls.Count - 1);

            _pnlKosdaqLine = new Panel { Dock = DockStyle.Bottom, Visible = false };
            _lineGridViewKosdaq = new GridView();
            _lineGridKosdaq = new GridControl { Dock = DockStyle.Fill };
            _lineGridKosdaq.MainView = _lineGridViewKosdaq;
            _lineGridKosdaq.ViewCollection.Add(_lineGridViewKosdaq);
            _lineGridViewKosdaq.GridControl = _lineGridKosdaq;
            _lineGridViewKosdaq.OptionsView.ShowGroupPanel = false;
            _lineGridViewKosdaq.OptionsBehavior.Editable = false;

            _pnlKosdaqDiag = new Panel { Dock = DockStyle.Top, Height = 26 };
            _btnDiagonalKosdaq = new CheckButton { Text = "사선", Location = new Point(2, 2), Size = new Size(60, 22) };
            _btnRemoveDiagonalKosdaq = new SimpleButton { Text = "사선삭제", Location = new Point(66, 2), Size = new Size(70, 22) };
            // Checking the KOSDAQ diagonal button unchecks the main one. Unchecking it does not
            // touch btnDiagonal.
            _btnDiagonalKosdaq.CheckedChanged += (s, e) => { if (_btnDiagonalKosdaq.Checked && btnDiagonal.Checked) btnDiagonal.Checked = false; };
            _btnRemoveDiagonalKosdaq.Click += (s, e) =>
            {
                // With no KOSDAQ diagonals there is nothing to delete, so no confirmation is
                // shown.
                if (_jisuDiagKosdaq.Count == 0) return;
                if (XtraMessageBox.Show("코스닥 사선을 전체 삭제하시겠습니까?", "사선 전체 지우기", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // The server copy is deleted first, then the local list is cleared and the chart
                // redrawn without them.
                MySocket.DeleteAllDiagonals(MySocket.GetUserGroupid(), KOSDAQ_CODE);
                _jisuDiagKosdaq.Clear();
                DrawJisuFullChart();
            };
            _pnlKosdaqDiag.Controls.Add(_btnDiagonalKosdaq);
            _pnlKosdaqDiag.Controls.Add(_btnRemoveDiagonalKosdaq);

            var pnlAdd = new Panel { Dock = DockStyle.Top, Height = 26 };
            var lblKosdaq = new LabelControl { Text = "코스닥", Location = new Point(2, 5) };
            _txtAddLineKosdaq = new TextEdit { Location = new Point(44, 2), Size = new Size(60, 22) };
            _btnRemoveLineKosdaq = new SimpleButton { Text = "라인삭제", Location = new Point(106, 2), Size = new Size(60, 22) };
            _txtAddLineKosdaq.KeyDown += (s, e) =>
            {
                // Only Enter acts. SuppressKeyPress keeps the key from reaching the editor.
                if (e.KeyCode != Keys.Return) return;
                e.SuppressKeyPress = true;
                // Only a positive whole number adds a line, and the box is emptied whether or not
                // the input parsed.
                if (int.TryParse(_txtAddLineKosdaq.Text.Trim(), out int price) && price > 0) { AddKosdaqLine(price); DrawJisuFullChart(); }
                _txtAddLineKosdaq.Text = "";
            };
            _btnRemoveLineKosdaq.Click += (s, e) =>
            {
                if (_jisuLineTableKosdaq == null || _jisuLineTableKosdaq.Rows.Count == 0) return;
                if (XtraMessageBox.Show("코스닥 라인을 전체 삭제하시겠습니까?", "라인 전체 지우기", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                MySocket.DeleteAllLines(MySocket.GetUserGroupid(), KOSDAQ_CODE);
                // Clear followed by AcceptChanges leaves the table empty with no pending row
                // changes.
                _jisuLineTableKosdaq.Clear();
                _jisuLineTableKosdaq.AcceptChanges();
                DrawJisuFullChart();
            };
            pnlAdd.Controls.AddRange(new Control[] { lblKosdaq, _txtAddLineKosdaq, _btnRemoveLineKosdaq });

            // Controls are added in order: grid (Fill) first, diagonal bar second, add box last.
            // Docking from the last index means the add box sits at the top, the diagonal bar
            // below it, and the grid fills the rest.
            _pnlKosdaqLine.Controls.Add(_lineGridKosdaq);
            _pnlKosdaqLine.Controls.Add(_pnlKosdaqDiag);
            _pnlKosdaqLine.Controls.Add(pnlAdd);
            panel1.Controls.Add(_pnlKosdaqLine);
        }

        /// <summary>
        /// Appends one daily KOSDAQ line row for the user's group and saves it at once. The caller
        /// redraws afterwards.
        /// </summary>
        private void AddKosdaqLine(int price)
        {
            DataRow row = _jisuLineTableKosdaq.NewRow();
            row["groupid"] = MySocket.GetUserGroupid();
            row["shcode"] = KOSDAQ_CODE;
            row["value"] = price;
            row["joogi"] = "일";
            _jisuLineTableKosdaq.Rows.Add(row);
            SaveKosdaqLines();
        }

        private void SaveKosdaqLines()
        {
            // The whole table is sent to SaveLines, and AcceptChanges then marks every row
            // Unchanged.
            MySocket.SaveLines(_jisuLineTableKosdaq);
            _jisuLineTableKosdaq.AcceptChanges();
        }

        // 지수 일봉에서 더블클릭한 날(없으면 dateEdit1 날짜)의 분봉으로
        private void TryEnterJisuMinute(FormsPlot fp, MouseEventArgs me)
        {
            DateTime day = dateEdit1.DateTime.Date;
            if (me != null && viewTime != null)
            {
                int idx = (int)Math.Round(fp.Plot.GetCoordinates(new Pixel(me.X, me.Y)).X);
                // Clicks in the empty right slots or left of bar 0 keep the dateEdit1 default.
                if (idx >= 0 && idx < viewTime.Length) day = viewTime[idx].Date;
            }
            RequestJisuMinute(day);
        }

        /// <summary>
        /// Switches to minute mode and asks for that day's bars for both indexes. Drawing happens
        /// later, when OnJisuMinuteReceived has both halves.
        /// </summary>
        private void RequestJisuMinute(DateTime date)
        {
            CancelDiagonalMode();
            선택된사선 = null;
            panelControl3.Visible = false;
            _infoOverlay?.Hide();
            // The mode and flags are set before the request is sent, so replies that arrive are
            // accepted and must wait for both indexes.
            _jisuMinuteMode = true;
            _jisuMinuteDate = date.Date;
            _jminKospiReady = _jminKosdaqReady = false;
            ClassEbest.GetJisuMinute(joogiMin, date.Date);
        }

        /// <summary>
        /// Drops all minute data and redraws the daily chart. The count reset makes the scrollbar
        /// adopt the daily bar count and jump to the end.
        /// </summary>
        private void ExitJisuMinuteMode()
        {
            _jisuMinuteMode = false;
            _jminKospiReady = _jminKosdaqReady = false;
            _jminKospiDates = _jminKosdaqDates = null;
            _jminKospiOpen = _jminKospiHigh = _jminKospiLow = _jminKospiClose = null;
            _jminKosdaqOpen = _jminKosdaqHigh = _jminKosdaqLow = _jminKosdaqClose = null;
            _jisuTotalCnt = 0;
            DrawJisuFullChart();
        }

        /// <summary>
        /// Stores one index's minute bars and redraws only once both KOSPI and KOSDAQ have arrived.
        /// </summary>
        private void OnJisuMinuteReceived(bool isKospi, DateTime[] times, double[] o, double[] h, double[] l, double[] c)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                // Calls from other threads are re-posted to the UI thread. An exception from
                // BeginInvoke, for example when the handle is gone, is swallowed.
                try { BeginInvoke(new Action(() => OnJisuMinuteReceived(isKospi, times, o, h, l, c))); }
                catch { }
                return;
            }
            // Data that arrives after leaving index or minute mode is discarded.
            if (!_jisuChartMode || !_jisuMinuteMode) return;
            if (isKospi) { _jminKospiDates = times; _jminKospiOpen = o; _jminKospiHigh = h; _jminKospiLow = l; _jminKospiClose = c; _jminKospiReady = true; }
            else { _jminKosdaqDates = times; _jminKosdaqOpen = o; _jminKosdaqHigh = h; _jminKosdaqLow = l; _jminKosdaqClose = c; _jminKosdaqReady = true; }
            // The first half to arrive only sets its ready flag; the redraw waits for the second.
            if (!_jminKospiReady || !_jminKosdaqReady) return;
            _jisuTotalCnt = 0;   // 봉 수가 바뀌었으니 스크롤바를 다시 잡고 끝에 붙인다
            DrawJisuFullChart();
        }

        // 마지막에 추가된 크로스헤어 (DrawJisuCandle 이 매번 마지막에 넣는다)
        private Crosshair GetLastCrosshair(Plot plot)
        {
            // Scans every plottable and keeps the last Crosshair, returning null when the plot has
            // none.
            Crosshair last = null;
            foreach (var p in plot.GetPlottables())
                if (p is Crosshair ch) last = ch;
            return last;
        }

        private int FindJisuDateIndex(DateTime[] dates, DateTime d)
        {
            // Null or empty dates return FIND_DATE_FAIL before FindDateIndex is called.
            if (dates == null || dates.Length == 0) return FIND_DATE_FAIL;
            return FindDateIndex(dates, dates.Length, d);
        }

        // DrawDiagonals 의 지수판 (선형 축, 오른쪽 여백 2봉까지 연장)
        private void DrawJisuDiagonals(Plot plot, DateTime[] dates, int sliceStart, int sliceLen, List<DiagonalItem> list)
        {
            // endIdx is absolute and reaches two slots past the last visible bar, matching the
            // empty right margin.
            int endIdx = sliceStart + sliceLen - 1 + 2;
            var buckets = new Dictionary<(int argb, int thick), (List<double> xs, List<double> ys)>();
            foreach (DiagonalItem d in list)
            {
                int a = FindJisuDateIndex(dates, d.Date1);
                int b = FindJisuDateIndex(dates, d.Date2);
                // Diagonals with an anchor date outside the series, or with both anchors on one
                // bar, are skipped.
                if (a == FIND_DATE_FAIL || b == FIND_DATE_FAIL || a == b) continue;
                // Both endpoints are clamped into the window. When both land on the same edge, the
                // line spans the full window instead, extended along the same slope.
                int i1 = Math.Max(sliceStart, Math.Min(endIdx, a));
                int i2 = Math.Max(sliceStart, Math.Min(endIdx, b));
                if (i1 == i2) { i1 = sliceStart; i2 = endIdx; }
                // The slope is per bar index, not per date. For example, anchors at bars 100 and
                // 110 priced 2500 and 2600 give 10 per bar, and with a window of 380..501 both
                // clamp to 380, so the line runs from 380 (price 5300) to 501.
                double slope = (d.Price2 - d.Price1) / (b - a);
                var key = (DiagRenderArgb(d), d.Thickness);
                if (!buckets.ContainsKey(key)) buckets[key] = (new List<double>(), new List<double>());
                var bk = buckets[key];
                bk.xs.Add(i1 - sliceStart); bk.ys.Add(d.Price1 + slope * (i1 - a));
                bk.xs.Add(i2 - sliceStart); bk.ys.Add(d.Price1 + slope * (i2 - a));
                // A NaN pair after each segment breaks the line, so many diagonals in one bucket
                // draw as separate segments.
                bk.xs.Add(double.NaN); bk.ys.Add(double.NaN);
            }
            foreach (var kv in buckets)
            {
                var line = plot.Add.ScatterLine(kv.Value.xs.ToArray(), kv.Value.ys.ToArray());
                line.Color = ScottPlot.Color.FromARGB(kv.Key.argb);
                // A stored thickness below 1 is drawn as 1 px.
                line.LineWidth = Math.Max(1, kv.Key.thick);
                line.LineStyle.AntiAlias = false;
            }
        }

        // FindNearestDiagonal 의 지수판: scroll = 그 차트의 구간 시작 인덱스
        private DiagonalItem FindNearestJisuDiagonal(FormsPlot fp, List<DiagonalItem> list, DateTime[] dates, int scroll, int x, int y, int thresholdPx)
        {
            if (list == null || dates == null) return null;
            foreach (DiagonalItem d in list)
            {
                int a = FindJisuDateIndex(dates, d.Date1);
                int b = FindJisuDateIndex(dates, d.Date2);
                if (a == FIND_DATE_FAIL || b == FIND_DATE_FAIL) continue;
                // Anchors are converted to pixels using X relative to the given scroll start, so
                // the same list works for either pane with its own start index.
                Pixel p1 = fp.Plot.GetPixel(new Coordinates(a - scroll, d.Price1));
                Pixel p2 = fp.Plot.GetPixel(new Coordinates(b - scroll, d.Price2));
                double dx = p2.X - p1.X, dy = p2.Y - p1.Y, len2 = dx * dx + dy * dy;
                // Segments shorter than one pixel are skipped, which also avoids dividing by a
                // near-zero length below.
                if (len2 < 1.0) continue;
                // t is the cursor's projection onto the segment, clamped to 0..1, so the distance
                // is measured to the segment between the anchors rather than to the infinite line.
                double t = Math.Max(0, Math.Min(1, ((x - p1.X) * dx + (y - p1.Y) * dy) / len2));   // 그려진 구간 위에서만
                double cx = p1.X + t * dx, cy = p1.Y + t * dy;
                if (Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) <= thresholdPx) return d;
            }
            return null;
        }

        // 그날의 시황 리포트(서버 ServerReasonReport)를 커서 옆 오버레이로
        private void ShowJisuReportOverlay(DateTime date, int x, int y, FormsPlot fp)
        {
            string report = null;
            var reports = MySocket.ServerReasonReport;
            if (reports != null)
                foreach (var r in reports)
                    if (r != null && r.myDate.Date == date.Date) { report = r.report; break; }
            if (string.IsNullOrEmpty(report) || 사선그리는중 || !IsMouseOverAnyChart()) { _infoOverlay?.Hide(); return; }
            var overlay = GetOverlay();
            overlay.UpdateJisuReport(date.ToString("yyyy.MM.dd"), report);
            // The overlay sits 16 px right of the cursor and 40 px above it, with the Y offset
            // clamped at 0 in the chart's coordinates before conversion to screen coordinates.
            overlay.Location = fp.PointToScreen(new Point(x + 16, Math.Max(0, y - 40)));
            if (!overlay.Visible) overlay.Show();
        }
    }
}
