/*
 * Finds a falling diagonal resistance line over recent candles and reports how today's bar relates
 * to it. BuildPoints gathers wick-high and body-top pivots from the last 181 bars. Find pairs each
 * early pivot (anchor) with each later, lower pivot to define a line. It filters anchors by their
 * height against prior highs and the prior floor, filters lines by slope, touch count, violations,
 * how spread the touches are and where today's bar sits, then scores the survivors.
 * SelectHumanLine picks one line from those with at most two violations. The detector is static
 * and keeps no state between calls; it returns null for fewer than 40 candles or when no line
 * qualifies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HEALER
{
    /// <summary>
    /// A pivot used to build lines: Index points into the candle list, and Price is either the
    /// bar's high or its body top (the larger of open and close).
    /// </summary>
    public sealed class DiagonalResistancePoint
    {
        public int Index { get; set; }
        public DateTime Date { get; set; }
        public decimal Price { get; set; }
    }

    /// <summary>
    /// Result for one line; on the returned result DebugCandidates holds the full ranked list,
    /// while on each per-candidate result it is an empty list.
    /// </summary>
    public sealed class DiagonalResistanceResult
    {
        /// <summary>
        /// Price of the line projected to the index of the last candle.
        /// </summary>
        public decimal LineToday { get; set; }
        public DiagonalResistanceState State { get; set; }
        public double Score { get; set; }

        /// <summary>
        /// Number of touch points kept for the line, at most one per bar.
        /// </summary>
        public int Touches { get; set; }
        public int Violations { get; set; }

        /// <summary>
        /// Touch points of the line in index order; the first entry is the earliest touch.
        /// </summary>
        public List<DiagonalResistancePoint> Anchors { get; set; }
        public List<DiagonalResistanceResult> DebugCandidates { get; set; }
    }

    public static class DiagonalResistanceDetector
    {
        /// <summary>
        /// BuildPoints starts at last - 180, so pivots cover at most 181 bars; the same window
        /// bounds lookbackMax in scoring.
        /// </summary>
        private const int LOOKBACK = 180;

        /// <summary>
        /// With allowTodayEnd the second point may be today's bar, and the birth-wall check is
        /// skipped.
        /// </summary>
        public static DiagonalResistanceResult Find(
            IList<CandleData> candles,
            bool allowTodayEnd = false)
        {
            if (candles == null || candles.Count < 40)
                return null;

            // Index of today's bar; every projection and every "today" check uses it.
            int last = candles.Count - 1;

            var points = BuildPoints(candles);
            var candidates = new List<DiagonalResistanceResult>();

            // Anchors must lie at least 9 bars before today, leaving room for a second point more
            // than 5 bars later.
            foreach (var anchor in points.Where(p => p.Index < last - 8))
            {
                decimal anchorHigh = candles[anchor.Index].High;

                // якорь не должен быть заметно ниже недавних максимумов
                decimal max120 = MaxHigh(candles, anchor.Index - 120, anchor.Index - 1);
                // Anchor may sit at most 3% below the highest high of the prior 120 bars: with a
                // prior max of 100, an anchor high of 96 is dropped. An anchor at index 0 gets an
                // empty range, MaxHigh returns 0 and the check is skipped.
                if (max120 > 0 && anchorHigh < max120 * 0.97m)
                    continue;

                decimal recentPriorMax = MaxHigh(
                    candles,
                    anchor.Index - 120,
                    anchor.Index - 20
                );

                // Stricter against older history: the anchor must beat the highest high from 120
                // to 20 bars back by 5%, so with that max at 100 the anchor high needs at least
                // 105.
                if (recentPriorMax > 0 && anchorHigh < recentPriorMax * 1.05m)
                    continue;

                // Lowest positive low of the 120 bars before the anchor, or 0 when there are none;
                // it serves as the floor the move grew from.
                decimal prePivotMin = MinLow(
                    candles,
                    anchor.Index - 120,
                    anchor.Index - 1
                );

                // лучший high вокруг pivot
                decimal adjacentPivotHigh =
                    candles[anchor.Index - 1 >= 0
                        ? anchor.Index - 1
                        : anchor.Index].High;

                // At index 0 the left side falls back to the anchor's own high, which keeps
                // rejectionFromCluster false.
                if (anchor.Index + 1 <= last)
                    adjacentPivotHigh = Math.Max(
                        adjacentPivotHigh,
                        candles[anchor.Index + 1].High
                    );

                // второй максимум должен быть ниже
                bool rejectionFromCluster =
                    adjacentPivotHigh > 0 &&
                    adjacentPivotHigh < anchorHigh * 0.98m;

                // Deep-recovery path: anchor at least double the floor (floor 50, anchor 100) and
                // today's close at least 65% of the anchor, or 65% of the neighbour high when the
                // neighbours sit 2% or more below the anchor.
                bool enoughRecoveryFromFloor =
                    prePivotMin > 0 &&
                    anchorHigh >= prePivotMin * 2.0m &&
                    (
                        candles[last].Close >= anchorHigh * 0.65m ||
                        (
                            rejectionFromCluster &&
                            candles[last].Close >= adjacentPivotHigh * 0.65m
                        )
                    );

                // Close within 12% below the anchor high: anchor 100 needs a close of at least 88.
                bool nearCommonZone =
                    candles[last].Close >= anchorHigh * 0.88m;

                // Shallow path: anchor at least 1.6 times the floor and close at least 75% of the
                // anchor high.
                bool shallowFloorAwareRecovery =
                    prePivotMin > 0 &&
                    anchorHigh >= prePivotMin * 1.6m &&
                    candles[last].Close >= anchorHigh * 0.75m;

                if (!enoughRecoveryFromFloor && !nearCommonZone && !shallowFloorAwareRecovery)
                    continue;

                // Set when only the shallow path passed; such lines need an extra confirmation
                // further down.
                bool shallowRecoveryOnly =
                    !enoughRecoveryFromFloor && !nearCommonZone;

                // Computed once per anchor and reused for every second point.
                decimal birthWall = FindBirthWall(
                    candles,
                    anchor.Index,
                    anchorHigh
                );

                // Second points start more than 5 bars after the anchor; today's bar is allowed
                // only with allowTodayEnd.
                var next = points
                    .Where(p =>
                        p.Index > anchor.Index + 5 &&
                        (
                            allowTodayEnd
                                ? p.Index <= last
                                : p.Index < last
                        )
                    )
                    .ToList();

                foreach (var second in next)
                {
                    // The second point must be at least 0.2% below the anchor's price, which may
                    // be a body top rather than the high.
                    if (second.Price >= anchor.Price * 0.998m)
                        continue;

                    // Price change per bar; anchor 100 at index 10 and second point 90 at index 30
                    // give -0.5.
                    decimal slope =
                        (second.Price - anchor.Price) /
                        (decimal)(second.Index - anchor.Index);

                    if (slope >= 0m)
                        continue;

                    // Line projected to today: with last = 60 the example gives 100 - 0.5 * 50 =
                    // 75.
                    decimal lineToday =
                        anchor.Price +
                        slope * (decimal)(last - anchor.Index);

                    if (lineToday <= 0)
                        continue;

                    // Total percentage drop from anchor to today, 25% in the example; lines
                    // falling less than 3% are dropped.
                    decimal slopePct =
                        (anchor.Price - lineToday) /
                        anchor.Price * 100m;

                    if (slopePct < 3m)
                        continue;

                    // Per-bar drop relative to today's line: 0.5 / 75 * 100 ≈ 0.67%, which lies
                    // inside the 0.09%–4.5% band.
                    decimal slopePerDayPct =
                        Math.Abs(slope) / lineToday * 100m;

                    if (slopePerDayPct < 0.09m)
                        continue;

                    if (slopePerDayPct > 4.5m)
                        continue;

                    var between = new List<DiagonalResistancePoint>();

                    int violations = 0;
                    // Stays int.MaxValue when the line has no violation; later checks test for
                    // that value.
                    int firstViolationIndex = int.MaxValue;

                    // Today's bar is left out so it cannot count as a touch or a violation. A bar
                    // can appear twice (high and body) in points; it enters between once.
                    foreach (var t in points.Where(p =>
                        p.Index >= anchor.Index &&
                        p.Index < last))
                    {
                        decimal lineValue =
                            anchor.Price +
                            slope * (decimal)(
                                t.Index - anchor.Index
                            );

                        if (lineValue <= 0)
                            continue;

                        // Relative distance of the point from the line: price 77 against a line of
                        // 75 gives about +2.7%. Points between 2.5% and 4% above, or more than
                        // 2.5% below, are neither touches nor violations.
                        decimal diff =
                            t.Price / lineValue - 1m;

                        // точка почти на линии
                        if (Math.Abs(diff) <= 0.025m)
                        {
                            // one touch per bar (points come in index order, wick before body)
                            if (between.Count == 0 || between[between.Count - 1].Index != t.Index)
                                between.Add(t);
                        }
                        // цена выше линии = нарушение
                        else if (diff > 0.04m)
                        {
                            // Counted per point, so a bar whose wick and body top are both more
                            // than 4% above the line adds two violations. The anchor and the
                            // second point sit exactly on the line, so their bars always count as
                            // touches unless the second point is today's bar.
                            violations++;

                            if (t.Index < firstViolationIndex)
                                firstViolationIndex = t.Index;
                        }
                    }

                    var today = candles[last];

                    // When today's high comes within 6% below the line and the close is at most
                    // 22% above it, two touches are enough instead of three.
                    bool todayEndsInDeadZone =
                        today.High >= lineToday * 0.94m &&
                        today.Close <= lineToday * 1.22m;

                    int minTouches =
                        todayEndsInDeadZone ? 2 : 3;

                    // -999 marks "no touch before the first violation".
                    int lastTouchBeforeViolation = -999;
                    int touchesAfterViolation = 0;

                    // Splits touches into those before the first violation and those at or after
                    // it.
                    foreach (var t in between)
                    {
                        if (t.Index < firstViolationIndex)
                        {
                            if (t.Index > lastTouchBeforeViolation)
                                lastTouchBeforeViolation = t.Index;
                        }
                        else
                        {
                            touchesAfterViolation++;
                        }
                    }

                    // нарушения идут отдельным участком, заметно позже последнего касания
                    bool cleanBreakAfterTouches =
                        firstViolationIndex != int.MaxValue &&
                        touchesAfterViolation == 0 &&
                        lastTouchBeforeViolation > -999 &&
                        firstViolationIndex - lastTouchBeforeViolation >= 20;

                    // Counts distinct bars among the touches.
                    int touchCount =
                        between.Select(t => t.Index).Distinct().Count();

                    if (touchCount < minTouches)
                        continue;

                    // More than two violations are tolerated only for a recent clean break: first
                    // violation within 15 bars of today and today's close above the line.
                    if (violations > 2 &&
                        !(last - firstViolationIndex <= 15 &&
                          today.Close > lineToday &&
                          cleanBreakAfterTouches))
                        continue;

                    // последние касания не должны лежать в одной узкой полосе
                    int clusterCount = Math.Min(5, between.Count);
                    // Touches 100, 99.5 and 98 span 2% of 100, under 2.5%, so the line is dropped.
                    decimal maxPrice = 0m;
                    decimal minPrice = decimal.MaxValue;

                    // between is in index order, so this reads the latest touches.
                    for (int k = between.Count - clusterCount; k < between.Count; k++)
                    {
                        if (between[k].Price > maxPrice)
                            maxPrice = between[k].Price;
                        if (between[k].Price < minPrice)
                            minPrice = between[k].Price;
                    }

                    if (maxPrice > 0 &&
                        (maxPrice - minPrice) / maxPrice < 0.025m)
                        continue;

                    // A tighter test on the last three touches alone: a span under 1.2% of their
                    // max rejects the line.
                    if (between.Count >= 3)
                    {
                        decimal max3 = 0m;
                        decimal min3 = decimal.MaxValue;

                        for (int k = between.Count - 3; k < between.Count; k++)
                        {
                            if (between[k].Price > max3)
                                max3 = between[k].Price;
                            if (between[k].Price < min3)
                                min3 = between[k].Price;
                        }

                        if (max3 > 0 &&
                            (max3 - min3) / max3 < 0.012m)
                            continue;
                    }

                    // Rejects lines that today's close has overshot by more than 35% or that
                    // today's high stays more than 6% below.
                    if (today.Close > lineToday * 1.35m ||
                        today.High < lineToday * 0.94m)
                        continue;

                    // Breakout when the close is above the line, Touch when only the high reached
                    // it, otherwise NearLimit, which by the check above means the high is within
                    // 6% below.
                    var state =

                        today.Close > lineToday
                            ? DiagonalResistanceState.Breakout

                            // high уже коснулся/задел линию,
                            // но close остался ниже
                            : today.High >= lineToday
                                ? DiagonalResistanceState.Touch

                                : DiagonalResistanceState.NearLimit;

                    // Skips a line that today sits more than 5% below the earlier repeated high
                    // found by FindBirthWall.
                    if (!allowTodayEnd &&
                        birthWall > 0 &&
                        lineToday < birthWall * 0.95m)
                        continue;

                    if (shallowRecoveryOnly)
                    {
                        // Breakout with no violations, at least three touches and a close within
                        // 1% of the day's high.
                        bool strongTodayReaction =
                            state == DiagonalResistanceState.Breakout &&
                            violations == 0 &&
                            between.Count >= 3 &&
                            today.Close >= today.High * 0.99m;

                        bool spacedTouchSeries = false;

                        if (state == DiagonalResistanceState.Touch &&
                            violations == 0)
                        {
                            // Touch bars are grouped into episodes split by gaps over 20 bars;
                            // touches at 10, 15, 40 and 70 give three episodes, because the first
                            // always opens one.
                            int episodes = 0;
                            int prevIndex = -999;

                            foreach (int idx in between
                                .Select(t => t.Index)
                                .Distinct()
                                .OrderBy(x => x))
                            {
                                if (idx - prevIndex > 20)
                                    episodes++;

                                prevIndex = idx;
                            }

                            spacedTouchSeries = episodes >= 3;
                        }

                        // Breakout whose first violation is at most 5 bars old, or at most 15 with
                        // a clean break, closing 1%–12% above the line.
                        bool freshBreakout =
                            state == DiagonalResistanceState.Breakout &&
                            violations > 0 &&
                            (
                                last - firstViolationIndex <= 5 ||
                                (last - firstViolationIndex <= 15 && cleanBreakAfterTouches)
                            ) &&
                            between.Count >= 2 &&
                            today.Close > lineToday * 1.01m &&
                            today.Close <= lineToday * 1.12m;

                        if (freshBreakout)
                        {
                            // Counts bars in the last 15 whose close crosses from at or below the
                            // line to above it; the loop starts after the anchor so the previous
                            // bar's line is defined.
                            int crossings = 0;

                            for (int i = Math.Max(anchor.Index + 1, last - 15);
                                 i <= last && crossings < 2;
                                 i++)
                            {
                                decimal curLine =
                                    anchor.Price +
                                    slope * (decimal)(
                                        i - anchor.Index
                                    );

                                decimal prevLine =
                                    anchor.Price +
                                    slope * (decimal)(
                                        i - 1 - anchor.Index
                                    );

                                // Stops once the projected line is no longer positive.
                                if (curLine <= 0 || prevLine <= 0)
                                    break;

                                if (candles[i].Close > curLine &&
                                    candles[i - 1].Close <= prevLine)
                                    crossings++;
                            }

                            // повторные пересечения — линия уже не свежая
                            if (crossings >= 2)
                                freshBreakout = false;
                        }

                        // A shallow-recovery line survives only with at least one of the three
                        // confirmations.
                        if (!strongTodayReaction &&
                            !spacedTouchSeries &&
                            !freshBreakout)
                            continue;
                    }

                    // Touches within the last 90 bars earn extra score.
                    int recentTouches =
                        between.Count(t => last - t.Index <= 90);

                    // Highest high of up to 180 bars before today, today excluded.
                    decimal lookbackMax =
                        MaxHigh(
                            candles,
                            Math.Max(0, last - LOOKBACK),
                            last - 1);

                    // Highest high within 20 bars on each side of the anchor, today excluded.
                    decimal anchorLocalMax =
                        MaxHigh(
                            candles,
                            Math.Max(0, anchor.Index - 20),
                            Math.Min(last - 1, anchor.Index + 20));

                    // Anchor within 6% of the 180-bar high adds 22 points.
                    bool majorAnchor =
                        lookbackMax > 0 &&
                        anchor.Price >= lookbackMax * 0.94m;

                    // Anchor within 1.5% of its ±20-bar high adds 8 points.
                    bool localPeakAnchor =
                        anchorLocalMax > 0 &&
                        anchor.Price >= anchorLocalMax * 0.985m;

                    double todayOver =
                        (double)(
                            today.Close / lineToday - 1m
                        );

                    double todayHighOver =
                        (double)(
                            today.High / lineToday - 1m
                        );

                    double stateScore;

                    if (state == DiagonalResistanceState.Breakout)
                    {
                        // Breakout scores 42 at the line, losing 2.6 per 1% of overshoot up to 12%
                        // (about 10.8 there); beyond that it restarts at 13 and falls 0.8 per 1%,
                        // floored at -2. A 5% overshoot gives 42 - 13 = 29.
                        stateScore =
                            todayOver <= 0.12d
                                ? 42d - todayOver * 260d
                                : 13d - Math.Min(15d, (todayOver - 0.12d) * 80d);
                    }
                    else if (state == DiagonalResistanceState.Touch)
                    {
                        // Touch scores 38 minus 3.6 per 1% between high and line and 0.4 per 1%
                        // between close and line: high 1% above and close 2% below give 33.6.
                        stateScore =
                            38d -
                            Math.Abs(todayHighOver) * 360d -
                            Math.Abs(todayOver) * 40d;
                    }
                    else
                    {
                        // NearLimit scores 16 minus 1.6 per 1% of distance; a high 6% below the
                        // line gives 6.4.
                        stateScore =
                            16d - Math.Abs(todayHighOver) * 160d;
                    }

                    // Example: 4 touches, 3 of them recent, no violations, 25% slope, a 29-point
                    // breakout and a major, local-peak anchor give 40 + 9 + 20 + 29 + 22 + 8 =
                    // 128.
                    double score =
                        Math.Min(between.Count, 5) * 10 +
                        recentTouches * 3 -
                        violations * 16 +
                        (double)slopePct * 0.8 +
                        stateScore +
                        (majorAnchor ? 22 : 0) +
                        (localPeakAnchor ? 8 : 0) +
                        (between.Count == 2 ? -4 : 0);

                    // Each anchor and second-point pair that passes every filter yields one entry,
                    // so one anchor can produce several lines.
                    candidates.Add(new DiagonalResistanceResult
                    {
                        LineToday = lineToday,
                        State = state,
                        Score = score,
                        Touches = between.Count,
                        Violations = violations,
                        Anchors = between
                            .OrderBy(x => x.Index)
                            .ToList(),
                        DebugCandidates =
                            new List<DiagonalResistanceResult>()
                    });
                }
            }

            if (candidates.Count == 0)
                return null;

            // Highest score first; equal scores put the higher line first.
            var ordered =
                candidates
                    .OrderByDescending(c => c.Score)
                    .ThenByDescending(c => c.LineToday)
                    .ToList();

            // Не рисуем линии, у которой уже слишком много нарушений.
            // Но сначала оставляем полный список кандидатов для debug-вывода.
            var finalCandidates =
                ordered
                    .Where(c => c.Violations <= 2)
                    .ToList();

            // Returns null when every candidate has more than two violations.
            if (finalCandidates.Count == 0)
                return null;

            var chosen =
                SelectHumanLine(
                    finalCandidates,
                    candles
                );

            // Возвращаем выбранный кейс
            // и весь ranked-список.
            return new DiagonalResistanceResult
            {
                LineToday = chosen.LineToday,
                State = chosen.State,
                Score = chosen.Score,
                Touches = chosen.Touches,
                Violations = chosen.Violations,
                Anchors = chosen.Anchors,
                DebugCandidates = ordered
            };
        }

        /// <summary>
        /// Starts from the top-scored line and applies two overrides for breakouts; the caller
        /// ensures the list is not empty.
        /// </summary>
        private static DiagonalResistanceResult SelectHumanLine(
            List<DiagonalResistanceResult> ordered,
            IList<CandleData> candles)
        {
            var chosen = ordered[0];
            var today = candles[candles.Count - 1];
            // Relative overshoot of today's close, counted only for a breakout; 0 otherwise.
            double chosenOver =
                chosen.State == DiagonalResistanceState.Breakout
                    ? (double)(today.Close / chosen.LineToday - 1m)
                    : 0d;

            // при совсем малом пробое предпочитаем близкую по счёту линию,
            // которой high сегодня только коснулся
            if (chosen.State == DiagonalResistanceState.Breakout &&
                chosen.Violations == 0 &&
                chosenOver > 0d &&
                chosenOver < 0.01d)
            {
                // Example: chosen score 80 with a 0.5% breakout; a Touch line above today's close,
                // with no violations and score at least 60, replaces it.
                var touchCurrent =
                    ordered
                        .Where(x =>
                            x.State == DiagonalResistanceState.Touch &&
                            x.LineToday > today.Close &&
                            x.Violations == 0 &&
                            x.Score >= chosen.Score - 20
                        )
                        .OrderByDescending(x => x.Score)
                        .FirstOrDefault();

                if (touchCurrent != null)
                    return touchCurrent;
            }

            // Если пробой выбранной линии уже слишком далёк,
            // берём более высокую линию с крупным первым якорем.
            if (chosen.State == DiagonalResistanceState.Breakout &&
                chosenOver > 0.08d)
            {
                var baseline =
                    ordered
                        .Where(c =>
                            c.State ==
                                DiagonalResistanceState.Breakout &&
                            c.Violations == 0 &&
                            c.Anchors.Count >= 2 &&
                            c.LineToday >= chosen.LineToday * 1.04m &&
                            today.Close <=
                                c.LineToday * 1.08m &&
                            IsMajorFirstAnchor(c, candles)
                        )
                        .OrderByDescending(c => c.LineToday)
                        .ThenByDescending(c => c.Score)
                        .FirstOrDefault();

                if (baseline != null)
                    return baseline;
            }

            return chosen;
        }

        /// <summary>
        /// True when the earliest touch's price is within 6% of the highest high in 40 bars on each
        /// side of it, today excluded.
        /// </summary>
        private static bool IsMajorFirstAnchor(
            DiagonalResistanceResult candidate,
            IList<CandleData> candles)
        {
            if (candidate.Anchors == null || candidate.Anchors.Count == 0)
                return false;

            int first =
                candidate.Anchors[0].Index;

            decimal localMax =
                MaxHigh(
                    candles,
                    Math.Max(0, first - 40),
                    Math.Min(candles.Count - 2,
                             first + 40)
                );

            return localMax > 0 &&
                   candidate.Anchors[0].Price >=
                   localMax * 0.94m;
        }

        /// <summary>
        /// Returns the highest earlier local peak that is at least about 5% below the anchor high
        /// and was revisited in at least two separate episodes; 0 when none qualifies.
        /// </summary>
        private static decimal FindBirthWall(
            IList<CandleData> candles,
            int anchorIdx,
            decimal anchorHigh)
        {
            decimal best = 0m;

            for (int c = 0; c < anchorIdx; c++)
            {
                bool localTurn = true;

                // Bars from the anchor on are left out of the neighbourhood; equal highs nearby
                // still count as a turn.
                for (int j = Math.Max(0, c - 3);
                     j <= Math.Min(anchorIdx - 1, c + 3) && localTurn;
                     j++)
                {
                    if (j != c &&
                        candles[j].High > candles[c].High)
                    {
                        localTurn = false;
                    }
                }

                if (!localTurn)
                    continue;

                decimal cand = candles[c].High;

                // Only peaks above the current best are tested, so the result is the highest that
                // qualifies.
                if (cand <= best || cand <= 0) continue;

                // Anchor high 105 allows peaks up to 100.
                if (cand * 1.05m > anchorHigh) continue;

                // вершина должна повторяться хотя бы дважды с разрывом
                int tags = 0;
                int lastTag = -999;

                for (int i = 0;
                     i < anchorIdx && tags < 2;
                     i++)
                {
                    decimal h = candles[i].High;

                    if (h >= cand * 0.985m &&
                        h <= cand * 1.015m)
                    {
                        // A hit within ±1.5% counts only if more than 20 bars passed since the
                        // previous hit; lastTag moves on every hit, so a run of hits counts once.
                        // The scan covers all bars before the anchor.
                        if (i - lastTag > 20)
                            tags++;

                        lastTag = i;
                    }
                }

                if (tags < 2)
                    continue;

                best = cand;
            }

            return best;
        }

        /// <summary>
        /// Collects pivots from the last 181 bars, at most two per bar.
        /// </summary>
        private static List<DiagonalResistancePoint>
        BuildPoints(IList<CandleData> candles)
        {
            int last = candles.Count - 1;
            int from = Math.Max(0, last - LOOKBACK);

            var res = new List<DiagonalResistancePoint>();

            for (int i = from; i <= last; i++)
            {
                // The last four bars are always included, since their right-hand neighbourhood is
                // incomplete.
                if (IsLocalHigh(candles, i, 3) ||
                    i >= last - 3)
                {
                    res.Add(new DiagonalResistancePoint
                    {
                        Index = i,
                        Date = candles[i].Date,
                        Price = candles[i].High
                    });
                }

                decimal body =
                    Math.Max(candles[i].Open,
                             candles[i].Close);

                // A body top becomes its own point only when it is a local body high at least 1.5%
                // below the wick.
                if (IsLocalBodyHigh(candles, i, 3) &&
                    body < candles[i].High * 0.985m)
                {
                    res.Add(new DiagonalResistancePoint
                    {
                        Index = i,
                        Date = candles[i].Date,
                        Price = body
                    });
                }
            }

            // Index order with the higher price first per bar; Find relies on this for its
            // one-touch-per-bar rule.
            return res
                .OrderBy(p => p.Index)
                .ThenByDescending(p => p.Price)
                .ToList();
        }

        /// <summary>
        /// Equal highs do not disqualify a bar, so a flat top yields several pivots; the window is
        /// cut at the list ends.
        /// </summary>
        private static bool IsLocalHigh(
            IList<CandleData> candles,
            int idx,
            int window)
        {
            for (int i = Math.Max(0, idx - window);
                 i <= Math.Min(candles.Count - 1,
                               idx + window);
                 i++)
            {
                if (i != idx &&
                    candles[i].High > candles[idx].High)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Same test as IsLocalHigh applied to body tops.
        /// </summary>
        private static bool IsLocalBodyHigh(
            IList<CandleData> candles,
            int idx,
            int window)
        {
            decimal self =
                Math.Max(candles[idx].Open,
                         candles[idx].Close);

            for (int i = Math.Max(0, idx - window);
                 i <= Math.Min(candles.Count - 1,
                               idx + window);
                 i++)
            {
                decimal body =
                    Math.Max(candles[i].Open,
                             candles[i].Close);

                if (i != idx && body > self)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The range is clipped to the list; an empty range returns 0, which callers treat as "no
        /// data".
        /// </summary>
        private static decimal MaxHigh(
            IList<CandleData> candles,
            int from,
            int toInclusive)
        {
            decimal m = 0;

            for (int i = Math.Max(0, from);
                 i <= Math.Min(candles.Count - 1,
                               toInclusive);
                 i++)
            {
                if (candles[i].High > m)
                    m = candles[i].High;
            }

            return m;
        }

        /// <summary>
        /// Non-positive lows are ignored; returns 0 when nothing qualifies.
        /// </summary>
        private static decimal MinLow(
            IList<CandleData> candles,
            int from,
            int toInclusive)
        {
            decimal m = 0;

            for (int i = Math.Max(0, from);
                 i <= Math.Min(candles.Count - 1,
                               toInclusive);
                 i++)
            {
                if (candles[i].Low > 0 &&
                    (m == 0 || candles[i].Low < m))
                    m = candles[i].Low;
            }

            return m;
        }
    }
}
