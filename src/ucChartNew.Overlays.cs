/*
 * Draws chart overlays onto a ScottPlot plot: moving averages and Bollinger bands computed over
 * the full close series and then cut to the visible window, a market index drawn as a line or as
 * OHLC bars rescaled into the stock's current y range, a labelled horizontal price line, and
 * saved, extracted and in-progress diagonal lines. X values are positions inside the visible
 * window, and in log mode every y is log10 of the price so overlays sit on the same axis as the
 * candles. The index and diagonal methods read shared control state (viewTime, FullTime, totalCnt,
 * _currentYMin/_currentYMax, logScaleCheck, allScaleCheck), so that state must already describe
 * the current view when they run. Overlays made of many short pieces are merged into one
 * ScatterLine per colour group, with NaN points splitting the pieces, which keeps the number of
 * plottables small. OnChoochoolChartLineChanged re-measures how many candles fit and then redraws
 * through DrawChart.
 */
using DevExpress.XtraEditors;
using ScottPlot;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Color = System.Drawing.Color;

namespace HEALER
{
    public partial class ucChartNew : XtraUserControl
    {
        #region MA / 볼린저
        /// <summary>
        /// Simple moving average of `period` bars over fullClose[0..fullCount), kept as a running
        /// sum over the whole series so that the first visible bars still average over full
        /// history. Only bars in [viewStartFull, viewStartFull + viewCount) are plotted, at x = i -
        /// viewStartFull.
        /// </summary>
        private void DrawMA(ScottPlot.Plot plot, double[] fullClose, int fullCount, int viewStartFull, int viewCount, int period, System.Drawing.Color color, bool useLog = false)
        {
            // With fewer bars than the period, no average exists, so nothing is drawn.
            if (fullClose == null || fullCount < period) return;

            // Entries before index period-1 stay 0 and are never plotted, because the draw loop
            // starts at period-1.
            double[] ma = new double[fullCount];
            double sum = 0;
            for (int i = 0; i < fullCount; i++)
            {
                sum += fullClose[i];
                // Dropping the bar that leaves the window keeps sum over exactly `period` values;
                // e.g. period 3 with closes 10,20,30,40: at i=2 sum 60 gives 20, at i=3 sum
                // 60+40-10=90 gives 30.
                if (i >= period) sum -= fullClose[i - period];
                if (i >= period - 1) ma[i] = sum / period;
            }

            // Clamping keeps a view that runs past the data from indexing beyond fullCount.
            int end = viewStartFull + viewCount;
            if (end > fullCount) end = fullCount;

            var xs = new List<double>();
            var ys = new List<double>();
            // Starting at period-1 skips the warm-up zeros; e.g. viewStartFull 0 and period 20 put
            // the first point at x = 19.
            for (int i = Math.Max(viewStartFull, period - 1); i < end; i++)
            {
                double v = ma[i];
                // A non-positive average is left unconverted in log mode.
                if (useLog && v > 0) v = Math.Log10(v);
                xs.Add(i - viewStartFull);
                ys.Add(v);
            }
            // A single visible point is not drawn; at least two are needed.
            if (xs.Count > 1)
            {
                var sig = plot.Add.SignalXY(xs.ToArray(), ys.ToArray());
                sig.Color = ScottPlot.Color.FromColor(color);
                sig.LineWidth = 1;
                sig.LineStyle.AntiAlias = false;
            }
        }

