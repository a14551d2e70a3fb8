using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using ScottPlot;
using ScottPlot.Plottables;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;

namespace HEALER
{
    public partial class ucChoochool : DevExpress.XtraEditors.XtraUserControl
    {
        private static string FinanceLine(List<SFinanceInfo> fin, out string axis, out bool 흑자, out bool 흑자성장)
        {
            axis = "재무없음";
            흑자 = false; 흑자성장 = false;
            if (fin == null || fin.Count == 0) return "데이터 없음";
            List<SFinanceInfo> ser(string rpt) => fin
                .Where(f => f.rptType == rpt && f.term == "A" && !f.isEst)
                .OrderBy(f => f.period, StringComparer.Ordinal).ToList();
            // Confirmed annual rows are used, "D" first and otherwise "B". The ordinal sort
            // assumes the period strings sort in time order, so t1 is the latest period and t0 the
            // one before it.
            var an = ser("D"); if (an.Count == 0) an = ser("B");
            if (an.Count == 0) return "연간 확정 데이터 없음";
            var t1 = an[an.Count - 1];
            var t0 = an.Count >= 2 ? an[an.Count - 2] : null;
            // A NaN operating profit counts as not profitable and selects the 정성축 branch.
            bool isProfit = !double.IsNaN(t1.op) && t1.op > 0;
            흑자 = isProfit;
            axis = isProfit ? "정량축" : "정성축";
            string s;
            if (isProfit)
            {
                흑자성장 = t0 != null && !double.IsNaN(t0.op) && t0.op > 0 && t1.op > t0.op;
                s = $"({t1.period}) 매출 {FmtAmt(t1.sales)}";
                if (t0 != null) { var sy = Pct(t1.sales, t0.sales); if (sy != "") s += $" ({sy})"; }
                s += $", 영업익 {FmtAmt(t1.op)}";
                // When the previous operating profit is zero or negative, "흑전" is shown instead of
                // a ratio. A ratio against a base that is not positive would be meaningless or
                // have its sign flipped.
                if (t0 != null && !double.IsNaN(t0.op) && t0.op <= 0) s += " 흑전";
                else if (t0 != null) { var oy = Pct(t1.op, t0.op); if (oy != "") s += $" ({oy})"; }
                if (!double.IsNaN(t1.roe)) s += $", ROE {t1.roe:N1}%";
            }
            else
            {
                s = $"적자 ({t1.period} 영업손실 {FmtAmt(t1.op)}";
                if (!double.IsNaN(t1.roe)) s += $", ROE {t1.roe:N1}%";
                s += ") — 실적축 명분 없음";
            }
            var est = fin.Where(f => f.isEst && f.term == "A" && f.rptType == "D")
                         .OrderBy(f => f.period, StringComparer.Ordinal).LastOrDefault()
                     ?? fin.Where(f => f.isEst && f.term == "A")
                           .OrderBy(f => f.period, StringComparer.Ordinal).LastOrDefault();
            if (est != null)
            {
                bool plausible = !double.IsNaN(est.sales) && !double.IsNaN(t1.sales) && t1.sales > 0
                    && est.sales <= t1.sales * 1.8
                    && (double.IsNaN(est.op) || double.IsNaN(t1.op) || t1.op <= 0 || est.op <= t1.op * 3);
                s += plausible ? $" / {est.period}E 전망 영업익 {FmtAmt(est.op)}"
                               : $" / {est.period}E 전망 비현실적(제외)";
            }
            return s;
        }

        private static string FmtAmt(double v)
        {
            if (double.IsNaN(v)) return "-";
            // Amounts are in 억. Example: 12,345 gives "1.2조" and -15,000 gives "-1.5조"; below
            // 10,000 the amount stays in 억.
            if (Math.Abs(v) >= 10000) return (v / 10000.0).ToString("N1") + "조";
            return v.ToString("N0") + "억";
        }

