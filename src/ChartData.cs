using System;
using System.Collections.Generic;

namespace HEALER
{
    /// <summary>OHLCV 캔들 — 파서/피벗 모듈 공통 단일 타입.</summary>
    public sealed class CandleData
    {
        public DateTime Date { get; set; }
        public decimal Open { get; set; }
        public decimal High { get; set; }
        public decimal Low { get; set; }
        public decimal Close { get; set; }
        public long Volume { get; set; }
    }

    /// <summary>피벗점(고점/저점).</summary>
    public sealed class PivotPoint
    {
        public int Index { get; set; }
        public DateTime Date { get; set; }
        public PivotKind Kind { get; set; }
        public decimal Price { get; set; }
        /// <summary>오른쪽 window 봉이 다 없는 우단 피벗 = 변곡 "의심".</summary>
        public bool IsRightEdge { get; set; }
        public int RightBars { get; set; }
    }

    /// <summary>국소극값(비대칭 창, WINDOW=5) + ZigZag 후처리로 유의미 피벗만 추려낸다.</summary>
    public static class PivotPointDetector
    {
        /// <summary>주 경로 — 국소극값 검출 후 ZigZag 필터.</summary>
        public static List<PivotPoint> FindSignificantPivots(IList<CandleData> candles, int window = 5, decimal minMoveRatio = 0.055m)
            => ApplyZigZagFilter(FindLocalExtrema(candles, window), minMoveRatio);

        /// <summary>국소극값 판정 — 좌측 window 봉, 우측은 있는 만큼(최대 window 봉).</summary>
        public static List<PivotPoint> FindLocalExtrema(IList<CandleData> candles, int window)
        {
            var pts = new List<PivotPoint>();
            // Bars before index window are never pivots; the last bar is tested with zero right
            // bars.
            if (candles == null || candles.Count <= window) return pts;            // 봉 부족
            for (int i = window; i < candles.Count; i++)
            {
                int leftStart = i - window; int rightEnd = Math.Min(candles.Count - 1, i + window);
                int rightBars = rightEnd - i;                                      // 비대칭 창
                // Near the end, fewer right-side bars are checked, so these pivots may not hold
                // once more bars arrive.
                bool isRightEdge = (rightBars < window);                           // 우단(최신쪽) 피벗 = 변곡 후보.
                // 국소 창 안에서만 최대/최소를 스캔해 피벗 여부를 판정.
                decimal maxHigh = candles[i].High, minLow = candles[i].Low;
                bool isPivotHigh = true, isPivotLow = true;
                for (int j = leftStart; j <= rightEnd; j++)
                {
                    if (j == i) continue;
                    // Strictly greater breaks a pivot, so equal highs in the window all stay
                    // pivots.
                    if (candles[j].High > maxHigh) isPivotHigh = false;
                    if (candles[j].Low < minLow) isPivotLow = false;
                    if (!isPivotHigh && !isPivotLow) break;                        // 양쪽 다 깨지면 조기 종료
                }
                // One bar can be both a high and a low pivot, for example when its range covers
                // every neighbour.
                if (isPivotHigh) pts.Add(new PivotPoint { Index = i, Date = candles[i].Date, Kind = PivotKind.High, Price = maxHigh, IsRightEdge = isRightEdge, RightBars = rightBars });
                if (isPivotLow) pts.Add(new PivotPoint { Index = i, Date = candles[i].Date, Kind = PivotKind.Low, Price = minLow, IsRightEdge = isRightEdge, RightBars = rightBars });
            }
            pts.Sort(CompareByIndex);
            return pts;
        }

        /// <summary>
        /// ZigZag 잡음 제거 — 같은 종류가 이어지면 더 극단적인 점으로 갱신,
        /// 고점↔저점 방향 전환은 직전 피벗 대비 minMoveRatio 이상 움직였을 때만 추가.
        /// </summary>
        public static List<PivotPoint> ApplyZigZagFilter(IList<PivotPoint> points, decimal minMoveRatio)
        {
            var filtered = new List<PivotPoint>();
            if (points == null || points.Count == 0) return filtered;
            var allPoints = new List<PivotPoint>(points);
            // A copy is sorted so the caller's list is left as is, and a same-bar high comes
            // before its low.
            allPoints.Sort(CompareByIndex);
            for (int i = 0; i < allPoints.Count; i++)
            {
                PivotPoint point = allPoints[i];
                if (point.Price <= 0) continue;                                    // 가격 0 피벗은 건너뜀(0 나눗셈 방지)
                if (filtered.Count == 0) { filtered.Add(point); continue; }
                PivotPoint lastPoint = filtered[filtered.Count - 1];
                if (point.Kind == lastPoint.Kind)                                  // 고점→고점(저점→저점)은 갱신만
                {
                    bool updateHigh = point.Kind == PivotKind.High && point.Price > lastPoint.Price;
                    bool updateLow = point.Kind == PivotKind.Low && point.Price < lastPoint.Price;
                    // Replacing the last point moves the reference for the next reversal test to
                    // the more extreme price.
                    if (updateHigh || updateLow) filtered[filtered.Count - 1] = point; // 같은 국면 갱신
                    continue;
                }
                decimal priceMove = Math.Abs(point.Price - lastPoint.Price);        // 방향 전환
                // Zero prices were skipped above, so the last price is never 0 here.
                decimal actualMoveRatio = priceMove / lastPoint.Price;
                // Example with the default 0.055: after a high at 10,000, a low must be 9,450 or
                // below to be kept. Smaller reversals are dropped without moving the reference.
                if (actualMoveRatio >= minMoveRatio) filtered.Add(point);
            }
            return filtered;
        }

        private static int CompareByIndex(PivotPoint a, PivotPoint b)
        {
            int c = a.Index.CompareTo(b.Index);
            if (c != 0) return c;
            if (a.Kind == b.Kind) return 0;
            return a.Kind == PivotKind.High ? -1 : 1;                              // 같은 봉이면 고점 먼저
        }
    }
}
