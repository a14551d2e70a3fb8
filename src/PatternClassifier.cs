using System;
using System.Collections.Generic;
using System.Linq;

namespace HEALER
{
    /// <summary>
    /// 차트 패턴 판정 — 수평 저항(스윙 고점 군집)과 사선 저항(DiagonalResistanceDetector)으로
    /// 오늘 봉의 라벨을 정한다. 신호: 수평돌파·이중돌파·수평걸침·지지걸침·사선돌파·사선걸침,
    /// 예비: 돌파유지·수평·사선선아래·신고가랠리, 해당 없음: 제외.
    /// </summary>
    public static class PatternClassifier
    {
        private const decimal 군집폭 = 0.015m;     // 같은 저항으로 보는 고점 간 거리(±1.5%)
        private const int 유지봉수 = 5;            // 돌파 후 "돌파유지/지지걸침"으로 보는 최근 봉 수

        /// <summary>
        /// 템플릿 근접 선별 — 최근 lookback 봉에서 저점 대비 고점이 minRally배 이상 오른 적이 있고
        /// (1.05 = 5% 이상 랠리), 오늘 종가가 그 고점에서 랠리폭 안쪽(고점/minRally 이상)에 있으면 true.
        /// includeToday = false 이면 오늘 봉은 고점 계산에서 뺀다.
        /// </summary>
        public static bool NearResistanceScreen(List<CandleData> c, int lookback, decimal minRally, bool includeToday)
        {
            if (c.Count < 20) return false;
            int n = c.Count, from = Math.Max(0, n - lookback), to = includeToday ? n - 1 : n - 2;
            int hiIdx = from;
            for (int i = from; i <= to; i++) if (c[i].High > c[hiIdx].High) hiIdx = i;
            decimal hi = c[hiIdx].High, lo = 0;
            // 랠리의 출발점 = 고점 이전 구간의 최저가
            for (int i = from; i <= hiIdx; i++) if (c[i].Low > 0 && (lo == 0 || c[i].Low < lo)) lo = c[i].Low;
            if (hi <= 0 || lo <= 0 || hi < lo * minRally) return false;
            return c[n - 1].Close * minRally >= hi;
        }

        /// <summary>오늘(마지막 봉) 기준 패턴 판정. 항상 null 아닌 결과를 돌려준다.</summary>
        public static JudgeResult Classify(List<CandleData> c)
        {
            if (c.Count < 20) return new JudgeResult { Label = "제외", Family = PatternFamily.제외, Note = "봉부족" };
            int n = c.Count;
            CandleData today = c[n - 1], prev = c[n - 2];
            var hist = c.GetRange(0, n - 1);
            decimal 이전최고 = hist.Max(x => x.High);

            ClusterCandidate lv = 수평저항(hist, today.Close);
            DiagonalResistanceResult dg = DiagonalResistanceDetector.Find(c);

            JudgeResult h = null;
            if (lv != null)
            {
                decimal L = (decimal)lv.Level;
                h = new JudgeResult { Family = PatternFamily.수평, Resistance = L, Note = $"{(L >= 이전최고 * (1 - 군집폭) ? "신고가" : "매물대")} 터치{lv.Touches}" };
                if (today.Close > L && prev.Close <= L)
                    h.Label = dg != null && dg.State == DiagonalResistanceState.Breakout ? "이중돌파" : "수평돌파";
                else if (today.Close <= L && today.High >= L * (1 - 군집폭 / 3))
                    h.Label = "수평걸침";
                else if (today.Close > L)
                    h.Label = today.Low <= L * (1 + 군집폭 / 1.5m) ? "지지걸침" : "돌파유지";
                else
                    h.Label = "수평";
                // 돌파 봉이 윗꼬리가 몸통보다 길고 봉 길이의 절반 이상이면 형태 강등
                decimal range = today.High - today.Low, upper = today.High - Math.Max(today.Open, today.Close);
                if (h.Label.Contains("돌파") && range > 0 && upper * 2 >= range && upper > Math.Abs(today.Close - today.Open))
                {
                    h.Demote = true;
                    h.Shape = "윗꼬리";
                }
                if (h.Label != "수평" && h.Label != "돌파유지") return h;
            }

            if (dg != null && dg.Anchors != null && dg.Anchors.Count >= 2)
            {
                var a1 = dg.Anchors[0];
                var a2 = dg.Anchors[dg.Anchors.Count - 1];
                string lab = dg.State == DiagonalResistanceState.Breakout ? "사선돌파"
                           : dg.State == DiagonalResistanceState.Touch ? "사선걸침" : "사선선아래";
                // 수평 예비 판정이 있으면 사선 신호만 앞세운다
                if (h == null || lab != "사선선아래")
                    return new JudgeResult
                    {
                        Label = lab, Family = PatternFamily.사선, Resistance = dg.LineToday,
                        Note = $"사선 터치{dg.Touches} 위반{dg.Violations}",
                        DiagDate1 = a1.Date, DiagPrice1 = a1.Price, DiagDate2 = a2.Date, DiagPrice2 = a2.Price
                    };
            }
            if (h != null) return h;

            if (today.Close > 이전최고)
                return new JudgeResult { Label = "신고가랠리", Family = PatternFamily.기타, Resistance = 이전최고, Note = "신고가 돌파(저항 군집 없음)" };
            return new JudgeResult { Label = "제외", Family = PatternFamily.제외, Note = "저항 없음" };
        }

        /// <summary>
        /// 수평 저항 — 스윙 고점을 ±1.5% 군집으로 묶어 두 번 이상(떨어진 국면) 닿고, 최근 유지봉수 이전에는
        /// 종가가 위로 뚫지 않은 수준 중 점수(터치·국면, 종가와 가까움)가 가장 높은 것.
        /// </summary>
        private static ClusterCandidate 수평저항(List<CandleData> hist, decimal close)
        {
            var highs = PivotPointDetector.FindLocalExtrema(hist, 3).Where(p => p.Kind == PivotKind.High).ToList();
            ClusterCandidate best = null;
            foreach (var p in highs)
            {
                var mem = highs.Where(q => Math.Abs(q.Price / p.Price - 1m) <= 군집폭).ToList();
                decimal level = mem.Max(q => q.Price);
                int episodes = 1;
                for (int k = 1; k < mem.Count; k++) if (mem[k].Index - mem[k - 1].Index > 5) episodes++;
                if (mem.Count < 2 || episodes < 2) continue;
                int violations = 0;
                for (int i = mem[0].Index; i < hist.Count - 유지봉수; i++) if (hist[i].Close > level * (1 + 군집폭)) violations++;
                if (violations > 0) continue;
                double dist = Math.Abs((double)(close / level - 1m));
                var cc = new ClusterCandidate
                {
                    Level = (double)level, Source = "pivot", Touches = mem.Count, Episodes = episodes,
                    ClusterSize = mem.Count, CloseDistance = dist, Violations = violations,
                    Score = mem.Count * 10 + episodes * 5 - dist * 200
                };
                if (best == null || cc.Score > best.Score) best = cc;
            }
            return best;
        }
    }
}