        private static string Pct(double cur, double prev)
        {
            if (double.IsNaN(cur) || double.IsNaN(prev) || prev == 0) return "";
            // Example: cur 120 and prev 100 give "YoY +20.0%".
            return "YoY " + ((cur / prev - 1) * 100).ToString("+0.0;-0.0") + "%";
        }

        /// <summary>스냅샷 회차 식별 번호 — 단조증가(호출때마다 +1 보장).
        /// 밀리초 해상도 정수만 쓰면 같은 밀리초 안 두 호출이 동일값이 되므로 이전값 이하면 +1.
        /// 전 전시판(일봉낙폭·분봉턴·특정일자) 회차번호 생성부는 이것만 호출한다.</summary>
        internal static string 새회차번호()
        {
            lock (_회차번호락)
            {
                long v = long.Parse(DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                // The clock alone can repeat a value within one millisecond or go backwards. After
                // the first such clash, the returned number runs ahead of the clock, which keeps
                // it strictly increasing.
                if (v <= _회차번호이전) v = _회차번호이전 + 1;
                _회차번호이전 = v;
                return v.ToString();
            }
        }

        // ════════════════════════════════════════
        // LLM 검수 — 게이트 / 표시 문구 / 큐 / 판정 수신
        // ════════════════════════════════════════

        private bool 검수게이트ON => GlobalSetting.LlmReviewChecked;

        private static string 검수표시문구(검수판정 판정)
        {
            if (!판정.통과) return "불합격";
            return string.IsNullOrEmpty(판정.신뢰도) ? "합격" : "합격·" + 판정.신뢰도;
        }

        /// <summary>자정 경계: 날짜 바뀌면 전 회차 큐/캐시/이력 리셋(다음 장 오염 방지).</summary>
        private void 검수날짜경계확인()
        {
            if (_검수상태날짜 == DateTime.Today) return;
            lock (_검수락)
            {
                // The date is reset together with the queue, the history and the last-verdict
                // time. The timeout check after midnight then treats the reviewer as silent until
                // a verdict arrives.
                _검수상태날짜 = DateTime.Today;
                _검수큐.Clear(); _검수회차이력.Clear();
                _검수캐시DAY.Clear(); _검수캐시MIN.Clear();
                _마지막판정도착 = DateTime.MinValue;
            }
        }

        /// <summary>일봉 회차(오늘/어제) — 캐시 hit(합격)은 즉시 표시, 불합격캐시+라벨동일은 재검수 안 함, 나머지 큐 등록.</summary>
        private List<ViewItem> 검수분류_일봉(string 회차번호, bool 어제기준, List<ViewItem> mainPend, List<ViewItem> prePend, bool 자동런)
        {
            var 즉시표시 = new List<ViewItem>();
            var 대기항목 = new List<검수대상항목>();
            var now = DateTime.Now;
            lock (_검수락)
            {
                _검수큐.TryGetValue("DAY", out var 기존);
                foreach (var it in mainPend)
                {
                    if (_검수캐시DAY.TryGetValue(it.종목코드, out var 기록))
                    {
                        if (기록.통과) { it.검수 = 검수표시문구(기록.판정); 즉시표시.Add(it); continue; }
                        // A failed verdict is reused only while the label is unchanged. A new
                        // label for the same code sends it back to review.
                        if (기록.라벨 == it.라벨) continue; // 불합격 + 동일 라벨 — 재검수·재표시 안 함
                    }
                    var 등록 = now;
                    var old = 기존?.대상.Find(x => x.Item.종목코드 == it.종목코드);
                    // Keep the first queue time across rounds. If it were reset, a fresh round
                    // arriving before the timeout would restart the wait, and the breaker would
                    // never fire.
                    if (old != null) 등록 = old.등록시각; // 누적 회차는 최초 등록시각 유지
                    대기항목.Add(new 검수대상항목 { Item = it, 등록시각 = 등록, 자동런 = 자동런 });
                }
                var 회차 = new 검수회차정보
                {
                    회차번호 = 회차번호, 종류 = 어제기준 ? "어제" : "오늘", 생성시각 = now, 대상 = 대기항목,
                };
                if (prePend != null) 회차.예비참고 = new List<ViewItem>(prePend);
                // One round per group. This round replaces the previous DAY round, and codes
                // absent from mainPend drop out of the queue.
                if (대기항목.Count > 0) _검수큐["DAY"] = 회차; else _검수큐.Remove("DAY");
                _검수회차이력[회차번호] = "DAY";
            }
            if (대기항목.Count > 0 || 즉시표시.Count > 0)
                MyLog.AddLogMM($"[LLM검수] 회차 {회차번호}({(어제기준 ? "어제" : "오늘")}) 검수대기 {대기항목.Count} · 캐시합격 표시 {즉시표시.Count}");
            return 즉시표시;
        }

        /// <summary>분봉 회차 — 대기목록 전체를 검수큐에 넣는다(합격만 표시 규칙, 회차번호 키 MIN).</summary>
        private void 검수큐등록_분봉(string 회차번호, List<ViewItem> 대기목록)
        {
            if (대기목록 == null) 대기목록 = new List<ViewItem>();
            if (!검수게이트ON)
            {
                // With the gate off, items are shown directly as 무검수 and nothing is queued.
                foreach (var it in 대기목록) { it.검수 = "무검수"; 그리드업서트(listViewMin, it, _roundMinCodes); }
                if (대기목록.Count > 0) { 분봉저항선맵재구축(); lblCount_MIn.Text = listViewMin.Count.ToString("#,0"); }
                return;
            }
            var now = DateTime.Now; var 대기항목 = new List<검수대상항목>();
            lock (_검수락)
            {
                _검수큐.TryGetValue("MIN", out var 기존);
                foreach (var it in 대기목록)
                {
                    var 등록 = now;
                    var old = 기존?.대상.Find(x => x.Item.종목코드 == it.종목코드);
                    if (old != null) 등록 = old.등록시각;
                    대기항목.Add(new 검수대상항목 { Item = it, 등록시각 = 등록, 자동런 = true });
                }
                var 회차 = new 검수회차정보 { 회차번호 = 회차번호, 종류 = "분봉", 생성시각 = now, 대상 = 대기항목 };
                if (대기항목.Count > 0) _검수큐["MIN"] = 회차; else _검수큐.Remove("MIN");
                _검수회차이력[회차번호] = "MIN";
            }
            if (대기항목.Count > 0) MyLog.AddLogMM($"[LLM검수] 분봉 회차 {회차번호} 검수대기 {대기항목.Count}");
            검수카운트라벨갱신();
        }

        /// <summary>특정일자 런 — 수동 단발(자동런 false). 기준일을 회차에 실어 TEST 키로 검수큐에 등록한다.</summary>
        private void 검수큐등록_특정일자(string 회차번호, DateTime 기준일, List<ViewItem> 대기목록, List<ViewItem> 예비류)
        {
            var now = DateTime.Now;
            lock (_검수락)
            {
                var 대기항목 = new List<검수대상항목>();
                foreach (var it in 대기목록)
                    대기항목.Add(new 검수대상항목 { Item = it, 등록시각 = now, 자동런 = false });
                var 회차 = new 검수회차정보
                {
                    회차번호 = 회차번호, 종류 = "특정일자", 생성시각 = now,
                    기준일 = 기준일.ToString("yyyy-MM-dd"), 대상 = 대기항목,
                };
                if (예비류 != null) 회차.예비참고 = new List<ViewItem>(예비류);
                if (대기항목.Count > 0) _검수큐["TEST"] = 회차; else _검수큐.Remove("TEST");
                _검수회차이력[회차번호] = "TEST";
            }
            MyLog.AddLogMM($"[LLM검수] 특정일자({기준일:yyyy-MM-dd}) 회차 {회차번호} 검수대기 {대기목록.Count}");
        }

        /// <summary>/pending_reviews 응답 JSON — 검수대상(판정 제출 대상)만. 예비참고는 같은 회차의 근접권이나 제출 금지(note 명시).</summary>
        private string 미검수JSON조립()
        {
            var sb = new StringBuilder(8192);
            sb.Append("{\"gate_on\":").Append(검수게이트ON ? "true" : "false")
              .Append(",\"generated_at\":\"").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append('"')
              .Append(",\"timeout_sec\":").Append(Math.Max(10, GlobalSetting.LlmReviewTimeoutSec))
              .Append(",\"rounds\":[");
            lock (_검수락)
            {
                bool 첫 = true;
                foreach (var kv in _검수큐)
                {
                    var 회차 = kv.Value;
                    // A round can become empty as its verdicts arrive, and is then left out of the
                    // output.
                    if (회차.대상.Count == 0) continue;
                    if (!첫) sb.Append(','); 첫 = false;
                    sb.Append("{\"round_id\":\"").Append(회차.회차번호).Append('"')
                      .Append(",\"kind\":\"").Append(SnapshotServer.J(회차.종류)).Append('"')
                      .Append(",\"created_at\":\"").Append(회차.생성시각.ToString("yyyy-MM-dd HH:mm:ss")).Append('"');
                    if (회차.기준일 != null) sb.Append(",\"기준일\":\"").Append(회차.기준일).Append('"');
                    sb.Append(",\"검수대상\":[");
                    for (int i = 0; i < 회차.대상.Count; i++)
                    {
                        var 대 = 회차.대상[i]; var it = 대.Item;
                        if (i > 0) sb.Append(',');
                        sb.Append("{\"code\":\"").Append(SnapshotServer.J(it.종목코드)).Append('"')
                          .Append(",\"name\":\"").Append(SnapshotServer.J(it.종목명)).Append('"')
                          .Append(",\"label\":\"").Append(SnapshotServer.J(it.라벨)).Append('"')
                          .Append(",\"저항선\":").Append(it.저항선)
                          .Append(",\"부합pct\":").Append(SnapNum(it.부합))
                          .Append(",\"queued_at\":\"").Append(대.등록시각.ToString("HH:mm:ss")).Append('"');
                        // 종목 컨텍스트(현재가·등락률·시총)
                        if (!string.IsNullOrEmpty(it.종목코드) && GlobalValue.jmDic.TryGetValue(it.종목코드, out var jmq) && jmq != null)
                        {
                            // The 현재가U price is preferred when it is positive.
                            double pq = jmq.현재가U > 0 ? jmq.현재가U : jmq.현재가;
                            sb.Append(",\"현재가\":").Append(SnapNum(pq))
                              .Append(",\"등락률\":").Append(SnapNum(jmq.등락률))
                              .Append(",\"시가총액_억\":").Append(SnapNum(Math.Round(jmq.시가총액 / 1e8, 1)));
                        }
                        sb.Append('}');
                    }
                    sb.Append("],\"예비참고\":[");
                    for (int i = 0; i < 회차.예비참고.Count; i++)
                    {
                        var it = 회차.예비참고[i];
                        if (i > 0) sb.Append(',');
                        sb.Append("{\"code\":\"").Append(SnapshotServer.J(it.종목코드)).Append('"')
                          .Append(",\"name\":\"").Append(SnapshotServer.J(it.종목명)).Append('"')
                          .Append(",\"label\":\"").Append(SnapshotServer.J(it.라벨)).Append('"')
                          .Append(",\"저항선\":").Append(it.저항선)
                          .Append(",\"거리pct\":").Append(SnapNum(it.거리))
                          .Append('}');
                    }
                    sb.Append("]}");
                }
            }
            sb.Append("],\"note\":\"검수대상만 판정 제출(예비참고는 회차 맥락용 — 제출 금지). 종목별 즉시 POST /review: ")
              .Append("{round_id,code,통과(합격|불합격),저항선가격,파형명,상방매물,공방흐름,신뢰도(상|중|하),판정이유} 전부 스트링. ")
              .Append("분봉 회차 봉 데이터=/minbars?code=, 일봉 명분·체크7항=/myungbun?code=&label=.\"}");
            return sb.ToString();
        }

        /// <summary>POST /review 수신 — 엔진 스레드. (status, body) 반환.</summary>
        private (int status, string body) 판정접수(string bodyJson)
        {
            Dictionary<string, object> map;
            try
            {
                var jser = new System.Web.Script.Serialization.JavaScriptSerializer();
                map = jser.Deserialize<Dictionary<string, object>>(bodyJson ?? "");
            }
            catch (Exception e) { return (400, "{\"error\":\"JSON 파싱 실패: " + SnapshotServer.J(e.Message) + "\"}"); }
            if (map == null) return (400, "{\"error\":\"빈 본문\"}");
            // snake_case 표준 + 하위호환 한글 키
            string fld(params string[] ks)
            {
                foreach (var k in ks)
                    if (map.TryGetValue(k, out var v) && v != null)
                    {
                        // Non-string JSON values such as numbers are accepted through ToString.
                        // The first non-empty key wins.
                        var sv = v as string ?? v.ToString();
                        if (sv.Length > 0) return sv;
                    }
                return "";
            }
            string round_id = fld("round_id", "회차번호");
            string code = fld("code", "종목코드");
            string 통과 = fld("통과");
            if (round_id.Length == 0 || code.Length == 0) return (400, "{\"error\":\"round_id·code 필수\"}");
            if (통과 != "합격" && 통과 != "불합격") return (400, "{\"error\":\"통과 는 '합격' 또는 '불합격' 만 허용\"}");
            var 판정 = new 검수판정
            {
                통과여부 = 통과,
                저항선가격 = fld("저항선가격"),
                파형명 = fld("파형명"),
                상방매물 = fld("상방매물"),
                공방흐름 = fld("공방흐름"),
                신뢰도 = fld("신뢰도"),
                판정이유 = fld("판정이유"),
                시각 = DateTime.Now,
            };
            string 그룹 = null; 검수회차정보 회차 = null; 검수대상항목 항목 = null;
            lock (_검수락)
            {
                // 1) 미해결 회차 — (회차, 종목) 짝이 맞는 대기 항목만 처리
                foreach (var kv in _검수큐)
                {
                    var 대 = kv.Value.대상.Find(x => x.Item.종목코드 == code);
                    // A verdict also matches when its round_id names an older round of the same
                    // group. Each new round replaces the queue entry for its group, so only the
                    // history map ties a superseded round_id to the items still pending.
                    if (대 != null && (kv.Value.회차번호 == round_id
                        || (_검수회차이력.TryGetValue(round_id, out var g2) && g2 == kv.Key)))
                    {
                        그룹 = kv.Key; 회차 = kv.Value; 항목 = 대;
                        // The item is removed under the lock before the UI is updated. That way a
                        // timeout release that runs in between can no longer show this item as
                        // 무검수.
                        kv.Value.대상.Remove(대); // 표시 상태(합격)는 즉시 전환 — 이후 타임아웃 해제에서 덮어쓰지 않음
                        break;
                    }
                }
                if (항목 != null) { 검수캐시쓰기(그룹, code, 항목.Item.라벨, 판정); _마지막판정도착 = DateTime.Now; }
                else
                {
                    // 2) 큐에서 이미 빠진 종목 — 지각 도착(타임아웃 해제·해제 후): 캐시만 갱신, 다음 회차부터 반영(자동 재표시 없음). 이력에 없는 회차번호 → 404.
                    if (_검수회차이력.TryGetValue(round_id, out var g3))
                    {
                        검수캐시쓰기(g3, code, fld("label"), 판정);
                        _마지막판정도착 = DateTime.Now; 그룹 = g3;
                    }
                    else return (404, "{\"error\":\"회차번호 미상 — pending_reviews 재조회 후 제출(힐러 재시작 시 큐 리셋)\"}");
                }
            }
            검수원장기록(round_id, 그룹, code, 항목 != null ? 항목.Item.종목명 : fld("name"), 항목 != null ? 항목.Item.라벨 : fld("label"), 판정);
            if (항목 == null)
                return (200, "{\"ok\":true,\"applied\":\"cache_only\",\"note\":\"대기 항목 없음(이미 처리·신호 소멸·해제 후) — 캐시 기록, 다음 회차 반영\"}");
            try
            {
                var r변 = 회차;
                var i변 = 항목;
                var g변 = 그룹;
                // This runs on the engine thread, so the UI work is posted to the control's
                // thread. If the handle goes away between the check and the call, the exception is
                // swallowed. The verdict is already cached and logged.
                if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => 판정적용UI(g변, r변, i변, 판정)));
            }
            catch { }
            return (200, "{\"ok\":true,\"applied\":\"" + (판정.통과 ? "display" : "hidden") + "\",\"code\":\"" + SnapshotServer.J(code) + "\"}");
        }