        /// <summary>
        /// Middle band is the SMA; upper and lower are the middle ± stdDevMult times the population
        /// standard deviation (divided by period, not period-1). E.g. period 3 over closes
        /// 10,20,30: avg 20, squared deviations 100+0+100 = 200, std = √(200/3) ≈ 8.16, so with
        /// mult 2 the bands are ≈ 36.33 and 3.67.
        /// </summary>
        private void DrawBollinger(ScottPlot.Plot plot, double[] fullClose, int fullCount, int viewStartFull, int viewCount, int period, double stdDevMult, System.Drawing.Color borderColor, System.Drawing.Color fillColor, bool useLog = false)
        {
            if (fullClose == null || fullCount < period) return;

            double[] ma = new double[fullCount];
            double[] std = new double[fullCount];

            double sum = 0;
            for (int i = 0; i < fullCount; i++)
            {
                sum += fullClose[i];
                if (i >= period) sum -= fullClose[i - period];

                if (i >= period - 1)
                {
                    double avg = sum / period;
                    ma[i] = avg;

                    // Variance is recomputed from the window on every bar, so the cost grows with
                    // fullCount × period.
                    double sqSum = 0;
                    for (int j = i - period + 1; j <= i; j++)
                    {
                        double diff = fullClose[j] - avg;
                        sqSum += diff * diff;
                    }
                    std[i] = Math.Sqrt(sqSum / period);
                }
            }

            int end = viewStartFull + viewCount;
            if (end > fullCount) end = fullCount;

            var xs = new List<double>();
            var upper = new List<double>();
            var lower = new List<double>();
            var middle = new List<double>();
            // Uses the same start and end rules as DrawMA, so the middle band lines up with a
            // moving average of the same period.
            for (int i = Math.Max(viewStartFull, period - 1); i < end; i++)
            {
                double xVal = i - viewStartFull;
                double ucVal = ma[i] + (stdDevMult * std[i]);
                double lcVal = ma[i] - (stdDevMult * std[i]);
                double mVal = ma[i];

                // Only the middle value decides whether the three bands are converted, so all
                // three always use the same scale.
                if (useLog && mVal > 0)
                {
                    mVal = Math.Log10(mVal);
                    ucVal = Math.Log10(ucVal);
                    lcVal = Math.Log10(lcVal);
                }

                xs.Add(xVal);
                middle.Add(mVal);
                upper.Add(ucVal);
                lower.Add(lcVal);
            }

            // The fill is added before the three lines, so the lines are drawn over it.
            if (xs.Count > 1)
            {
                var xArr = xs.ToArray();
                // 채움은 FillY로, 경계선은 SignalXY로 각각 따로 그림
                var fill = plot.Add.FillY(xArr, upper.ToArray(), lower.ToArray());
                // Alpha 80 out of 255 keeps the band translucent over the candles.
                fill.FillColor = ScottPlot.Color.FromColor(fillColor).WithAlpha(80);
                fill.LineWidth = 0;

                var sigU = plot.Add.SignalXY(xArr, upper.ToArray());
                sigU.Color = ScottPlot.Color.FromColor(borderColor);
                sigU.LineWidth = 1;
                sigU.LineStyle.AntiAlias = false;

                var sigL = plot.Add.SignalXY(xArr, lower.ToArray());
                sigL.Color = ScottPlot.Color.FromColor(borderColor);
                sigL.LineWidth = 1;
                sigL.LineStyle.AntiAlias = false;

                var sigM = plot.Add.SignalXY(xArr, middle.ToArray());
                sigM.Color = ScottPlot.Color.FromColor(borderColor);
                sigM.LineWidth = 1;
                // The middle line shares borderColor with the bands and is set apart from them
                // only by its dashed pattern.
                sigM.LinePattern = LinePattern.Dashed;
                sigM.LineStyle.AntiAlias = false;
            }
        }

        #endregion

