/*
 * Runs the LLM review loop for queued signal items. 미검수JSON조립 serves what is still waiting in
 * _검수큐, and 판정접수 takes posted verdicts and matches them to queued items, removing each match. It
 * records every verdict in the per-group cache and in a daily ledger file, then hands passes to
 * the UI thread, where 판정적용UI adds them to the right grid and raises alerts. LlmReviewTimer_Tick
 * releases everything as 무검수 once items have waited too long with no verdicts arriving. The queue,
 * the round history and the caches are read and written under _검수락, and file appends are
 * serialized by _검수파일락.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace HEALER
{
    public partial class ucChoochool : DevExpress.XtraEditors.XtraUserControl
    {
        /// <summary>GET /pending — 미검수(검수대상) 전량.</summary>
        private string 미검수JSON조립()
        {
            // The JSON is assembled by hand: text taken from items passes through SnapshotServer.J
            // before it is quoted, and numbers go through SnapNum or are appended directly.
            var sb = new StringBuilder(8192);
            sb.Append("{\"gate_on\":").Append(검수게이트ON ? "true" : "false")
              .Append(",\"generated_at\":\"").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append('"')
              .Append(",\"timeout_sec\":").Append(Math.Max(10, GlobalSetting.LlmReviewTimeoutSec))
              .Append(",\"rounds\":[");
            // 판정접수 and 검수전체해제 remove items from the queue under this same lock, so the snapshot
            // cannot change while it is being written.
            lock (_검수락)
            {
                bool first = true;
                foreach (var kv in _검수큐)
                {
                    var 회차 = kv.Value;
                    // A round with no remaining targets is left out entirely, even if it still has
                    // 예비참고 entries; the first flag places the commas only between rounds that are
                    // written.
                    if (회차.대상.Count == 0) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append("{\"round_id\":\"").Append(회차.회차번호).Append('"')
                      .Append(",\"kind\":\"").Append(SnapshotServer.J(회차.종류)).Append('"')
                      .Append(",\"created_at\":\"").Append(회차.생성시각.ToString("yyyy-MM-dd HH:mm:ss")).Append('"');
                    // 기준일 is written only when the round has one, so clients must treat it as
                    // optional.
                    if (회차.기준일 != null) sb.Append(",\"기준일\":\"").Append(회차.기준일).Append('"');
                    sb.Append(",\"검수대상\":[");
                    for (int i = 0; i < 회차.대상.Count; i++)
                    {
                        var 대 = 회차.대상[i];
                        var it = 대.Item;
                        if (i > 0) sb.Append(',');
                        sb.Append("{\"code\":\"").Append(SnapshotServer.J(it.종목코드)).Append('"')
                          .Append(",\"name\":\"").Append(SnapshotServer.J(it.종목명)).Append('"')
                          .Append(",\"label\":\"").Append(SnapshotServer.J(it.라벨)).Append('"')
                          .Append(",\"저항선\":").Append(it.저항선)
                          .Append(",\"부합pct\":").Append(SnapNum(it.부합))
                          .Append(",\"queued_at\":\"").Append(대.등록시각.ToString("HH:mm:ss")).Append('"');
                        JM j;
                        // The live quote fields are added only when the code is found in jmDic;
                        // otherwise the target object has no 현재가, 등락률 or 시가총액_억.
                        if (!string.IsNullOrEmpty(it.종목코드) && GlobalValue.jmDic.TryGetValue(it.종목코드, out j) && j != null)
                        {
                            // 현재가U is used when it is positive, and 현재가 otherwise.
                            double 현재가 = j.현재가U > 0 ? j.현재가U : j.현재가;
                            sb.Append(",\"현재가\":").Append(SnapNum(현재가))
                              .Append(",\"등락률\":").Append(SnapNum(j.등락률))
                              .Append(",\"시가총액_억\":").Append(SnapNum(Math.Round(j.시가총액 / 100_000_000.0, 1)));
                        }
                        sb.Append('}');
                    }
                    // Reference entries carry 거리 instead of 부합 and have no live quote fields; the
                    // note below says they are context only.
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
            // The note tells the client the expected POST body, and its keys match the ones 판정접수
            // reads.
            sb.Append("],\"note\":\"검수대상만 판정 제출(예비참고는 회차 맥락용 — 제출 금지). 종목별 즉시 POST /review: " +
                      "{round_id,code,통과(합격|불합격),저항선가격,파형명,상방매물,공방흐름,신뢰도(상|중|하),판정이유} 전부 스트링. " +
                      "분봉 회차 봉 데이터=/minbars?code=, 일봉 명분·체크7항=/myungbun?code=&label=.\"}");
            return sb.ToString();
        }

        /// <summary>POST /review — 판정 접수. UI 반영은 BeginInvoke.</summary>
        private (int status, string bodyJson) 판정접수(string bodyJson)
        {
            // A null body is parsed as an empty string, and any parse exception becomes a 400
            // response with the message escaped.
            Dictionary<string, object> map;
            try
            {
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                map = ser.Deserialize<Dictionary<string, object>>(bodyJson ?? "");
            }
            catch (Exception ex) { return (400, "{\"error\":\"JSON 파싱 실패: " + SnapshotServer.J(ex.Message) + "\"}"); }
            // A null result from deserialization is rejected as an empty body.
            if (map == null) return (400, "{\"error\":\"빈 본문\"}");

            // 필드 returns the value's ToString, or "" when the key is missing or the value is null,
            // so numbers sent by the client also arrive as text.
            string 필드(string key)
            {
                object v;
                return map.TryGetValue(key, out v) && v != null ? v.ToString() : "";
            }

            // The English keys win; the Korean keys are read only when the English one is empty.
            string roundId = 필드("round_id");
            if (roundId.Length == 0) roundId = 필드("회차번호");
            string code = 필드("code");
            if (code.Length == 0) code = 필드("종목코드");
            var 통과 = 필드("통과");
            if (roundId.Length == 0 || code.Length == 0) return (400, "{\"error\":\"round_id·code 필수\"}");
            // Only the exact strings 합격 and 불합격 are accepted, with no trimming.
            if (통과 != "합격" && 통과 != "불합격") return (400, "{\"error\":\"통과 는 '합격' 또는 '불합격' 만 허용\"}");

            var 판정 = new 검수판정
            {
                통과여부 = 통과,
                저항선가격 = 필드("저항선가격"), 파형명 = 필드("파형명"), 상방매물 = 필드("상방매물"),
                공방흐름 = 필드("공방흐름"), 신뢰도 = 필드("신뢰도"), 판정이유 = 필드("판정이유"),
                시각 = DateTime.Now
            };

            // 회차 식별(그룹 또는 이력) + 대상 매칭 — 타이머와 경합하므로 lock 하에서
            string 그룹 = null; 검수회차정보 회차 = null; 검수대상항목 항목 = null; ViewItem 늦은판정항목 = null;
            // A queued item matches when its code is found in a group whose current round number
            // equals roundId, or whose key the round history maps roundId to. The first match is
            // removed, so repeating the same POST falls through to the late-verdict path.
            lock (_검수락)
            {
                foreach (var kv in _검수큐)
                {
                    var 대 = kv.Value.대상.Find(x => x.Item.종목코드 == code);
                    if (대 == null) continue;
                    if (kv.Value.회차번호 == roundId || (_검수회차이력.TryGetValue(roundId, out var prev) && prev == kv.Key))
                    {
                        그룹 = kv.Key; 회차 = kv.Value; 항목 = 대;
                        kv.Value.대상.Remove(대);
                        break;
                    }
                }
                // Stamping _마지막판정도착 keeps the timer from expiring the queue while verdicts are
                // still arriving.
                if (항목 != null) { 검수캐시쓰기(그룹, code, 항목.Item.라벨, 판정); _마지막판정도착 = DateTime.Now; }
                else if (_검수회차이력.TryGetValue(roundId, out var grp))
                {
                    // 늦은 판정 — POST 본문엔 라벨·종목명이 없으므로 큐(다른 회차)나 해제된 그리드 행에서 찾는다
                    늦은판정항목 = 늦은판정행(grp, code);
                    // In a late verdict the round is known from history but the item is no longer
                    // queued; the cache is still written, with an empty label when 늦은판정행 finds no
                    // row.
                    검수캐시쓰기(grp, code, 늦은판정항목?.라벨, 판정); _마지막판정도착 = DateTime.Now; 그룹 = grp;
                }
                else return (404, "{\"error\":\"회차번호 미상 — /pending 재조회 후 제출(힐러 재시작 시 큐 리셋)\"}");
            }

            // The ledger line is written outside the lock for both matched and late verdicts; when
            // no name was found, 검수원장기록 falls back to the code.
            검수원장기록(roundId, 그룹, code, 항목 != null ? 항목.Item.종목명 : 늦은판정항목?.종목명,
                        항목 != null ? 항목.Item.라벨 : 늦은판정항목?.라벨, 판정);

            // Late verdicts stop here with 200 and cache_only, and change nothing on screen.
            if (항목 == null)
                return (200, "{\"ok\":true,\"applied\":\"cache_only\",\"note\":\"대기 항목 없음(이미 처리·신호 소멸·해제 후) — 캐시 기록, 다음 회차 반영\"}");

            // Copies are taken for the closure that runs later on the UI thread.
            var 화면항목 = 항목; var 화면회차 = 회차;
            var 화면판정 = 판정; var 화면그룹 = 그룹;
            try
            {
                // The UI change is posted to the control's thread only while its handle exists. An
                // exception from BeginInvoke is ignored, so the verdict then survives only in the
                // cache and the ledger.
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke(new Action(() => 판정적용UI(화면그룹, 화면회차, 화면항목, 화면판정)));
            }
            catch { }
            // applied reports display for a pass and hidden for a fail, matching what 판정적용UI does
            // with each.
            return (200, "{\"ok\":true,\"applied\":\"" + (판정.통과 ? "display" : "hidden") + "\",\"code\":\"" + SnapshotServer.J(code) + "\"}");
        }

        // _검수락 하에서 호출 — 같은 그룹의 큐 항목, 없으면 무검수로 해제된 그리드 행(복사본에서)
        private ViewItem 늦은판정행(string 그룹, string code)
        {
            // The same group's queue is checked first, which covers the code queued again under a
            // newer round. The grid is chosen by group: MIN uses listViewMin, TEST uses
            // listViewTest, and any other uses listView. Exceptions while reading the grid yield
            // null.
            if (_검수큐.TryGetValue(그룹, out var 회)) { var 대 = 회.대상.Find(x => x.Item.종목코드 == code); if (대 != null) return 대.Item; }
            try
            {
                var 목록 = 그룹 == "MIN" ? listViewMin : 그룹 == "TEST" ? listViewTest : listView;
                return 목록.ToList().FirstOrDefault(v => v.종목코드 == code);
            }
            catch { return null; }
        }

        private void 검수캐시쓰기(string 그룹, string code, string 라벨, 검수판정 판정)
        {
            // Only the DAY and MIN groups have caches, so TEST verdicts are not cached.
            Dictionary<string, 검수기록> 캐시 = 그룹 == "DAY" ? _검수캐시DAY
                                              : 그룹 == "MIN" ? _검수캐시MIN
                                              : null;
            if (캐시 == null) return;
            // A newer verdict replaces any earlier record for the same code.
            캐시[code] = new 검수기록 { 통과 = 판정.통과, 라벨 = 라벨 ?? "", 판정 = 판정 };
        }

        /// <summary>UI 스레드 — 합격 판정만 해당 그룹 그리드에 추가·알림, 불합격은 표시하지 않음.</summary>
        private void 판정적용UI(string 그룹, 검수회차정보 회차, 검수대상항목 항목, 검수판정 판정)
        {
            try
            {
                // A fail leaves the grids untouched; only the counts are refreshed.
                if (판정.통과)
                {
                    var it = 항목.Item;
                    it.검수 = 검수표시문구(판정);
                    검수표시추가(그룹, it);
                    검수합격알림(회차.종류, it);
                }

                검수카운트라벨갱신();
            }
            catch (Exception ex) { try { MyLog.WriteNetLog("[LLM검수] 판정 적용 예외: " + ex); } catch { } }
        }

        /// <summary>검수 합격 항목 표시 추가 — MIN=분봉 그리드 + 저항선맵 재구축, TEST=특정일자 재적재, 나머지=오늘 그리드.</summary>
        private void 검수표시추가(string 그룹, ViewItem it)
        {
            // Each call passes a fresh empty set to 그리드업서트.
            var 버림회차코드 = new HashSet<string>();
            if (그룹 == "MIN")
            {
                그리드업서트(listViewMin, it, 버림회차코드);
                // After a minute-grid change, the resistance map is rebuilt from listViewMin.
                분봉저항선맵재구축();
                return;
            }
            if (그룹 == "TEST")
            {
                // TEST items are not upserted; the whole specific-date list is reloaded with the
                // new item merged in.
                특정일자재적재(new List<ViewItem> { it });
                return;
            }
            그리드업서트(listView, it, 버림회차코드);
        }

        /// <summary>특정일자 그리드 재적재 — 기존 항목 + 추가 항목을 라벨순위로 정렬.</summary>
        private void 특정일자재적재(List<ViewItem> 추가)
        {
            // OrderBy is stable, so items with the same rank keep their order, with existing items
            // ahead of the added ones.
            var 전체 = new List<ViewItem>(listViewTest.Count + 추가.Count);
            foreach (var v in listViewTest) 전체.Add(v);
            전체.AddRange(추가);
            var 정렬 = 전체.OrderBy(v => 특정일자라벨순위(v.라벨)).ToList();
            // Change events are suppressed during the clear and refill, and ResetBindings then
            // refreshes the bound grid once.
            listViewTest.RaiseListChangedEvents = false;
            listViewTest.Clear();
            foreach (var v in 정렬) listViewTest.Add(v);
            listViewTest.RaiseListChangedEvents = true;
            listViewTest.ResetBindings();
        }

        // 완파동 합격 통합 알림 — 오늘그리드(listView) 합격 + 분봉/영역돌파(listViewMin) 합격 단일 매핑.
        // 1h dedup — 체크박스 OFF여도 dedup 이력은 갱신. 분봉 사운드=수평유지 제외. 텔레그램=오늘그리드만(분봉·돌파 비전송).
        private void 검수합격알림(string 종류, ViewItem it)
        {
            // 특정일자 rounds return before any dedup history is touched.
            if (종류 == "특정일자") return;   // 특정일자 유의/추천은 회차 합격과 무관 — 알림 범위 밖(원동작 유지)
            DateTime now = DateTime.Now;
            if (종류 == "분봉")
            {
                // Minute alerts are deduplicated: an earlier alert on the same calendar day less
                // than an hour ago suppresses this one. The history is updated before the sound
                // checkbox is checked, so muted alerts still count.
                if (_extractHistoryMin.TryGetValue(it.종목코드, out DateTime dtPrev) && dtPrev.Date == now.Date && (now - dtPrev) < TimeSpan.FromHours(1)) return;
                _extractHistoryMin[it.종목코드] = now;
                if (chkSound_Min.Checked && it.라벨 != "수평유지")
                    MyTts.Speak("분봉 검수합격, " + it.종목명 + " " + it.라벨);
                return;
            }
            // 알림부류 밖 라벨 제외
            if (!알림부류허용(it.라벨)) return;
            // With a previous alert at 09:30, a pass at 10:15 is dropped and one at 10:31 alerts.
            // History is written only for 오늘 rounds, so other kinds are checked against it but
            // never recorded.
            if (_extractHistory.TryGetValue(it.종목코드, out DateTime dt) && dt.Date == now.Date && (now - dt) < TimeSpan.FromHours(1)) return;
            if (종류 == "오늘") _extractHistory[it.종목코드] = now;
            if (chkSound.Checked)
                MyTts.Speak("검수합격, " + it.종목명 + " " + it.라벨);
            // Telegram is sent only for 오늘 rounds, when the send setting is on and the client is
            // configured.
            if (종류 == "오늘" && GlobalSetting.TelegramExtractSend && TelegramClient.HasConfig)
            {
                // The price is shown with thousands separators, or "-" when it is zero or less.
                string 저항 = it.저항선 > 0 ? it.저항선.ToString("#,0") : "-";
                string msg = now.ToString("yyMMdd HH:mm:ss") + " 검수합격\n" + it.종목명 + " · " + it.라벨 + " · " + 저항;
                TelegramClient.SendMessageFireAndForget(msg);
            }
        }

        private void LlmReviewTimer_Tick(object sender, EventArgs e)
        {
            // The date-boundary check runs even while the gate is off.
            검수날짜경계확인();
            if (!검수게이트ON) return;
            int 타임아웃 = Math.Max(10, GlobalSetting.LlmReviewTimeoutSec);
            var now = DateTime.Now;
            bool 만료 = false;
            lock (_검수락)
            {
                // The oldest registration time across every group is found; an empty queue returns
                // at once.
                DateTime 최초등록 = DateTime.MaxValue;
                foreach (var kv in _검수큐)
                    foreach (var 대 in kv.Value.대상)
                        if (대.등록시각 < 최초등록) 최초등록 = 대.등록시각;
                if (최초등록 == DateTime.MaxValue) return;
                bool 대상경과 = (now - 최초등록).TotalSeconds > 타임아웃;
                // Expiry needs both conditions. For example, with a 60-second timeout, an item
                // queued 90 seconds ago and a verdict 30 seconds ago do not expire the queue.
                bool 조용함 = _마지막판정도착 == DateTime.MinValue || (now - _마지막판정도착).TotalSeconds > 타임아웃;
                만료 = 대상경과 && 조용함;
            }
            if (!만료) return;

            // 전량 무검수 해제(텔레그램·TTS 통보) + 검수체크 자동 OFF(사용자 확정 브레이커)
            MyLog.AddLogMM(string.Format("[LLM검수] 타임아웃({0}초) — 대기 전량 무검수 해제 + 체크 자동 OFF(사용자 확정 브레이커)", 타임아웃));
            검수전체해제(string.Format("타임아웃 {0}초", 타임아웃));
            // Unchecking the review box is the automatic breaker that follows a full release.
            chkLlmReview.Checked = false;
        }

        /// <summary>전량 무검수 해제 — 대기 항목을 무검수로 표시해 그리드에 적재.</summary>
        private void 검수전체해제(string 사유)
        {
            // The snapshot is taken and the queue cleared under the lock, and all grid work
            // happens after it; verdicts posted afterwards find no queued item.
            var 꺼낸것 = new List<(string 그룹, 검수회차정보 회차, 검수대상항목 대)>();
            lock (_검수락)
            {
                foreach (var kv in _검수큐)
                    foreach (var 대 in kv.Value.대상)
                        꺼낸것.Add((kv.Key, kv.Value, 대));
                _검수큐.Clear();
            }
            // With nothing released, only the count labels are refreshed.
            if (꺼낸것.Count == 0) { 검수카운트라벨갱신(); return; }
            var now = DateTime.Now;
            bool 분봉변경 = false;
            var 텔압축 = new List<ViewItem>();   // 오늘 회차 항목의 무검수 사후 표시 — 요약 1건
            var 특정항목 = new List<ViewItem>();  // 특정일자 대기 전량 무검수 처리
            foreach (var (그룹, 회차, 대) in 꺼낸것)
            {
                var it = 대.Item;
                // Every released item is marked 무검수, whatever its round type.
                it.검수 = "무검수";   // 무검수 — 회차 타입 무관 동일
                if (그룹 == "TEST")
                {
                    특정항목.Add(it);
                }
                else
                {
                    var 버림회차코드 = new HashSet<string>();
                    // Recording minute history here suppresses pass alerts for these codes within
                    // the next hour.
                    if (그룹 == "MIN") { 그리드업서트(listViewMin, it, 버림회차코드); _extractHistoryMin[it.종목코드] = now; 분봉변경 = true; }
                    else
                    {
                        그리드업서트(listView, it, 버림회차코드);
                        // Only 오늘 rounds feed the Telegram summary and the day dedup history.
                        if (회차.종류 == "오늘") { 텔압축.Add(it); _extractHistory[it.종목코드] = now; }
                    }
                }
            }
            // TEST items are merged in one reload, not one per item.
            if (특정항목.Count > 0) 특정일자재적재(특정항목);
            if (분봉변경) 분봉저항선맵재구축();

            // 텔레그램 — 오늘 회차분만(분봉·돌파 비전송) 무검수 사후표시 1건(압축)
            var 텔대상 = 텔압축.Where(v => 알림부류허용(v.라벨)).ToList();
            // Either the send setting or the auto setting enables this summary.
            if (GlobalSetting.TelegramExtractSend || GlobalSetting.TelegramExtractAuto)
            {
                if (TelegramClient.HasConfig)
                {
                    var msg = new System.Text.StringBuilder();
                    msg.Append("⚠ LLM검수 해제(").Append(사유).Append(") ").AppendLine(now.ToString("yyMMdd HH:mm:ss"));
                    msg.Append("무검수 표시 ").Append(꺼낸것.Count).AppendLine("종목");
                    // At most 40 lines are listed; with 55 eligible items, 40 lines are followed
                    // by "…외 15종목".
                    for (int i = 0; i < 텔대상.Count && i < 40; i++)
                    {
                        var v = 텔대상[i];
                        string 저항 = v.저항선 > 0 ? v.저항선.ToString("#,0") : "-";
                        msg.Append(v.종목명).Append(" · ").Append(v.라벨).Append(" · ").AppendLine(저항);
                    }
                    if (텔대상.Count > 40) msg.Append("…외 ").Append(텔대상.Count - 40).AppendLine("종목");
                    TelegramClient.SendMessageFireAndForget(msg.ToString());
                }
            }

            // Speech names the first 10 released items from any group, then the remaining count.
            if (chkSound.Checked)
            {
                var sb = new System.Text.StringBuilder("엘엘엠 검수 해제, ");
                int idx = 0;
                foreach (var (그룹, 회차, 대) in 꺼낸것)
                {
                    if (idx >= 10) break;
                    if (idx > 0) sb.Append(", ");
                    sb.Append(대.Item.종목명).Append(' ').Append(대.Item.라벨);
                    idx++;
                }
                if (꺼낸것.Count > 10) sb.Append(" 외 ").Append(꺼낸것.Count - 10).Append("종목");
                MyTts.Speak(sb.ToString());
            }

            // The release is logged to the ledger as one summary line with the count.
            검수원장해제기록(사유, 꺼낸것.Count);
            검수카운트라벨갱신();
            MyLog.AddLogMM(string.Format("[LLM검수] 해제({0}) — 무검수 표시 {1}종목", 사유, 꺼낸것.Count));
        }

        private void 검수카운트라벨갱신()
        {
            // Each counter stays 0 when its group key is absent from the queue.
            int 대기DAY = 0, 대기MIN = 0, 대기TEST = 0;
            lock (_검수락)
            {
                foreach (var kv in _검수큐)
                {
                    if (kv.Key == "DAY") 대기DAY = kv.Value.대상.Count;
                    else if (kv.Key == "MIN") 대기MIN = kv.Value.대상.Count;
                    else if (kv.Key == "TEST") 대기TEST = kv.Value.대상.Count;
                }
            }
            // The "#,#" format renders 0 as an empty string, hence the explicit "0" case.
            lblCount.Text = (listView.Count == 0 ? "0" : listView.Count.ToString("#,#")) + (대기DAY > 0 ? string.Format(" 검수{0}", 대기DAY) : "");
            lblCount_MIn.Text = listViewMin.Count.ToString("#,0") + (대기MIN > 0 ? string.Format(" 검수{0}", 대기MIN) : "");
            // The test label is updated only when there are rows or waiting items; otherwise it
            // keeps its previous text.
            if (listViewTest.Count > 0 || 대기TEST > 0)
            {
                int 유의 = 0;
                foreach (var v in listViewTest) if (특정일자신호라벨(v.라벨)) 유의++;
                // Shown as rows that pass 특정일자신호라벨, plus the rest, then the waiting count.
                lblCount_Test.Text = string.Format("{0:#,0}+{1:#,0}", 유의, listViewTest.Count - 유의) + (대기TEST > 0 ? string.Format(" 검수{0}", 대기TEST) : "");
            }
        }

        /// <summary>LLM검수 소견(DAY 판정 캐시) — UI 스레드 호출.</summary>
        private string LLM검수소견(string code)
        {
            검수기록 기록;
            // Only the DAY cache is consulted, read under the lock because verdict POSTs write it.
            lock (_검수락) _검수캐시DAY.TryGetValue(code, out 기록);
            // A code with no DAY verdict yields an empty string.
            if (기록?.판정 == null) return "";
            var 판 = 기록.판정;
            var sb = new StringBuilder();
            // The leading blank line separates this block from the text it is appended to.
            sb.AppendLine();
            sb.AppendLine(string.Format("■ LLM검수: {0}{1} · {2:HH:mm:ss}", 판.통과여부, string.IsNullOrEmpty(판.신뢰도) ? "" : "(" + 판.신뢰도 + ")", 판.시각));
            if (!string.IsNullOrEmpty(판.파형명)) sb.AppendLine("   파형: " + 판.파형명);
            if (!string.IsNullOrEmpty(판.저항선가격)) sb.AppendLine("   저항선: " + 판.저항선가격);
            if (!string.IsNullOrEmpty(판.상방매물)) sb.AppendLine("   상방매물: " + 판.상방매물);
            if (!string.IsNullOrEmpty(판.공방흐름)) sb.AppendLine("   공방: " + 판.공방흐름);
            if (!string.IsNullOrEmpty(판.판정이유)) sb.AppendLine("   이유: " + 판.판정이유);
            return sb.ToString();
        }

        // ===== LLM 검수 원장 (판정 한 줄 × 종목 단위 누적, 라이브 추출 루트) =====
        private static string 검수한줄(string s) { return (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim(); }

        /// <summary>판정 도착 시 원장 1줄 — C:\Healer-라이브추출\yyMMdd\검수_yyMMdd.txt</summary>
        private void 검수원장기록(string 회차번호, string 그룹, string code, string name, string label, 검수판정 판정)
        {
            try
            {
                var now = DateTime.Now;
                // One folder per day sits under a fixed root and is created if missing.
                string dir = Path.Combine(@"C:\Healer-라이브추출", now.ToString("yyMMdd"));
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Fields are joined with " · ", and 검수한줄 replaces line breaks so each verdict
                // stays on a single line.
                string line = string.Join(" · ",
                    now.ToString("HH:mm:ss"), 회차번호, 그룹, 검수한줄(string.IsNullOrEmpty(name) ? code : name),
                    검수한줄(label), 판정.통과여부, "신뢰도=" + 검수한줄(판정.신뢰도), "저항선=" + 검수한줄(판정.저항선가격),
                    "파형=" + 검수한줄(판정.파형명), "매물=" + 검수한줄(판정.상방매물), "공방=" + 검수한줄(판정.공방흐름),
                    "이유=" + 검수한줄(판정.판정이유));
                // The lock serializes appends from the POST path and the release path, which can
                // run on different threads.
                lock (_검수파일락)
                    File.AppendAllText(Path.Combine(dir, string.Format("검수_{0:yyMMdd}.txt", now)), line + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>전량 무검수 해제 건 원장 1줄 요약.</summary>
        private void 검수원장해제기록(string 사유, int 건수)
        {
            try
            {
                var now = DateTime.Now;
                string dir = Path.Combine(@"C:\Healer-라이브추출", now.ToString("yyMMdd"));
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // The summary goes to the same daily file as the verdict lines; file errors are
                // swallowed.
                lock (_검수파일락)
                    File.AppendAllText(Path.Combine(dir, string.Format("검수_{0:yyMMdd}.txt", now)),
                        string.Format("{0:HH:mm:ss} · 해제({1}) · 무검수 {2}종목{3}", now, 사유, 건수, Environment.NewLine), Encoding.UTF8);
            }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            // Components are disposed only on explicit disposal, before the base control is
            // disposed.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }
    }
}