        private void 검수캐시쓰기(string 그룹, string code, string 라벨, 검수판정 판정)
        {
            // TEST has no cache, so verdicts from a 특정일자 run are never reused.
            var cache = 그룹 == "DAY" ? _검수캐시DAY : (그룹 == "MIN" ? _검수캐시MIN : null);
            if (cache == null) return;
            cache[code] = new 검수기록 { 통과 = 판정.통과, 라벨 = 라벨 ?? "", 판정 = 판정 };
        }

        private void 판정적용UI(string 그룹, 검수회차정보 회차, 검수대상항목 항목, 검수판정 판정)
        {
            try
            {
                if (판정.통과)
                {
                    var it = 항목.Item; it.검수 = 검수표시문구(판정);
                    검수표시추가(그룹, it);
                    검수합격알림(회차.종류, it);
                }
                // 불합격: 표시 안 함
                검수카운트라벨갱신();
            }
            catch (Exception e) { try { MyLog.WriteNetLog("[LLM검수] 판정 적용 예외: " + e); } catch { } }
        }

        private void 검수표시추가(string 그룹, ViewItem it)
        {
            // A new empty set is passed rather than _roundMinCodes.
            var _만료 = new HashSet<string>();
            if (그룹 == "MIN") { 그리드업서트(listViewMin, it, _만료); 분봉저항선맵재구축(); return; }
            if (그룹 == "TEST") { 특정일자재적재(new List<ViewItem> { it }); return; }
            그리드업서트(listView, it, _만료);
        }