        #region DrawJisu
        /// <summary>
        /// Matches each visible bar to the index bar with the same calendar date, then maps the
        /// index's min..max linearly onto the stock's y range. The overlay therefore shows the
        /// index's shape, not its level.
        /// </summary>
        private void DrawJisuLine(ScottPlot.Plot plot)
        {
            // 업종 지수 라인 — 종목 y범위에 정규화해서 겹쳐 그림
            bool isKospi = (curJm.시장구분 == "1");
            // When 시장구분 is "1" the Kospi arrays are used; otherwise the Kosdaq arrays are used.
            DateTime[] jisuDates = isKospi ? GlobalChart.KospiDates : GlobalChart.KosdaqDates;
            double[] jisuClose = isKospi ? GlobalChart.KospiClose : GlobalChart.KosdaqClose;
            if (jisuDates == null || jisuClose == null || jisuDates.Length == 0) return;

            var xs = new List<double>();
            var ys = new List<double>();
            // j only moves forward across viewTime, so matching is a single pass; it stops at the
            // last index entry, and visible dates past that entry fail the equality test and are
            // skipped.
            int j = 0;
            for (int i = 0; i < viewTime.Length; i++)
            {
                DateTime vDate = viewTime[i].Date;
                while (j < jisuDates.Length - 1 && jisuDates[j].Date < vDate) j++;
                // Visible dates with no index bar, or with a non-positive close, leave a gap; x is
                // the bar's position i in viewTime.
                if (jisuDates[j].Date == vDate && jisuClose[j] > 0)
                {
                    xs.Add(i);
                    ys.Add(jisuClose[j]);
                }
            }

            if (xs.Count > 1)
            {
                // 1:1 스케일이면 업종 배열 전체 기준, 아니면 표시구간 기준
                double minJ, maxJ;
                if (allScaleCheck)
                {
                    // Sentinels start inverted, so if every close is non-positive they stay
                    // inverted and the min >= max test below returns.
                    minJ = double.MaxValue; maxJ = double.MinValue;
                    for (int k = 0; k < jisuClose.Length; k++)
                    {
                        if (jisuClose[k] <= 0) continue;
                        if (jisuClose[k] > maxJ) maxJ = jisuClose[k];
                        if (jisuClose[k] < minJ) minJ = jisuClose[k];
                    }
                }
                else
                {
                    minJ = ys.Min(); maxJ = ys.Max();
                }
                // A flat index range would make logJisuRange zero and the division below would be
                // undefined.
                if (minJ >= maxJ) return;

                // 종목 y범위(_currentYMin~_currentYMax, 로그 모드면 로그값)
                double logPriceYMin = (logScaleCheck && _currentYMin > 0) ? Math.Log10(_currentYMin) : _currentYMin;
                double logPriceYMax = (logScaleCheck && _currentYMax > 0) ? Math.Log10(_currentYMax) : _currentYMax;
                double priceRange = logPriceYMax - logPriceYMin;

                // 업종 범위 (로그 모드면 로그화)
                double logJisuMin, logJisuMax;
                // Checking minJ alone is enough, because maxJ is at least minJ.
                if (logScaleCheck && minJ > 0)
                {
                    logJisuMin = Math.Log10(minJ);
                    logJisuMax = Math.Log10(maxJ);
                }
                else
                {
                    logJisuMin = minJ;
                    logJisuMax = maxJ;
                }
                double logJisuRange = logJisuMax - logJisuMin;

                // Example in linear mode: stock y range 1000..2000 and index range 2500..2600, so
                // an index value of 2550 maps to 1000 + 50/100 × 1000 = 1500.
                double[] jisuYNorm = new double[ys.Count];
                for (int k = 0; k < ys.Count; k++)
                {
                    double jisuValue = ys[k];
                    // 로그 변환 (로그 모드면)
                    double logJisuValue = (logScaleCheck && jisuValue > 0) ? Math.Log10(jisuValue) : jisuValue;
                    // 종목 y범위로 정규화
                    jisuYNorm[k] = logPriceYMin + (logJisuValue - logJisuMin) / logJisuRange * priceRange;
                }

                var sig = plot.Add.SignalXY(xs.ToArray(), jisuYNorm);
                Color cl = GlobalSetting.ColorJisu;
                // Only the RGB of ColorJisu is kept; alpha is forced to 100.
                sig.Color = ScottPlot.Color.FromColor(Color.FromArgb(100, cl.R, cl.G, cl.B));
                sig.LineWidth = 1;
                sig.LineStyle.AntiAlias = false;
            }
        }

