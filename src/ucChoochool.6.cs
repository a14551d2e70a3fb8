using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Speech.Synthesis;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;

namespace HEALER
{
    public partial class ucChoochool : DevExpress.XtraEditors.XtraUserControl
    {
        void 완료(int gen, bool 어제기준, bool 확정보류 = false, string 층분해 = null,
            List<System.ValueTuple<string, string, string>> roundHits = null,
            List<ViewItem> mainPend = null, List<ViewItem> prePend = null, string 회차번호 = null)
        {
            ExtractUiInvoke(gen, () =>
            {
                List<ViewItem> 그리드상태 = mainPend;
                List<ViewItem> 원장전체 = null;
                // 확정보류면 검수 스킵
                if (!확정보류 && 검수게이트ON && mainPend != null)
                {
                    // The grid shows only what the review classifies, while the full pending main
                    // list is kept apart so the saved result file still includes the suspect rows.
                    그리드상태 = 검수분류_일봉(회차번호 ?? 새회차번호(), 어제기준, mainPend, prePend, _autoRun);
                    원장전체 = mainPend;   // 파일저장엔 의심분도 포함
                }

                // The flag stays set for the whole upsert and removal pass and is cleared in
                // finally, so an exception while applying cannot leave it stuck on.
                _gridApplying = true;
                try
                {
                    //  1) 이번 회차 종목 업서트(회차 집합 갱신 + 최신 분해 반영)
                    if (그리드상태 != null)
                        foreach (var it in 그리드상태) 그리드업서트(listView, it, _roundMainCodes);
                    if (prePend != null)
                        foreach (var it in prePend) 그리드업서트(listView2, it, _roundPreCodes);
                    //  2) 회차 미출현 종목 제거 = 초기화 (확정보류 시 제외)
                    if (!확정보류)
                    {
                        회차미출현제거(listView, _roundMainCodes);
                        회차미출현제거(listView2, _roundPreCodes);
                    }
                    예비돌파유지상단정렬();
                    // Cached rationale must be dropped after the grid is rebuilt, or the snapshot
                    // would reuse text built for an earlier round.
                    _myungbunCache.Clear();   // 이번 추출분(초기화 후)만 명분 재생성하도록 무효화
                    _stockText = null;        // 목록 교체 시 옛 종목 명분이 화면에 남지 않게 무효화
                }
                finally { _gridApplying = false; }
                lblCount.Text = listView.Count == 0 ? "0" : listView.Count.ToString("#,#");
                tabNavigationPage3.Caption = listView2.Count > 0 ? $"예비 {listView2.Count:#,0}" : "예비";
                검수카운트라벨갱신();
                시작 = false;
                추출라인적용(추출라인포커스행());
                object 포커스필터 = dgvRadar.GetFocusedRow();
                if (포커스필터 is ViewItem fv) ShowMyungbun(fv);
                spinIDX.Enabled = true;
                spinSichongLimit.Enabled = true;
                btnStart.Text = CAP_오늘추출;
                btnStartYesterday.Text = CAP_어제추출;

                // A held result only sends the warning and returns, so no alert, voice, history,
                // file or snapshot is produced for it.
                if (확정보류)
                {
                    // 경고 알림만 보내고 발송·저장은 건너뛴다.
                    _autoRun = false;
                    추출실패경고텔레그램(어제기준, 층분해);
                    return;
                }

                // The auto-run flag is cleared before sending, so only the first completion after
                // an auto start uses the deduplicated new-only message.
                if (_autoRun)
                {
                    _autoRun = false;
                    자동추출텔레그램발송(어제기준);
                }
                else
                {
                    추출완료텔레그램발송(어제기준);
                }
                // Voice and the auto message both read _extractHistory, so they must run before
                // 추출이력기록 stamps the current codes; in the other order every code would look
                // recently sent.
                추출완료음성알림();
                추출이력기록(어제기준);
                추출결과파일저장(어제기준, 원장전체);
                스냅샷발행(어제기준, roundHits);  // 원장 스냅샷 발행
            });
            // 세대가 그대로면 대세 보드의 신호군집·근거를 갱신
            if (gen == Volatile.Read(ref _extractGen))
            {
                // A null roundHits keeps the previous round's hits in _lastRoundHits instead of
                // clearing them.
                if (roundHits != null) _lastRoundHits = roundHits;
                ShowMarketTrend(roundHits);
            }
        }