        /// <summary>특정일자 그리드 재적재 — 기존 목록 순서 + 추가분을 합쳐 특정일자라벨순위로 stable 정렬한 뒤 다시 채운다.</summary>
        private void 특정일자재적재(List<ViewItem> 추가)
        {
            var 병합 = new List<ViewItem>(listViewTest.Count + 추가.Count);
            foreach (var v in listViewTest) 병합.Add(v);
            병합.AddRange(추가);
            // OrderBy is stable. Items of equal rank keep the grid's order, with the new ones
            // after the old ones.
            var 정렬 = 병합.OrderBy(v => 특정일자라벨순위(v.라벨)).ToList();
            // List events are muted while refilling, so bound views get one ResetBindings instead
            // of one event per Add.
            listViewTest.RaiseListChangedEvents = false;
            listViewTest.Clear();
            foreach (var e in 정렬) listViewTest.Add(e);
            listViewTest.RaiseListChangedEvents = true;
            listViewTest.ResetBindings();
        }

        /// <summary>합격 표시 시점 알림(특정일자 제외). 중복 억제: 종목당 1시간에 1번(일봉=추출이력, 분봉=개별종목분봉이력).</summary>
        private void 검수합격알림(string 종류, ViewItem it)
        {
            if (종류 == "특정일자") return; // 힐러 내부 전용 — 알림·텔레그램 송출 안 함
            var now = DateTime.Now;
            if (종류 == "분봉")
            {
                // Suppression holds only within the same calendar day. A pass at 23:30 does not
                // silence another one at 00:10.
                if (_extractHistoryMin.TryGetValue(it.종목코드, out var lp) && lp.Date == now.Date && (now - lp) < TimeSpan.FromHours(1)) return;
                // The time is recorded even when sound is off or the label is 수평유지, so the
                // one-hour window still starts.
                _extractHistoryMin[it.종목코드] = now;
                if (chkSound_Min.Checked && it.라벨 != "수평유지") MyTts.Speak("분봉 검수합격, " + it.종목명 + " " + it.라벨);
                return;
            }
            // Labels that are not allowed return before the history is written, so they never
            // start a suppression window.
            if (!알림부류허용(it.라벨)) return; // 일봉: 라벨별 정책
            if (_extractHistory.TryGetValue(it.종목코드, out var lh) && lh.Date == now.Date && (now - lh) < TimeSpan.FromHours(1)) return;
            // Only 오늘 rounds record the time. 어제 passes can be suppressed by an earlier 오늘 entry
            // but never start a window of their own.
            if (종류 == "오늘") _extractHistory[it.종목코드] = now;
            if (chkSound.Checked) MyTts.Speak("검수합격, " + it.종목명 + " " + it.라벨);
            if (종류 == "오늘" && GlobalSetting.TelegramExtractSend && TelegramClient.HasConfig)
            {
                string pr = it.저항선 > 0 ? it.저항선.ToString("#,0") : "-";
                TelegramClient.SendMessageFireAndForget(now.ToString("yyMMdd HH:mm:ss") + " 검수합격\n" + it.종목명 + " · " + it.라벨 + " · " + pr);
            }
        }