        /// <summary>
        /// Draws the index as OHLC bars: a vertical low-to-high stroke, an open tick to the left
        /// and a close tick to the right, each scaled into the stock's y range. Rising and falling
        /// bars each go into one ScatterLine.
        /// </summary>
        private void DrawJisuBar(ScottPlot.Plot plot)
        {
            // 업종 지수를 종목 캔들과 같은 형태의 바로 그림
            bool isKospi = (curJm.시장구분 == "1");
            DateTime[] jDates = isKospi ? GlobalChart.KospiDates : GlobalChart.KosdaqDates;
            double[] jOpen = isKospi ? GlobalChart.KospiOpen : GlobalChart.KosdaqOpen;
            double[] jHigh = isKospi ? GlobalChart.KospiHigh : GlobalChart.KosdaqHigh;
            double[] jLow = isKospi ? GlobalChart.KospiLow : GlobalChart.KosdaqLow;
            double[] jClose = isKospi ? GlobalChart.KospiClose : GlobalChart.KosdaqClose;
            // All five arrays are read with the same jIndex, so they are treated as parallel to
            // jDates.
            if (jDates == null || jOpen == null || jHigh == null || jLow == null || jClose == null || jDates.Length == 0) return;

            // 수집(날짜는 오름차순이라 선형으로 맞출 수 있음 — DrawJisuLine과 동일 패턴)
            var rx = new List<int>();
            var ropen = new List<double>();
            var rhigh = new List<double>();
            var rlow = new List<double>();
            var rclose = new List<double>();
            int jIndex = 0;
            for (int i = 0; i < viewTime.Length; i++)
            {
                DateTime vDate = viewTime[i].Date;
                while (jIndex < jDates.Length - 1 && jDates[jIndex].Date < vDate) jIndex++;
                // The filter is on the high, so a bar is kept when its high is positive even if
                // its other fields are not.
                if (jDates[jIndex].Date == vDate && jHigh[jIndex] > 0)
                {
                    rx.Add(i);
                    ropen.Add(jOpen[jIndex]);
                    rhigh.Add(jHigh[jIndex]);
                    rlow.Add(jLow[jIndex]);
                    rclose.Add(jClose[jIndex]);
                }
            }
            // Unlike the line overlay, a single matched bar is enough to draw.
            if (rx.Count < 1) return;

            // 1:1 스케일: 업종 배열 전체 기준, 아니면 표시구간의 고저 기준
            double minJ = double.MaxValue, maxJ = double.MinValue;
            if (allScaleCheck)
            {
                // In full-scale mode, the max comes from positive highs and the min from positive
                // lows over the whole index array.
                for (int k = 0; k < jHigh.Length; k++)
                {
                    if (jHigh[k] <= 0) continue;
                    if (jHigh[k] > maxJ) maxJ = jHigh[k];
                    if (jLow[k] > 0 && jLow[k] < minJ) minJ = jLow[k];
                }
            }
            else
            {
                for (int k = 0; k < rclose.Count; k++)
                {
                    if (rhigh[k] > maxJ) maxJ = rhigh[k];
                    if (rlow[k] > 0 && rlow[k] < minJ) minJ = rlow[k];
                }
            }
            // When no positive low is found, minJ stays at MaxValue and drawing stops here.
            if (minJ >= maxJ) return;

            // 5% 여유폭
            double pad = (maxJ - minJ) * 0.05;
            minJ -= pad;
            maxJ += pad;

            // 종목 y범위(_currentYMin/_currentYMax)에 정규화 후 로그 변환
            double logPriceYMin = (logScaleCheck && _currentYMin > 0) ? Math.Log10(_currentYMin) : _currentYMin;
            double logPriceYMax = (logScaleCheck && _currentYMax > 0) ? Math.Log10(_currentYMax) : _currentYMax;
            double priceRange = logPriceYMax - logPriceYMin;

            double logJisuMin, logJisuMax;
            if (logScaleCheck && minJ > 0)
            {
                logJisuMin = Math.Log10(minJ);
                logJisuMax = Math.Log10(maxJ);
            }
            else
            {
                logJisuMin = minJ;
                logJisuMax = maxJ;
            }
            double logJisuRange = logJisuMax - logJisuMin;

            // Captures the ranges computed above; it uses the same mapping as the line overlay,
            // but the range now includes padding.
            double Norm(double jisuValue)  // 업종 가격 → y범위(+로그 모드면 log10 변환) 정규화
            {
                double logJisuValue = (logScaleCheck && jisuValue > 0) ? Math.Log10(jisuValue) : jisuValue;
                return logPriceYMin + (logJisuValue - logJisuMin) / logJisuRange * priceRange;
            }

            // 반투명 빨강/파랑
            ScottPlot.Color upCol = ScottPlot.Color.FromColor(Color.FromArgb(100, 221, 51, 51));
            ScottPlot.Color downCol = ScottPlot.Color.FromColor(Color.FromArgb(100, 51, 51, 221));

            // 상승/하락 바를 각각 한 ScatterLine으로 모아 그림(조각은 NaN으로 분리)
            var risingX = new List<double>(); var risingY = new List<double>();
            var fallingX = new List<double>(); var fallingY = new List<double>();
            for (int i = 0; i < rx.Count; i++)
            {
                double x = rx[i];
                double oY = Norm(ropen[i]);
                double hY = Norm(rhigh[i]);
                double lY = Norm(rlow[i]);
                double cY = Norm(rclose[i]);
                // Equal open and close counts as rising.
                bool up = rclose[i] >= ropen[i];  // 동가 = 상승
                var barXs = up ? risingX : fallingX;
                var barYs = up ? risingY : fallingY;

                // 저가 → 고가
                barXs.Add(x); barYs.Add(lY);
                barXs.Add(x); barYs.Add(hY);
                // NaN breaks the line, so the next segment does not join this one; each bar adds 9
                // points.
                barXs.Add(double.NaN); barYs.Add(double.NaN);

                // (x-0.5, 시가) → (x, 시가) → NaN → (x, 종가) → (x+0.5, 종가) → NaN
                barXs.Add(x - 0.5); barYs.Add(oY);
                barXs.Add(x); barYs.Add(oY);
                barXs.Add(double.NaN); barYs.Add(double.NaN);
                barXs.Add(x); barYs.Add(cY);
                barXs.Add(x + 0.5); barYs.Add(cY);
                barXs.Add(double.NaN); barYs.Add(double.NaN);
            }

            // Each colour gets a ScatterLine only when at least one bar of that direction exists.
            if (risingX.Count > 0)
            {
                var risingSig = plot.Add.ScatterLine(risingX.ToArray(), risingY.ToArray());
                risingSig.Color = upCol;
                risingSig.LineWidth = 1;
                risingSig.LineStyle.AntiAlias = false;
            }
            if (fallingX.Count > 0)
            {
                var fallingSig = plot.Add.ScatterLine(fallingX.ToArray(), fallingY.ToArray());
                fallingSig.Color = downCol;
                fallingSig.LineWidth = 1;
                fallingSig.LineStyle.AntiAlias = false;
            }
        }
        #endregion