        /// <summary>
        /// Only today-based runs record history; a yesterday-based run never suppresses later
        /// alerts.
        /// </summary>
        void 추출이력기록(bool 어제기준)
        {
            if (어제기준) return;
            var now = DateTime.Now;
            foreach (var v in listView)
                if (!string.IsNullOrEmpty(v.종목코드))
                    _extractHistory[v.종목코드] = now;
        }

        void 추출완료텔레그램발송(bool 어제기준)
        {
            if (어제기준) return;
            if (!GlobalSetting.TelegramExtractSend) return;
            if (!TelegramClient.HasConfig) return;
            var 대상 = listView.Where(v => 알림부류허용(v.라벨)).ToList();
            // When the grid has rows but the category filter removes all of them, nothing is sent.
            // An empty grid still sends a message that reports zero stocks.
            if (대상.Count == 0 && listView.Count > 0) return;
            TelegramClient.SendMessageFireAndForget(추출텔레그램본문(대상));
        }

        static string 추출텔레그램본문(List<ViewItem> 항목들)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(DateTime.Now.ToString("yyMMdd HH:mm:ss")).Append(' ').Append(항목들.Count.ToString("#,0")).AppendLine("종목");
            var 정렬됨 = 항목들.OrderBy(v => 라벨정렬순위(v.라벨)).ToList();
            // The message is capped at 80 lines and the remainder is summarized, e.g. 95 items
            // give 80 lines plus "…외 15종목".
            for (var i = 0; i < 정렬됨.Count && i < 80; i++)
            {
                var v = 정렬됨[i];
                var 저항 = v.저항선 > 0 ? v.저항선.ToString("#,0") : "-";
                sb.Append(v.라벨).Append(" · ").Append(v.종목명).Append(" · ").AppendLine(저항);
            }
            if (정렬됨.Count > 80) sb.Append("…외 ").Append((정렬됨.Count - 80).ToString("#,0")).AppendLine("종목");
            return sb.ToString();
        }

        /// <summary>
        /// A label containing both keywords ranks as 수평돌파 (0). OrderBy is stable, so items keep
        /// their grid order within each rank.
        /// </summary>
        static int 라벨정렬순위(string 라벨)
        {
            var s = 라벨 ?? "";
            if (s.Contains("수평돌파")) return 0;
            if (s.Contains("사선돌파")) return 1;
            return 2;
        }

        void 추출실패경고텔레그램(bool 어제기준, string 층분해)
        {
            // The warning goes out if either the manual or the automatic send setting is on,
            // unlike the normal messages, which check only TelegramExtractSend.
            if (!GlobalSetting.TelegramExtractSend && !GlobalSetting.TelegramExtractAuto) return;
            if (!TelegramClient.HasConfig) return;
            TelegramClient.SendMessageFireAndForget("⚠ 추출 이상 (" + (어제기준 ? "어제" : "오늘") + ") " + DateTime.Now.ToString("yyMMdd HH:mm:ss")
                + "\n완주했지만 신호 0건 — 상류 장애 의심(서버 DB·일봉 적재 확인 필요).\n결과 확정 보류: 그리드 유지 · 발송/저장 스킵.\n" + 층분해);
        }

        void 자동추출텔레그램발송(bool 어제기준)
        {
            if (!GlobalSetting.TelegramExtractSend) return;
            if (!TelegramClient.HasConfig) return;
            var 신규 = 최근이력없는신규().Where(v => 알림부류허용(v.라벨)).ToList();
            if (신규.Count == 0) return;
            TelegramClient.SendMessageFireAndForget(추출텔레그램본문(신규));
        }

        static bool 알림부류허용(string 라벨)
        {
            var s = 라벨 ?? "";
            // 돌파 is tested first, so a label containing both 돌파 and 걸침 follows the 돌파 setting.
            if (s.Contains("돌파")) return GlobalSetting.TelegramSubDolpa;
            if (s.Contains("걸침")) return GlobalSetting.TelegramSubGulchim;
            return GlobalSetting.TelegramSubEtc;
        }

        /// <summary>이력에 없는 신규 종목 (1시간 이내 재발송 억제)</summary>
        List<ViewItem> 최근이력없는신규()
        {
            var result = new List<ViewItem>();
            var now = DateTime.Now;
            foreach (var v in listView)
            {
                if (string.IsNullOrEmpty(v.종목코드)) continue;
                // A code is suppressed only if it was recorded today and less than an hour ago.
                // For example, a code recorded at 23:30 is not suppressed at 00:10, because the
                // date has changed.
                if (_extractHistory.TryGetValue(v.종목코드, out var prev)
                    && prev.Date == now.Date
                    && now - prev < TimeSpan.FromHours(1)) continue;
                result.Add(v);
            }
            return result;
        }