        /// <summary>타임아웃 브레이커 — 가장 오래된 대기분이 LlmReviewTimeoutSec을 넘고 그동안 판정 도착도 없으면 전량 무검수 해제 + 체크 자동 OFF.
        /// OFF 복귀는 사람이 인지하고 다시 켜야 함.</summary>
        private void LlmReviewTimer_Tick(object sender, EventArgs e)
        {
            // This runs before the gate check, so the midnight reset also happens while review is
            // off.
            검수날짜경계확인();
            if (!검수게이트ON) return;
            // Settings below 10 seconds are raised to 10.
            int 초 = Math.Max(10, GlobalSetting.LlmReviewTimeoutSec);
            var now = DateTime.Now;
            bool 발동;
            lock (_검수락)
            {
                DateTime 최초 = DateTime.MaxValue;
                foreach (var kv in _검수큐)
                    foreach (var 대 in kv.Value.대상)
                        if (대.등록시각 < 최초) 최초 = 대.등록시각;
                if (최초 == DateTime.MaxValue) return;
                bool 오래됨 = (now - 최초).TotalSeconds > 초;
                bool 판정침묵 = _마지막판정도착 == DateTime.MinValue || (now - _마지막판정도착).TotalSeconds > 초;
                // Both conditions must hold. Example with a 60 s timeout: the oldest item was
                // queued 90 s ago, but the last verdict came 30 s ago, so nothing is released. A
                // reviewer that is still answering keeps the gate open.
                발동 = 오래됨 && 판정침묵;
            }
            if (!발동) return;
            MyLog.AddLogMM($"[LLM검수] 타임아웃({초}초) — 대기 전량 무검수 해제 + 체크 자동 OFF(사용자 확정 브레이커)");
            검수전체해제($"타임아웃 {초}초");
            chkLlmReview.Checked = false;
        }