        #region 그림그리기

        #region 수평선 / 사선
        /// <summary>
        /// 수평선과 가격 라벨 그리기
        /// </summary>
        /// <param name="plot"></param>
        /// <param name="priceValue"></param>
        /// <param name="labelX">가격 라벨 x위치</param>
        private void DrawHLine(ScottPlot.Plot plot, double priceValue, double labelX)
        {
            // A non-positive price is placed unconverted even in log mode.
            double logY = (logScaleCheck && priceValue > 0) ? Math.Log10(priceValue) : priceValue;
            var hLine = plot.Add.HorizontalLine(logY);
            hLine.Color = ScottPlot.Color.FromColor(GlobalSetting.ColorLine);
            hLine.LineStyle.Width = 1;
            hLine.LineStyle.AntiAlias = false;

            // 라벨은 항상 원본 가격으로 표시, 위치는 로그 모드면 로그값 + transparent 배경
            var label = plot.Add.Text(priceValue.ToString("#,#"), labelX, logY);
            // "#,#" adds thousands separators and no decimals, e.g. 12345.6 shows as "12,346".
            label.LabelFontSize = 11;
            label.LabelFontColor = ScottPlot.Color.FromColor(GlobalSetting.ColorChartText);
            label.LabelBackgroundColor = ScottPlot.Colors.Transparent;
            // LowerCenter puts the bottom of the text on the line, so the label sits just above
            // it.
            label.LabelAlignment = ScottPlot.Alignment.LowerCenter;
        }