        void 추출완료음성알림()
        {
            if (!chkSound.Checked) return;
            var 신규 = 최근이력없는신규().Where(v => 알림부류허용(v.라벨)).ToList();
            if (신규.Count == 0) return;
            var sb = new System.Text.StringBuilder();
            // Speech is capped at 10 names, and the count of the rest is appended.
            for (int i = 0; i < 신규.Count && i < 10; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(신규[i].종목명).Append(' ').Append(신규[i].라벨);
            }
            if (신규.Count > 10) sb.Append(" 외 ").Append(신규.Count - 10).Append("종목");
            MyTts.Speak(sb.ToString());
        }

        void 추출결과파일저장(bool 어제기준, List<ViewItem> 원장전체 = null)
        {
            try
            {
                // 결과 파일 보존(C:\Healer-라이브추출\yyMMdd\추출_*.txt)
                var now = DateTime.Now;
                // There is one folder per day, and each file name carries a seconds stamp, so two
                // runs in the same second would overwrite each other.
                string dir = @"C:\Healer-라이브추출\" + now.ToString("yyMMdd");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string stamp = now.ToString("yyMMddHHmmss");
                string 파일경로 = Path.Combine(dir, "추출_" + (어제기준 ? "어제" : "오늘") + "_" + stamp + ".txt");
                StringBuilder 본문 = new StringBuilder();
                foreach (var v in 원장전체 ?? (IEnumerable<ViewItem>)listView)   // 확정 후 전체(의심 포함)를 저장
                {
                    string 저항 = v.저항선 > 0 ? v.저항선.ToString("#,0") : "-";
                    본문.Append(v.종목명).Append(" · ").Append(v.라벨).Append(" · ").AppendLine(저항);
                }
                File.WriteAllText(파일경로, 본문.ToString(), Encoding.UTF8);

                // 예비조건 파일도 같은 폴더에 분리 저장
                var 예비본문 = new System.Text.StringBuilder();
                foreach (var v in listView2)
                {
                    string 저항 = v.저항선 > 0 ? v.저항선.ToString("#,0") : "-";
                    예비본문.Append(v.종목명).Append(" · ").Append(v.라벨).Append(" · ").Append(저항).Append(" · ").AppendLine(v.거리.ToString("+0.0;-0.0;0.0", System.Globalization.CultureInfo.InvariantCulture));
                }
                File.WriteAllText(Path.Combine(dir, "예비_" + (어제기준 ? "어제" : "오늘") + "_" + stamp + ".txt"), 예비본문.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>추출 완료 스냅샷(원장 종목 + 계산값)을 백그라운드에서 조립해 발행한다.</summary>
        void 스냅샷발행(bool 어제기준, List<(string Code, string Name, string Label)> roundHits)
        {
            if (어제기준) return;
            try
            {
                // The generation and the row values are captured on the UI thread before Task.Run,
                // so background assembly never reads the BindingList while the grid changes it.
                int gen = Volatile.Read(ref _extractGen);
                var rows = new List<(string Code, string Name, string Label, long Level, DateTime AsOf)>(listView.Count);
                foreach (var v in listView)
                    rows.Add((v.종목코드, v.종목명, v.라벨, v.저항선, v.날자));
                Task.Run(() => 스냅샷조립발행(gen, rows, roundHits));
            }
            catch { }
        }

        void 스냅샷조립발행(int gen, List<(string Code, string Name, string Label, long Level, DateTime AsOf)> rows, List<(string Code, string Name, string Label)> roundHits)
        {
            try
            {
                string board;
                try { board = MarketTrendAnalyzer.Build(); }
                catch (Exception ex) { board = "대세 분석 오류: " + ex.Message; }
                var cluster = BuildThemaClusterText(roundHits);
                if (cluster.Length > 0) board = cluster + "\r\n" + board;

                var sb = new StringBuilder(16384);
                sb.Append("{\"version\":1")
                  .Append(",\"generated_at\":\"").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append('"')
                  .Append(",\"kind\":\"오늘\"")
                  .Append(",\"count\":").Append(rows.Count)
                  .Append(",\"price_source\":\"실시간 체결 스냅(원주가) — 서버 stock.day(수정주가)와 혼합 계산 금지\"")
                  .Append(",\"stocks\":[");
                for (int i = 0; i < rows.Count; i++)
                {
                    var r = rows[i];
                    if (i > 0) sb.Append(',');
                    // A date before 2000 is treated as unset and replaced by today.
                    var asof = r.AsOf.Year < 2000 ? DateTime.Today : r.AsOf;
                    sb.Append("{\"code\":\"").Append(SnapshotServer.J(r.Code)).Append('"')
                      .Append(",\"name\":\"").Append(SnapshotServer.J(r.Name)).Append('"')
                      .Append(",\"label\":\"").Append(SnapshotServer.J(r.Label)).Append('"')
                      .Append(",\"level\":").Append(r.Level)
                      .Append(",\"asof\":\"").Append(asof.ToString("yyyy-MM-dd")).Append('"');

                    if (!string.IsNullOrEmpty(r.Code) && GlobalValue.jmDic.TryGetValue(r.Code, out var jm) && jm != null)
                    {
                        // The U price is preferred whenever it is positive, and the other field is
                        // the fallback.
                        double 현재가 = jm.현재가U > 0 ? jm.현재가U : jm.현재가;
                        sb.Append(",\"price\":{")
                          .Append("\"현재가\":").Append(SnapNum(현재가))
                          .Append(",\"등락률\":").Append(SnapNum(jm.등락률))
                          .Append(",\"시가\":").Append(SnapNum(jm.시가))
                          .Append(",\"고가\":").Append(SnapNum(jm.고가))
                          .Append(",\"저가\":").Append(SnapNum(jm.저가))
                          .Append(",\"거래량\":").Append(SnapNum(jm.거래량))
                          .Append(",\"기준가\":").Append(SnapNum(jm.기준가))
                          .Append(",\"시가총액_억\":").Append(SnapNum(Math.Round(jm.시가총액 / 1e8, 1)))
                          .Append('}');
                    }

                    string 명분 = null;
                    // A cache hit reuses the rationale. A build error is written into the output
                    // but not cached, so the next snapshot retries it. An empty code yields a null
                    // rationale.
                    if (!string.IsNullOrEmpty(r.Code) && !_myungbunCache.TryGetValue(r.Code, out 명분))
                    {
                        try
                        {
                            명분 = BuildMyungbun(r.Code, r.Name, asof, r.Label);
                            _myungbunCache[r.Code] = 명분;
                        }
                        catch (Exception ex)
                        {
                            명분 = "명분 생성 오류: " + ex.Message;
                        }
                    }
                    sb.Append(",\"myungbun\":\"").Append(SnapshotServer.J(명분)).Append("\"}");
                }
                sb.Append("],\"board\":\"").Append(SnapshotServer.J(board)).Append("\"}");

                // 조립 중 새 추출이 시작됐으면 옛 스냅샷은 발행하지 않는다.
                if (gen != Volatile.Read(ref _extractGen)) return;
                SnapshotServer.PublishExtraction(sb.ToString());
            }
            catch { }
        }

        static string SnapNum(double v) =>
            double.IsNaN(v) || double.IsInfinity(v) ? "null" : v.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

        void ShowMarketTrend(List<(string Code, string Name, string Label)> roundHits = null)
        {
            // Each call takes a new generation number, so when several board texts are queued only
            // the latest one is rendered.
            int gen = Interlocked.Increment(ref _marketTrendGen);
            string text;
            try { text = MarketTrendAnalyzer.Build(); }
            catch (Exception ex) { text = "시장 대세 분석 오류: " + ex.Message; }
            var cluster = BuildThemaClusterText(roundHits);
            if (cluster.Length > 0) text = cluster + "\r\n" + text;
            SetMyungbunText(gen, text);
        }

        /// <summary>대세 텍스트를 UI 스레드에서 반영한다(최신 세대만).</summary>
        void SetMyungbunText(int gen, string text)
        {
            try
            {
                // BeginInvoke needs a live handle, so the update is dropped if the memo has not
                // been created yet or has been disposed.
                if (memoEditMyungbun.IsHandleCreated && !memoEditMyungbun.IsDisposed)
                {
                    memoEditMyungbun.BeginInvoke(new Action(() =>
                    {
                        if (gen == _marketTrendGen)
                        {
                            _boardText = text;
                            RenderMyungbunPanel();
                        }
                    }));
                }
            }
            catch { }
        }

        /// <summary>명분 패널 = [종목 상세(고정)] 위에 [대세(추출마다 갱신)].</summary>
        void RenderMyungbunPanel()
        {
            string 종목 = _stockText;
            string 대세 = _boardText;
            string text;
            if (!string.IsNullOrEmpty(종목))
                text = string.IsNullOrEmpty(대세) ? 종목 : 종목 + "\r\n\r\n" + 대세;
            else
                text = 대세 ?? "";
            memoEditMyungbun.Text = text;
        }

        static string BuildThemaClusterText(List<(string Code, string Name, string Label)> hits)
        {
            try
            {
                if (hits == null || hits.Count == 0) return "";
                var themas = MySocket.ServerThema ?? new System.Collections.Generic.List<SThemaInfo>();
                if (themas.Count == 0) return "";

                // 종목별 테마로 군집 산출
                var byThema = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<(string Name, string Label)>>();
                foreach (var h in hits)
                {
                    var ids = MySocket.GetThemaIdsByShcode(h.Code);
                    if (ids == null) continue;
                    foreach (var tid in ids)
                    {
                        if (!byThema.TryGetValue(tid, out var lst))
                            byThema[tid] = lst = new System.Collections.Generic.List<(string, string)>();
                        lst.Add((h.Name, h.Label));
                    }
                }

                // Only themes hit by at least two round stocks count as clusters. One stock can
                // appear in several themes.
                var clustered = byThema.Where(k => k.Value.Count >= 2).ToList();
                if (clustered.Count == 0) return "";

                var sizeOf = new System.Collections.Generic.Dictionary<int, int>();
                foreach (var k in clustered)
                    sizeOf[k.Key] = MySocket.GetThemaJmCountCached(k.Key);

                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"■ 추출 테마군집 (메인 {hits.Count}종목)");
                // Themes are ordered by hit count, ties go to the smaller theme, and at most 8 are
                // shown.
                foreach (var kv in clustered
                    .OrderByDescending(k => k.Value.Count)
                    .ThenBy(k => sizeOf[k.Key])
                    .Take(8))
                {
                    var thema = themas.FirstOrDefault(t => t.themaId == kv.Key)?.themaName ?? ("테마" + kv.Key);
                    var b = kv.Value.Where(x => 라벨은돌파분류(x.Label)).Select(x => x.Name).ToList();
                    var g = kv.Value.Where(x => 라벨은걸침분류(x.Label)).Select(x => x.Name).ToList();
                    var o = kv.Value.Where(x => !라벨은돌파분류(x.Label) && !라벨은걸침분류(x.Label)).Select(x => x.Name).ToList();
                    var parts = new System.Collections.Generic.List<string>();
                    if (b.Count > 0) parts.Add($"돌파{b.Count}: {string.Join("·", b)}");
                    if (g.Count > 0) parts.Add($"걸침{g.Count}: {string.Join("·", g)}");
                    if (o.Count > 0) parts.Add($"기타{o.Count}: {string.Join("·", o)}");
                    // The theme size is shown as "/N" only when the cached count is positive.
                    var 모수 = sizeOf[kv.Key] > 0 ? $"/{sizeOf[kv.Key]}" : "";
                    var pss = MarketTrendAnalyzer.PeerShooting(kv.Key, null, DateTime.Now);
                    var 기주 = pss != null ? $" ★기주행(슈팅{pss.Peers}·첫D-{pss.FirstDk})" : "";
                    sb.AppendLine($"  {thema} {kv.Value.Count}{모수}{기주} — {string.Join(" / ", parts)}");
                }
                return sb.ToString();
            }
            catch
            {
                return "";
            }
        }

        static List<CandleData> ToCandleData(List<BongDay> days)
        {
            var list = new List<CandleData>(days.Count);
            foreach (var d in days)
                list.Add(new CandleData { Date = d.날자, Open = (decimal)d.시가, High = (decimal)d.고가, Low = (decimal)d.저가, Close = (decimal)d.종가, Volume = (long)d.거래량 });
            return list;
        }

        static double 정답지부합률(List<CandleData> candles)
        {
            try
            {
                return ChartSimilarity.TryMatchPct(candles, out var matchPct, out _) ? matchPct : 0;
            }
            catch { return 0; }
        }

        static string 예비라벨(JudgeResult j)
        {
            var note = j?.Note ?? "";
            if (j != null && j.Label == "사선선아래") return "사선선아래";
            if (j != null && j.Label == "돌파유지") return "돌파유지";
            if (j != null && j.Label == "신고가랠리") return "신고가랠리";
            if (j != null && j.Family == PatternFamily.제외)
            {
                if (note.Contains("붕괴일사선보류")) return "보류·붕괴일";
                if (note.Contains("사선위반보류")) return "보류·사선위반";
                return "보류";
            }
            if (note.Contains("천장근접")) return "수평·천장근접";
            if (note.Contains("신고가")) return "수평·신고가미달";
            if (note.Contains("매물대")) return "수평·매물대";
            if (note.Contains("천장눌림")) return "수평·천장눌림";
            if (note.Contains("최근천장")) return "수평·최근천장";
            if (note.Contains("근접천장")) return "수평·근접천장";
            if (note.Contains("사선위반")) return "수평·사선위반";
            if (note.Contains("위관통")) return "수평·위관통";
            if (note.Contains("위체류")) return "수평·위체류";
            return "수평";
        }

        /// <summary>
        /// 델타 업서트: 이번 추출분을 그리드 목록에 덮어써 넣는다(최신 분해로 갱신).
        /// 완료 후 이번 회차 집합과 대조해 미출현분은 그리드에서 제거.
        /// UI 스레드에서 호출.
        /// </summary>
        static void 그리드업서트(System.ComponentModel.BindingList<ucChoochool.ViewItem> list, ucChoochool.ViewItem item, System.Collections.Generic.HashSet<string> roundCodes)
        {
            roundCodes.Add(item.종목코드);   // 이번 회차 추출 집합에 포함
            for (int i = 0; i < list.Count; i++)
            {
                var old = list[i];
                if (old.종목코드 != item.종목코드) continue;
                // Differences below 0.05 in distance or match are ignored, so small noise does not
                // replace the row and trigger a grid refresh.
                bool changed = old.라벨 != item.라벨 || old.저항선 != item.저항선
                    || Math.Abs(old.거리 - item.거리) >= 0.05
                    || Math.Abs(old.부합 - item.부합) >= 0.05
                    || old.검수 != item.검수;
                if (changed) list[i] = item;   // 분해/거리/부합/검수 변화 즉시 반영
                // The first matching code ends the search, so duplicate codes in the list are
                // never updated past the first.
                return;
            }
            list.Add(item);   // 신규 추출 종목 그리드 진입
        }

        /// <summary>재추출 초기화: 이번 추출 회차(roundCodes)에 한 번도 나오지 않은 종목을 그리드에서 제거.
        /// 추출할 때마다 회차 집합 기준으로 다시 그림.
        /// UI 스레드에서 호출.</summary>
        static void 회차미출현제거(System.ComponentModel.BindingList<ucChoochool.ViewItem> list, System.Collections.Generic.HashSet<string> roundCodes)
        {
            // The loop walks backward so that RemoveAt does not shift indexes that are still
            // unvisited.
            for (int i = list.Count - 1; i >= 0; i--)
                if (!roundCodes.Contains(list[i].종목코드))
                    list.RemoveAt(i);
        }

        void 예비돌파유지상단정렬()
        {
            if (listView2.Count < 2) return;
            // 정렬 순서는 복사본에서 계산한 다음, 변경 알림을 끈 채 다시 채우고 한 번에 갱신한다.
            var 우선순위 = listView2
                .OrderBy(v => (v.라벨 ?? "").Contains("돌파유지") ? 0 : 1)
                .ToList();
            bool 변경없음 = true;
            for (int i = 0; i < listView2.Count; i++)
            {
                // A reference comparison skips the rebuild when the order is already correct, so
                // no needless reset of the bindings occurs.
                if (!ReferenceEquals(listView2[i], 우선순위[i])) { 변경없음 = false; break; }
            }
            if (변경없음) return;

            listView2.RaiseListChangedEvents = false;
            try
            {
                listView2.Clear();
                foreach (var v in 우선순위) listView2.Add(v);
            }
            finally
            {
                listView2.RaiseListChangedEvents = true;
                // Events are turned back on in finally, and a single reset replaces the per-item
                // notifications that Clear and Add would otherwise raise.
                listView2.ResetBindings();
            }
        }

        void 초기화()
        {
            spinIDX.Properties.ReadOnly = true;
            spinIDX.Value = -1;

            // The round sets are cleared at the start of a run so that removal compares only
            // against codes seen in this round.
            _roundMainCodes.Clear();
            _roundPreCodes.Clear();

            foreach (var jm in jmDic.Values) jm.추출딕션.Clear();
        }
    }
}