        /// <summary>대기 전량 무검수 해제 — 그리드 표시 + 텔레그램 1통 + "LLM검수 해제" TTS 1회.</summary>
        private void 검수전체해제(string 사유)
        {
            var 전체 = new List<(string 그룹, 검수회차정보 회차, 검수대상항목 항목)>();
            DateTime now; bool 분봉트리거 = false;
            List<ViewItem> 특정일자추가 = new List<ViewItem>();
            lock (_검수락)
            {
                foreach (var kv in _검수큐)
                    foreach (var 대 in kv.Value.대상)
                        전체.Add((kv.Key, kv.Value, 대));
                // The queue is copied and emptied under the lock, and the grids are touched
                // outside it. A verdict for one of these items that arrives later finds no pending
                // entry. Its round is still in the history, so it takes the cache-only path.
                _검수큐.Clear();
            }
            if (전체.Count == 0) { 검수카운트라벨갱신(); return; }
            now = DateTime.Now;
            var 일봉표시 = new List<ViewItem>();
            foreach (var (그룹, 회차, 항목) in 전체)
            {
                var it = 항목.Item; it.검수 = "무검수";
                if (그룹 == "TEST") { 특정일자추가.Add(it); continue; } // 힐러 내부 전용 표시(알림·텔레그램 없이)
                var _만료 = new HashSet<string>();
                // Released items are written into the alert history, so a pass for the same code
                // within the hour stays silent.
                if (그룹 == "MIN") { 그리드업서트(listViewMin, it, _만료); _extractHistoryMin[it.종목코드] = now; 분봉트리거 = true; continue; }
                그리드업서트(listView, it, _만료);
                if (회차.종류 == "오늘") { 일봉표시.Add(it); _extractHistory[it.종목코드] = now; }
            }
            if (특정일자추가.Count > 0) 특정일자재적재(특정일자추가);
            if (분봉트리거) 분봉저항선맵재구축();
            // 텔레그램: 알림부류허용 라벨만 목록에 싣는다
            var 알림감 = 일봉표시.Where(v => 알림부류허용(v.라벨)).ToList();
            // This release message is sent when either Telegram setting is on. A single pass alert
            // needs TelegramExtractSend.
            if (GlobalSetting.TelegramExtractSend || GlobalSetting.TelegramExtractAuto)
            {
                if (TelegramClient.HasConfig)
                {
                    var sb = new StringBuilder();
                    sb.Append("⚠ LLM검수 해제(").Append(사유).Append(") ").AppendLine(now.ToString("yyMMdd HH:mm:ss"));
                    // The count covers every released item, including MIN, TEST and 어제 items that
                    // are not listed below.
                    sb.Append("무검수 표시 ").Append(전체.Count).AppendLine("종목");
                    // At most 40 names are listed, and the rest are summarised as a count.
                    for (int i = 0; i < 알림감.Count && i < 40; i++)
                    {
                        var v = 알림감[i];
                        string pr = v.저항선 > 0 ? v.저항선.ToString("#,0") : "-";
                        sb.Append(v.종목명).Append(" · ").Append(v.라벨).Append(" · ").AppendLine(pr);
                    }
                    if (알림감.Count > 40) sb.Append("…외 ").Append(알림감.Count - 40).AppendLine("종목");
                    TelegramClient.SendMessageFireAndForget(sb.ToString());
                }
            }
            if (chkSound.Checked)
            {
                var 이름 = new StringBuilder("엘엘엠 검수 해제, ");
                int n = 0;
                foreach (var (_, _, 항목) in 전체)
                {
                    var it = 항목.Item;
                    // Speech reads at most 10 names from all groups.
                    if (n >= 10) break;
                    if (n > 0) 이름.Append(", ");
                    이름.Append(it.종목명).Append(' ').Append(it.라벨);
                    n++;
                }
                if (전체.Count > 10) 이름.Append(" 외 ").Append(전체.Count - 10).Append("종목");
                MyTts.Speak(이름.ToString());
            }
            검수원장해제기록(사유, 전체.Count);
            검수카운트라벨갱신();
            MyLog.AddLogMM($"[LLM검수] 해제({사유}) — 무검수 표시 {전체.Count}종목");
        }
    }
}