        private bool ChoochoolLineActive              // 추출선 표시 적용 조건
        {
            // curJm is null-checked before its 종목코드 is read, so with no stock loaded this is
            // false.
            get
            {
                GlobalCurrent.ChoochoolChartLine ln = GlobalCurrent.추출차트라인;
                // 지수차트 모드(_jisuChartMode)에서는 표시하지 않고, 같은 종목일 때만 표시
                return ln != null && !_jisuChartMode && curJm != null && ln.종목코드 == curJm.종목코드;
            }
        }
        /// <summary>
        /// DrawDiagonals draws this line only when the value is above 0, so returning 0 hides it.
        /// </summary>
        private double MinChoochoolR                  // 분봉 추출저항선 — 표시 조건이 아니면 0(미표시)
        {
            get
            {
                // The joogiInt > 1 cut-off matches the one in OnMinChoochoolLineChanged.
                if (!GlobalSetting.MinChoochoolLineChecked || joogiInt > 1 || _jisuChartMode || curJm == null) return 0;
                return GlobalCurrent.분봉추출저항선(curJm.종목코드);
            }
        }
        private void OnMinChoochoolLineChanged()         // 체크 on/off·항목 갱신 후 재그림
        {
            // Skips the redraw under the same joogiInt condition that makes MinChoochoolR return
            // 0.
            if (joogiInt > 1) return;
            OnChoochoolChartLineChanged();
        }
        private void OnChoochoolChartLineChanged()       // 추출선 변경 시 재그림
        {
            if (_jisuChartMode) return;     // 지수차트 모드면 종목차트를 다시 그리지 않음
            _cachedLineAreaPx = -1;          // 라인영역 캐시 무효화
            // Nothing is redrawn before the initial load finishes or when there is no data.
            if (hasFinishedInitial && totalCnt > 0)
            {
                // 캔들너비를 보존한 채 표시개수를 다시 재고, 바뀌었으면 스크롤 위치를 맞춤
                int shownBefore = (int)intInputCntView.Value;
                // 캔들너비 is saved and restored around 표시개수측정, so measuring cannot change the candle
                // width.
                int savedWidth = 캔들너비;
                int newShown = 표시개수측정();
                캔들너비 = savedWidth;
                if (newShown > 0 && newShown != shownBefore)
                {
                    int curValue = hScrollBar1.Value;
                    hScrollBar1.LargeChange = newShown;
                    intInputCntView.Value = newShown;
                    // Keeps the right edge fixed: e.g. value 100 with 60 shown before and 50 now
                    // gives 110, so value + shown stays 160; results below zero clamp to 0.
                    int maxAfter = curValue + shownBefore - newShown;
                    hScrollBar1.Value = maxAfter > 0 ? maxAfter : 0;
                }
                DrawChart();
            }
        }
        /// <summary>
        /// curStartIndex is the full-series index of viewTime[extraPoints], and a full index f maps
        /// to local x = f - curStartIndex + extraPoints. Segments are clipped to [curStartIndex,
        /// curEndIndex], interpolated in price (or log price), and collected into buckets keyed by
        /// colour and thickness. Each bucket is then drawn as one ScatterLine.
        /// </summary>
        private void DrawDiagonals(ScottPlot.Plot plot, double lineExtraCandles = 0, double cclLabelX = double.NaN)
        {
            // lineExtraCandles: 사선을 표시영역 오른쪽 바깥으로 캔들 몇 개만큼 더 그릴지(기본 0)
            int shiftCandles = extraPoints;
            int curStartIndex = -1;
            if (FullTime != null && viewTime != null && viewTime.Length > shiftCandles)
            {
                // Array.IndexOf looks for an exact DateTime match in the first totalCnt entries;
                // with no match it returns -1, and the method returns before drawing anything,
                // extracted lines included.
                curStartIndex = Array.IndexOf(FullTime, viewTime[Math.Min(shiftCandles, viewTime.Length - 1)], 0, totalCnt);
            }
            if (curStartIndex < 0) return;

            int visibleSpan = viewTime.Length - 1 - shiftCandles;
            // E.g. 105 view entries with shift 5 give span 99; lineExtraCandles 2.3 then sets
            // curEndIndex to curStartIndex + 99 + 3.
            int curEndIndex = curStartIndex + visibleSpan + (int)Math.Ceiling(lineExtraCandles);

            // 사선 색상×굵기로 그룹핑 → 한 ScatterLine에
            // 조각들을 NaN 분리로 합쳐 렌더 수 최소화
            var dBuckets = new Dictionary<(int argb, int thick), (List<double> xs, List<double> ys)>();
            GlobalCurrent.ChoochoolChartLine cclDraw = ChoochoolLineActive ? GlobalCurrent.추출차트라인 : null;

            if (isDispDiagonal)
            {
                foreach (DiagonalItem diagonal in diagonalList)
                {
                    if (FullTime != null && totalCnt >= 1)
                    {
                        int startIndex2 = FindDateIndex(FullTime, totalCnt, diagonal.Date1);
                        int endIndex2 = FindDateIndex(FullTime, totalCnt, diagonal.Date2);

                        // 두 날짜 모두 찾음 + 같은 날이 아닌 경우에만 선 로직
                        if (startIndex2 != FIND_DATE_FAIL && endIndex2 != FIND_DATE_FAIL && startIndex2 != endIndex2)
                        {
                            // 표시영역(curStartIndex..curEndIndex)으로 클리핑
                            int i1 = Math.Max(curStartIndex, Math.Min(curEndIndex, startIndex2));
                            int i2 = Math.Max(curStartIndex, Math.Min(curEndIndex, endIndex2));
                            // When both ends clip to the same edge, the line lies wholly on one
                            // side of the view; its extension is then drawn across the whole
                            // window, because the prices are interpolated from the original
                            // points.
                            if (i1 == i2) { i1 = curStartIndex; i2 = curEndIndex; }

                            // 클리핑된 위치에서 선형 보간
                            double priceStart2, priceEnd2;
                            // Interpolating in natural log and then exponentiating gives a
                            // straight line on the log10 axis; e.g. 100 at index 0 and 400 at
                            // index 10 give 200 at index 5.
                            if (logScaleCheck && diagonal.Price1 > 0 && diagonal.Price2 > 0)
                            {
                                double slope = (Math.Log(diagonal.Price2) - Math.Log(diagonal.Price1)) / (endIndex2 - startIndex2);
                                priceStart2 = Math.Exp(Math.Log(diagonal.Price1) + slope * (i1 - startIndex2));
                                priceEnd2 = Math.Exp(Math.Log(diagonal.Price1) + slope * (i2 - startIndex2));
                            }
                            else
                            {
                                // Linear case: 100 at index 0 and 400 at index 10 give 250 at
                                // index 5.
                                double slope = (diagonal.Price2 - diagonal.Price1) / (endIndex2 - startIndex2);
                                priceStart2 = diagonal.Price1 + slope * (i1 - startIndex2);
                                priceEnd2 = diagonal.Price1 + slope * (i2 - startIndex2);
                            }

                            // 표시영역 로컬 인덱스로 변환
                            int x1 = i1 - curStartIndex + shiftCandles, x2 = i2 - curStartIndex + shiftCandles;
                            double y1 = logScaleCheck && priceStart2 > 0 ? Math.Log10(priceStart2) : priceStart2;
                            double y2 = logScaleCheck && priceEnd2 > 0 ? Math.Log10(priceEnd2) : priceEnd2;
                            var bk = (DiagRenderArgb(diagonal), diagonal.Thickness);
                            if (!dBuckets.ContainsKey(bk)) dBuckets[bk] = (new List<double>(), new List<double>());
                            var b = dBuckets[bk];
                            b.xs.Add(x1); b.ys.Add(y1); b.xs.Add(x2); b.ys.Add(y2);
                            b.xs.Add(double.NaN); b.ys.Add(double.NaN);
                        }
                    }
                }
            }

            // 추출선 — 수평 저항선 또는 사선
            if (cclDraw != null)
            {
                // A non-sloped extracted line with a positive 저항선 is drawn as its own
                // HorizontalLine, outside the buckets.
                if (!cclDraw.사선 && cclDraw.저항선 > 0)
                {
                    double y = logScaleCheck ? Math.Log10(cclDraw.저항선) : cclDraw.저항선;
                    var h = plot.Add.HorizontalLine(y);
                    h.Color = ScottPlot.Color.FromColor(GlobalSetting.ColorChoochoolLine);
                    h.LineStyle.Width = 1;
                    h.LineStyle.AntiAlias = false;
                    // 가격 라벨 = 선 색상과 동일
                    if (!double.IsNaN(cclLabelX))
                    {
                        var chLbl = plot.Add.Text(cclDraw.저항선.ToString("#,#"), cclLabelX, y);
                        chLbl.LabelFontSize = 11;
                        chLbl.LabelFontColor = ScottPlot.Color.FromColor(GlobalSetting.ColorChoochoolLine);
                        chLbl.LabelBackgroundColor = ScottPlot.Colors.Transparent;
                        chLbl.LabelAlignment = ScottPlot.Alignment.LowerCenter;
                    }
                }
                else if (cclDraw.사선 && FullTime != null && totalCnt > 0 && cclDraw.가격1 > 0 && cclDraw.가격2 > 0)
                {
                    int startIndex2 = FindDateIndex(FullTime, totalCnt, cclDraw.날자1);
                    int endIndex2 = FindDateIndex(FullTime, totalCnt, cclDraw.날자2);
                    if (startIndex2 != FIND_DATE_FAIL && endIndex2 != FIND_DATE_FAIL && startIndex2 != endIndex2)
                    {
                        // 양끝을 두 점 간격의 20%(최소 1봉)만큼 확장
                        int dx = Math.Abs(endIndex2 - startIndex2);
                        // E.g. dx 12 gives ext = ceil(2.4) = 3; dx 2 gives 1.
                        int ext = Math.Max(1, (int)Math.Ceiling(dx * 0.2));
                        // Min/Max keep i1 <= i2 whichever date comes first.
                        int i1 = Math.Min(startIndex2, endIndex2) - ext;
                        int i2 = Math.Max(startIndex2, endIndex2) + ext;
                        // 표시영역으로 클리핑
                        int c1 = Math.Max(curStartIndex, Math.Min(curEndIndex, i1));
                        int c2 = Math.Max(curStartIndex, Math.Min(curEndIndex, i2));
                        if (c1 == c2) { c1 = curStartIndex; c2 = curEndIndex; }
                        double priceStart2, priceEnd2;
                        if (logScaleCheck)
                        {
                            // The slope still uses the two original points, so the extended ends
                            // stay on the same line.
                            double slope = (Math.Log(cclDraw.가격2) - Math.Log(cclDraw.가격1)) / (endIndex2 - startIndex2);
                            priceStart2 = Math.Exp(Math.Log(cclDraw.가격1) + slope * (c1 - startIndex2));
                            priceEnd2 = Math.Exp(Math.Log(cclDraw.가격1) + slope * (c2 - startIndex2));
                        }
                        else
                        {
                            double slope = (cclDraw.가격2 - cclDraw.가격1) / (endIndex2 - startIndex2);
                            priceStart2 = cclDraw.가격1 + slope * (c1 - startIndex2);
                            priceEnd2 = cclDraw.가격1 + slope * (c2 - startIndex2);
                        }
                        // This key can coincide with a user diagonal of the same colour and
                        // thickness 1, in which case they share a ScatterLine.
                        var bk = (GlobalSetting.ColorChoochoolLine.ToArgb(), 1);   // 추출선 굵기 1
                        if (!dBuckets.ContainsKey(bk)) dBuckets[bk] = (new List<double>(), new List<double>());
                        var bb = dBuckets[bk];
                        bb.xs.Add(c1 - curStartIndex + shiftCandles); bb.ys.Add(logScaleCheck && priceStart2 > 0 ? Math.Log10(priceStart2) : priceStart2);
                        bb.xs.Add(c2 - curStartIndex + shiftCandles); bb.ys.Add(logScaleCheck && priceEnd2 > 0 ? Math.Log10(priceEnd2) : priceEnd2);
                        bb.xs.Add(double.NaN); bb.ys.Add(double.NaN);
                    }
                }
            }

            // 분봉 추출저항선
            double minR = MinChoochoolR;
            // Drawn with the extracted-line colour and labelled the same way as the horizontal
            // extracted line.
            if (minR > 0)
            {
                double y = logScaleCheck ? Math.Log10(minR) : minR;
                var h = plot.Add.HorizontalLine(y);
                h.Color = ScottPlot.Color.FromColor(GlobalSetting.ColorChoochoolLine);
                h.LineStyle.Width = 1;
                h.LineStyle.AntiAlias = false;
                if (!double.IsNaN(cclLabelX))
                {
                    var chLbl = plot.Add.Text(minR.ToString("#,#"), cclLabelX, y);
                    chLbl.LabelFontSize = 11;
                    chLbl.LabelFontColor = ScottPlot.Color.FromColor(GlobalSetting.ColorChoochoolLine);
                    chLbl.LabelBackgroundColor = ScottPlot.Colors.Transparent;
                    chLbl.LabelAlignment = ScottPlot.Alignment.LowerCenter;
                }
            }

            // 그리는 중인 사선 미리보기
            if (isDispDiagonal && 사선그리는중 && curJm != null && curJm.xDate1 != DateTime.MinValue && curJm.yValue1 > 0 && curJm.yValue2 > 0)
            {
                int prevStartIndex = FindDateIndex(FullTime, totalCnt, curJm.xDate1);
                int prevEndIndex = FindDateIndex(FullTime, totalCnt, curJm.xDate2);
                // Its ends are not swapped to the full span when they clip to the same point.
                if (prevStartIndex != FIND_DATE_FAIL && prevEndIndex != FIND_DATE_FAIL && prevStartIndex != prevEndIndex)
                {
                    // 표시영역으로 클리핑
                    int pi1 = Math.Max(curStartIndex, Math.Min(curEndIndex, prevStartIndex));
                    int pi2 = Math.Max(curStartIndex, Math.Min(curEndIndex, prevEndIndex));

                    double priceStart, priceEnd;
                    if (logScaleCheck && curJm.yValue1 > 0 && curJm.yValue2 > 0)
                    {
                        // bar 기반 보간 (log 모드)
                        double slope = (Math.Log(curJm.yValue2) - Math.Log(curJm.yValue1)) / (prevEndIndex - prevStartIndex);
                        priceStart = Math.Exp(Math.Log(curJm.yValue1) + slope * (pi1 - prevStartIndex));
                        priceEnd = Math.Exp(Math.Log(curJm.yValue1) + slope * (pi2 - prevStartIndex));
                    }
                    else
                    {
                        // bar 기반 보간 (linear 모드)
                        double slope = (curJm.yValue2 - curJm.yValue1) / (prevEndIndex - prevStartIndex);
                        priceStart = curJm.yValue1 + slope * (pi1 - prevStartIndex);
                        priceEnd = curJm.yValue1 + slope * (pi2 - prevStartIndex);
                    }

                    int x1 = pi1 - curStartIndex + shiftCandles, x2 = pi2 - curStartIndex + shiftCandles;
                    double y1 = logScaleCheck && priceStart > 0 ? Math.Log10(priceStart) : priceStart;
                    double y2 = logScaleCheck && priceEnd > 0 ? Math.Log10(priceEnd) : priceEnd;
                    int argb = GlobalSetting.ColorDiagonal.ToArgb();
                    var bk = (argb, diagonalThickness);
                    if (!dBuckets.ContainsKey(bk)) dBuckets[bk] = (new List<double>(), new List<double>());
                    var b = dBuckets[bk];
                    b.xs.Add(x1); b.ys.Add(y1); b.xs.Add(x2); b.ys.Add(y2);
                    b.xs.Add(double.NaN); b.ys.Add(double.NaN);  // 마지막에 NaN 분리자 추가
                }
            }

            // 그룹별 1개의 ScatterLine으로 일괄 렌더(조각들이 NaN 분리된 한 라인)
            foreach (var kv in dBuckets)
            {
                var v = kv.Value;
                if (v.xs.Count > 0)
                {
                    var lineSig = plot.Add.ScatterLine(v.xs.ToArray(), v.ys.ToArray());
                    lineSig.Color = ScottPlot.Color.FromARGB(kv.Key.argb);
                    lineSig.LineWidth = kv.Key.thick;
                    lineSig.LineStyle.AntiAlias = false;
                }
            }
        }
        #endregion

        #endregion
    }
}
