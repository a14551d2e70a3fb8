using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraBars.Navigation;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraGrid.Views.Layout;
using ScottPlot;
using ScottPlot.Plottables;


namespace HEALER
{
    public partial class ucChoochool : DevExpress.XtraEditors.XtraUserControl
    {
        /// <summary>추출리스트 — 신규 종목 행을 금색 테두리선(윗선·아랫선 + 양끝 열 세로선)으로 강조.</summary>
        private static void 신규강조그리기(GridView gv, HashSet<string> 강조, RowCellCustomDrawEventArgs e)
        {
            // Negative handles are not data rows (group or new-item rows), and an empty set means
            // nothing is highlighted, so the default paint is left alone.
            if (강조.Count == 0 || e.RowHandle < 0) return;
            var vi = gv.GetRow(e.RowHandle) as ViewItem;
            if (vi == null || string.IsNullOrEmpty(vi.종목코드) || !강조.Contains(vi.종목코드)) return;
            // The default draw must come first and Handled must be set at the end. Otherwise the
            // grid paints its own cell over the gold lines.
            e.DefaultDraw();  // 기본 채색 위에 테두리선을 덧그림
            var cols = gv.VisibleColumns;
            var b = e.Bounds;
            using (var pen = new Pen(System.Drawing.Color.Gold, 2f))
            {
                // The 2px pen is centred on the line, so the horizontal lines sit one pixel inside
                // the cell to stay within its bounds.
                e.Graphics.DrawLine(pen, b.Left, b.Top + 1, b.Right, b.Top + 1);        // 윗선
                e.Graphics.DrawLine(pen, b.Left, b.Bottom - 1, b.Right, b.Bottom - 1);  // 아랫선
                // Vertical edges go only on the first and last visible columns, so the row's cells
                // read as one closed box.
                if (cols.Count > 0 && e.Column == cols[0]) e.Graphics.DrawLine(pen, b.Left + 1, b.Top, b.Left + 1, b.Bottom);                    // 왼쪽 열 왼선
                if (cols.Count > 0 && e.Column == cols[cols.Count - 1]) e.Graphics.DrawLine(pen, b.Right - 1, b.Top, b.Right - 1, b.Bottom);      // 오른쪽 열 오른선
            }
            e.Handled = true;
        }

        /// <summary>추출 UI 갱신을 UI 스레드로 보냄 — 호출 시점의 세대(gen)가 현재 _extractGen과 다르면 폐기(구 추출 잔여 갱신 차단).</summary>
        private void ExtractUiInvoke(int gen, System.Action act)
        {
            try
            {
                // Posting needs a live handle. If the control is torn down between this check and
                // BeginInvoke, the exception is swallowed and the extraction thread carries on.
                if (!IsHandleCreated || IsDisposed) return;
                BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                {
                    // The generation is checked again when the delegate runs, because a newer
                    // extraction may have started between posting and running.
                    if (gen != _extractGen) return;
                    act();
                }));
            }
            catch { }
        }
        private void 시작인덱스전달(int gen, int _idx)
        {
            // The spin box shows a 1-based position, so index 0 displays as 1.
            ExtractUiInvoke(gen, () => { spinIDX.Value = _idx + 1; });
        }

        /// <summary>추출 완료 — 그리드 반영 후 알림·이력·파일 저장·스냅샷 발행.</summary>
        /// <param name="확정보류">true면 결과 확정 보류 — 미출현 행 제거·알림·파일 저장·스냅샷 발행을 건너뛰고 경고만 보냄.</param>
        /// <param name="roundHits">회차 추출 종목 (종목코드, 종목명, 라벨) — 테마 군집 표시 재료.</param>
        private void 완료(int gen, bool 어제기준, bool 확정보류 = false, string 층분해 = null, List<(string 종목코드, string 종목명, string 라벨)> roundHits = null,
            List<ViewItem> mainPend = null, List<ViewItem> prePend = null, string 회차번호 = null)
        {
            ExtractUiInvoke(gen, () =>
            {
                // 검수 게이트가 켜져 있으면 메인 후보를 검수 분류한 결과로 그리드에 반영하고, 원본 목록은 파일 저장용으로 보관.
                List<ViewItem> mainCards = mainPend;
                List<ViewItem> finalMainKeep = null;
                // With the review gate on, the grid gets the classified cards, but the file keeps
                // the raw main list (finalMainKeep). With the result held back, the gate is
                // skipped.
                if (!확정보류 && 검수게이트ON && mainPend != null)
                {
                    mainCards = 검수분류_일봉(회차번호 ?? 새회차번호(), 어제기준, mainPend, prePend, _autoRun);
                    finalMainKeep = mainPend;
                }

                // The flag stays raised for the whole batch. The finally block lowers it even if
                // an upsert throws.
                _gridApplying = true;
                try
                {
                    if (mainCards != null) foreach (var vi in mainCards) 그리드업서트(listView, vi, _roundMainCodes);
                    if (prePend != null) foreach (var vi in prePend) 그리드업서트(listView2, vi, _roundPreCodes);
                    // 확정 시에만 이번 회차에 나오지 않은 행 삭제(확정보류면 기존 화면 유지).
                    if (!확정보류) { 회차미출현제거(listView, _roundMainCodes); 회차미출현제거(listView2, _roundPreCodes); }
                    예비돌파유지상단정렬();
                    // Cached texts belong to the previous grid contents. Clearing here, before the
                    // snapshot is published, makes the snapshot rebuild them.
                    _myungbunCache.Clear();
                    _stockText = null;
                }
                finally { _gridApplying = false; }

                // "#,#" formats zero as an empty string, so zero is written out explicitly.
                lblCount.Text = listView.Count == 0 ? "0" : listView.Count.ToString("#,#");
                tabNavigationPage3.Caption = listView2.Count > 0 ? "예비 " + listView2.Count.ToString("#,0") : "예비";
                검수카운트라벨갱신();
                시작 = false;
                추출라인적용(추출라인포커스행());
                var vd = dgvRadar.GetFocusedRow() as ViewItem;
                if (vd != null) ShowMyungbun(vd);
                spinIDX.Enabled = true;
                spinSichongLimit.Enabled = true;
                btnStart.Text = CAP_오늘추출;
                btnStartYesterday.Text = CAP_어제추출;
                if (확정보류)
                {
                    _autoRun = false;
                    추출실패경고텔레그램(어제기준, 층분해);
                    // This return also skips the voice alert, highlighting and history recording,
                    // not only saving and publishing.
                    return;   // 파일 저장 안 함 — 이전 파일을 빈 신호 파일로 덮어쓰지 않는다.
                }
                // 자동 / 수동 추출 — 완료별 텔레그램 종류 구분
                if (_autoRun) { _autoRun = false; 자동추출텔레그램발송(어제기준); }
                else 추출완료텔레그램발송(어제기준);
                추출완료음성알림();
                // The voice alert, the auto report and this highlight all read the history before
                // it is rewritten on the next line. If the history were recorded first, every row
                // would look extracted just now and none would count as new.
                신규강조등록(_신규강조, 최근이력없는신규(), listView, gridRadar);
                추출이력기록(어제기준);
                추출결과파일저장(어제기준, finalMainKeep);
                스냅샷발행(어제기준, roundHits);
            });
            // 현재 세대일 때만 회차 재료 보관 + 대세 분석 표시
            if (gen == System.Threading.Volatile.Read(ref _extractGen))
            {
                if (roundHits != null) _lastRoundHits = roundHits;
                ShowMarketTrend(roundHits);
            }
        }

        /// <summary>오늘 추출(어제기준=false)의 목록 종목을 추출 시각과 함께 _extractHistory에 기록.</summary>
        private void 추출이력기록(bool 어제기준)
        {
            // Only today runs are recorded, so yesterday runs never make a stock count as recently
            // seen.
            if (어제기준) return;
            var now = DateTime.Now;
            foreach (var vi in listView)
            {
                if (!string.IsNullOrEmpty(vi.종목코드)) _extractHistory[vi.종목코드] = now;
            }
        }

        /// <summary>[수동 추출] 텔레그램 발송 — 발송 설정이 켜져 있고 오늘 추출일 때, 부류 허용 종목 목록을 보고서로 전송.</summary>
        private void 추출완료텔레그램발송(bool 어제기준)
        {
            if (어제기준) return;
            if (!GlobalSetting.TelegramExtractSend) return;
            if (!TelegramClient.HasConfig) return;
            var send = listView.Where(v => 알림부류허용(v.라벨)).ToList();
            // An empty list still sends a "0종목" report. The send is skipped only when the list has
            // rows but every row is filtered out.
            if (send.Count == 0 && listView.Count > 0) return;   // 부류 토글로 전부 차단된 경우만 건너뜀
            TelegramClient.SendMessageFireAndForget(추출텔레그램본문(send));
        }

        /// <summary>추출 텔레그램 본문: 머리=yyMMdd HH:mm:ss + 건수, 1종=1줄(라벨 · 종목명 · 저항선), 최대 80종목 + 외 N.
        /// 정렬: 수평돌파 → 사선돌파 → 나머지(라벨정렬순위 참조).</summary>
        private static string 추출텔레그램본문(List<ViewItem> 항목들)
        {
            var sb = new StringBuilder();
            // The header counts all items, including those past the 80-line cap.
            sb.Append(DateTime.Now.ToString("yyMMdd HH:mm:ss")).Append(' ').Append(항목들.Count.ToString("#,0")).AppendLine("종목");
            // OrderBy is stable, so within one rank the grid order is kept.
            var 정렬 = 항목들.OrderBy(v => 라벨정렬순위(v.라벨)).ToList();
            // For example, 95 items give 80 lines plus "…외 15종목".
            for (int i = 0; i < 정렬.Count && i < 80; i++)   // 안전상한 80종목
            {
                var vi = 정렬[i];
                string p = vi.저항선 > 0 ? vi.저항선.ToString("#,0") : "-";
                sb.Append(vi.라벨).Append(" · ").Append(vi.종목명).Append(" · ").AppendLine(p);
            }
            if (정렬.Count > 80) sb.Append("…외 ").Append((정렬.Count - 80).ToString("#,0")).AppendLine("종목");
            return sb.ToString();
        }
        /// <summary>텔레그램 보고서 정렬키: 수평돌파 → 사선돌파 → 나머지.</summary>
        private static int 라벨정렬순위(string 라벨)
        {
            string s = 라벨 ?? "";
            // A label containing both words ranks as 수평돌파 because that check comes first.
            if (s.Contains("수평돌파")) return 0;
            if (s.Contains("사선돌파")) return 1;
            return 2;
        }
        /// <summary>추출 "완주했지만 결과 0건" 경고 — 발송 설정(SEND 또는 AUTO, 둘 중 하나)이 켜진 경우에만.</summary>
        private void 추출실패경고텔레그램(bool 어제기준, string 층분해)
        {
            // The warning goes out if either SEND or AUTO is on, while the normal reports require
            // SEND.
            if (!GlobalSetting.TelegramExtractSend && !GlobalSetting.TelegramExtractAuto) return;
            if (!TelegramClient.HasConfig) return;
            TelegramClient.SendMessageFireAndForget("⚠ 추출 이상 (" + (어제기준 ? "어제" : "오늘") + ") " + DateTime.Now.ToString("yyMMdd HH:mm:ss") + "\n"
                + "완주했지만 신호 0건 — 상류 장애 의심(서버 DB·일봉 적재 확인 필요).\n"
                + "결과 확정 보류: 그리드 유지 · 발송/저장 스킵.\n" + 층분해);
        }

        /// <summary>[자동 추출] 텔레그램 발송 — 최근 이력에 없는 신규 종목 중 부류 허용분만 보고서로 전송.</summary>
        private void 자동추출텔레그램발송(bool 어제기준)
        {
            // Unlike the manual report, this path does not check 어제기준, so it also runs for
            // yesterday extractions.
            if (!GlobalSetting.TelegramExtractSend) return;
            if (!TelegramClient.HasConfig) return;
            var send = 최근이력없는신규().Where(v => 알림부류허용(v.라벨)).ToList();
            if (send.Count == 0) return;
            TelegramClient.SendMessageFireAndForget(추출텔레그램본문(send));
        }
        /// <summary>라벨 부류별 알림 허용: 돌파 / 걸침 / 그 외(빈 라벨 포함) 토글.</summary>
        private static bool 알림부류허용(string 라벨)
        {
            string s = 라벨 ?? "";
            // "돌파" is tested before "걸침", so a label containing both follows the 돌파 toggle.
            if (s.Contains("돌파")) return GlobalSetting.TelegramSubDolpa;
            if (s.Contains("걸침")) return GlobalSetting.TelegramSubGulchim;
            return GlobalSetting.TelegramSubEtc;
        }
        /// <summary>목록 중 최근 추출 이력(같은 날, 1시간 이내)에 없는 신규 종목.</summary>
        private List<ViewItem> 최근이력없는신규()
        {
            var list = new List<ViewItem>();
            var now = DateTime.Now;
            foreach (var vi in listView)
            {
                if (string.IsNullOrEmpty(vi.종목코드)) continue;
                // A row counts as new with no history entry, an entry from another day, or an
                // entry an hour old or more. For example, seen at 09:10: at 10:05 it is not new,
                // and at 10:15 it is.
                if (!(_extractHistory.TryGetValue(vi.종목코드, out var t) && t.Date == now.Date && now - t < TimeSpan.FromHours(1))) list.Add(vi);
            }
            return list;
        }

        /// <summary>추출 완료 음성 알림 — 부류 허용 신규 종목을 "{종목명} {라벨}" 묶음(최대 10개 + 외 N)으로 한 번에 발화.</summary>
        private void 추출완료음성알림()
        {
            if (!chkSound.Checked) return;
            var 신규들 = 최근이력없는신규().Where(v => 알림부류허용(v.라벨)).ToList();
            if (신규들.Count == 0) return;
            var sb = new StringBuilder();
            for (int i = 0; i < 신규들.Count && i < 10; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(신규들[i].종목명).Append(' ').Append(신규들[i].라벨);
            }
            // For example, 13 items speak 10 names followed by " 외 3종목".
            if (신규들.Count > 10) sb.Append(" 외 ").Append(신규들.Count - 10).Append("종목");
            MyTts.Speak(sb.ToString());
        }

        /// <summary>추출 결과를 파일로 저장 — 메인(원장전체가 있으면 그 목록, 없으면 화면 목록) + 예비(거리 포함).</summary>
        private void 추출결과파일저장(bool 어제기준, List<ViewItem> 원장전체 = null)
        {
            try
            {
                var now = DateTime.Now;
                // There is one folder per day. File names carry the time to the second, so two
                // runs in the same second write to the same file names.
                string dir = Path.Combine(@"C:\Healer-라이브추출", now.ToString("yyMMdd"));
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string ts = now.ToString("yyMMddHHmmss");
                string 추출 = Path.Combine(dir, "추출_" + (어제기준 ? "어제" : "오늘") + "_" + ts + ".txt");
                var sb = new StringBuilder();
                // When the review gate is on, this is the pre-review main list rather than the
                // grid contents.
                foreach (var vi in (원장전체 ?? (IEnumerable<ViewItem>)listView))
                {
                    string p = vi.저항선 > 0 ? vi.저항선.ToString("#,0") : "-";
                    sb.Append(vi.종목명).Append(" · ").Append(vi.라벨).Append(" · ").AppendLine(p);
                }
                File.WriteAllText(추출, sb.ToString(), Encoding.UTF8);
                var sb2 = new StringBuilder();
                foreach (var vi in listView2)
                {
                    string p = vi.저항선 > 0 ? vi.저항선.ToString("#,0") : "-";
                    sb2.Append(vi.종목명).Append(" · ").Append(vi.라벨).Append(" · ").Append(p).Append(" · ")
                       .AppendLine(vi.거리.ToString("+0.0;-0.0;0.0", System.Globalization.CultureInfo.InvariantCulture));
                }
                File.WriteAllText(Path.Combine(dir, "예비_" + (어제기준 ? "어제" : "오늘") + "_" + ts + ".txt"), sb2.ToString(), Encoding.UTF8);
            }
            catch { /* 저장 실패가 추출 완료 처리를 끊지 않도록 */ }
        }

        /// <summary>추출 스냅샷 발행(오늘 추출만).
        /// UI 스레드에서는 종목코드·종목명·라벨·저항선·날짜의 단순 복사만 수행 →
        /// 조립(대세·명분)은 background task로 넘김. 어제 추출은 미발행.</summary>
        private void 스냅샷발행(bool 어제기준, List<(string 종목코드, string 종목명, string 라벨)> roundHits)
        {
            try
            {
                if (어제기준) return;
                // The generation is captured on the UI thread at publish time. The background task
                // compares against it before publishing.
                int gen = System.Threading.Volatile.Read(ref _extractGen);
                // Rows are copied here on the UI thread, so the background task never touches the
                // bound grid list.
                var rows = new List<(string code, string name, string label, long level, DateTime asof)>(listView.Count);
                foreach (var vi in listView)
                    rows.Add((vi.종목코드, vi.종목명, vi.라벨, vi.저항선, vi.날자));
                System.Threading.Tasks.Task.Run(() => 스냅샷조립발행(gen, rows, roundHits));
            }
            catch { }
        }

        /// <summary>스냅샷 payload 조립(백그라운드 task).
        /// 대세·테마 군집·종목별 시세·명분을 JSON으로 조립한 뒤, 세대가 현재 세대와 같을 때만 발행 — 다음 추출이 시작됐으면 폐기.
        /// 명분은 _myungbunCache 경유로 재사용.</summary>
        private void 스냅샷조립발행(int gen, List<(string code, string name, string label, long level, DateTime asof)> rows,
            List<(string 종목코드, string 종목명, string 라벨)> roundHits)
        {
            try
            {
                string board;
                try { board = MarketTrendAnalyzer.Build(); } catch (Exception ex) { board = "대세 분석 오류: " + ex.Message; }
                string thema = BuildThemaClusterText(roundHits);
                if (thema.Length > 0) board = thema + "\r\n" + board;
                var sb = new StringBuilder(16 * 1024);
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
                    // Years before 2000 (for example an unset DateTime) are treated as invalid and
                    // replaced by today.
                    DateTime asof = r.asof.Year < 2000 ? DateTime.Today : r.asof;   // 유효하지 않은 날짜는 오늘로
                    sb.Append("{\"code\":\"").Append(SnapshotServer.J(r.code)).Append('"')
                      .Append(",\"name\":\"").Append(SnapshotServer.J(r.name)).Append('"')
                      .Append(",\"label\":\"").Append(SnapshotServer.J(r.label)).Append('"')
                      .Append(",\"level\":").Append(r.level)
                      .Append(",\"asof\":\"").Append(asof.ToString("yyyy-MM-dd")).Append('"');
                    // 실시간 종목 정보가 있으면 현재가 등 시세를 동봉
                    if (!string.IsNullOrEmpty(r.code) && GlobalValue.jmDic.TryGetValue(r.code, out JM jm) && jm != null)
                    {
                        // 현재가U is used when positive; otherwise 현재가 is used.
                        double cur = jm.현재가U > 0 ? jm.현재가U : jm.현재가;
                        sb.Append(",\"price\":{")
                          .Append("\"현재가\":").Append(SnapNum(cur))
                          .Append(",\"등락률\":").Append(SnapNum(jm.등락률))
                          .Append(",\"시가\":").Append(SnapNum(jm.시가))
                          .Append(",\"고가\":").Append(SnapNum(jm.고가))
                          .Append(",\"저가\":").Append(SnapNum(jm.저가))
                          .Append(",\"거래량\":").Append(SnapNum(jm.거래량))
                          .Append(",\"기준가\":").Append(SnapNum(jm.기준가))
                          .Append(",\"시가총액_억\":").Append(SnapNum(Math.Round(jm.시가총액 / 1e8, 1)))
                          .Append('}');
                    }
                    string mb = null;
                    // A cache hit skips the build. Error texts are not cached, so a failed code is
                    // retried on the next publish.
                    if (!string.IsNullOrEmpty(r.code) && !_myungbunCache.TryGetValue(r.code, out mb))
                    {
                        try { mb = BuildMyungbun(r.code, r.name, asof, r.label); _myungbunCache[r.code] = mb; }
                        catch (Exception ex) { mb = "명분 생성 오류: " + ex.Message; }
                    }
                    sb.Append(",\"myungbun\":\"").Append(SnapshotServer.J(mb)).Append("\"}");
                }
                sb.Append("],\"board\":\"").Append(SnapshotServer.J(board)).Append("\"}");

                // The payload is assembled first and the generation checked last, so a build that
                // a newer extraction overtook is dropped.
                if (gen != System.Threading.Volatile.Read(ref _extractGen)) return;
                SnapshotServer.PublishExtraction(sb.ToString());
            }
            catch { }
        }

        /// <summary>JSON 수치(InvariantCulture, NaN/∞→null).</summary>
        private static string SnapNum(double v)
        {
            // The output has up to four decimals with no separators, in invariant form. For
            // example, 1234.56789 becomes "1234.5679". JSON has no NaN or Infinity, so those
            // become null.
            return (double.IsNaN(v) || double.IsInfinity(v)) ? "null" : v.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>시장 대세 파악(매크로 보드) — 화면 표시 전용. 계산 결과를 메모박스에 반영.
        /// roundHits(추출 종목) 있으면 테마 군집을 위쪽에 덧붙임.</summary>
        private void ShowMarketTrend(List<(string 종목코드, string 종목명, string 라벨)> roundHits = null)
        {
            // 세대 번호 — 늦게 끝난 이전 계산이 최신 결과를 덮지 않도록
            int gen = System.Threading.Interlocked.Increment(ref _marketTrendGen);
            string txt;
            try
            {
                txt = MarketTrendAnalyzer.Build();
            }
            catch (Exception ex)
            {
                txt = "시장 대세 분석 오류: " + ex.Message;
            }
            string thema = BuildThemaClusterText(roundHits);
            if (thema.Length > 0) txt = thema + "\r\n" + txt;   // 결과면 위쪽 표시
            SetMyungbunText(gen, txt);
        }

        private void SetMyungbunText(int gen, string text)
        {
            try
            {
                if (memoEditMyungbun.IsHandleCreated && !memoEditMyungbun.IsDisposed)
                {
                    memoEditMyungbun.BeginInvoke(new System.Action(() =>
                    {
                        // Only the latest requested board is rendered. An older computation that
                        // finishes late is dropped here.
                        if (gen != _marketTrendGen) return;   // 이전 세대 결과가 최신 대세를 덮지 않도록 세대 재확인
                        _boardText = text;
                        RenderMyungbunPanel();
                    }));
                }
            }
            catch { }
        }

        /// <summary>메모박스 렌더 — 종목 카드(있으면) 위, 대세(있으면) 아래. 종목 카드가 없으면 대세 원문(오류문 포함) 그대로.</summary>
        private void RenderMyungbunPanel()
        {
            string card = _stockText, board = _boardText;
            // With both parts present, they are separated by one blank line.
            memoEditMyungbun.Text = string.IsNullOrEmpty(card) ? (board ?? "")
                : (string.IsNullOrEmpty(board) ? card : card + "\r\n\r\n" + board);
        }

        /// <summary>추출 종목을 코드→테마 ID로 역조회해 테마별로 묶음.
        /// 3개↑ 히트 테마를 히트 수 많은 순 → 테마 크기 작은 순으로 정렬해 상위 8개 출력(히트/테마 전체 종목수 표시).</summary>
        private static string BuildThemaClusterText(List<(string 종목코드, string 종목명, string 라벨)> hits)
        {
            try
            {
                if (hits == null || hits.Count == 0) return "";
                var names = MySocket.ServerThema ?? new List<SThemaInfo>();
                if (names.Count == 0) return "";
                var buckets = new Dictionary<int, List<(string 종목명, string 라벨)>>();
                foreach (var h in hits)
                {
                    var ids = MySocket.GetThemaIdsByShcode(h.종목코드);
                    if (ids == null) continue;
                    foreach (var id in ids)
                    {
                        // A stock listed in several themes is counted in each of them.
                        if (!buckets.TryGetValue(id, out var lst)) buckets[id] = lst = new List<(string, string)>();
                        lst.Add((h.종목명, h.라벨));
                    }
                }
                // Themes with fewer than 3 hits are not shown.
                var cand = buckets.Where(kv => kv.Value.Count >= 3).ToList();
                if (cand.Count == 0) return "";
                // 테마 크기(전체 종목수) 캐시 조회
                var sizeOf = new Dictionary<int, int>();
                foreach (var kv in cand) sizeOf[kv.Key] = MySocket.GetThemaJmCountCached(kv.Key);
                var sb = new StringBuilder();
                sb.AppendLine($"■ 추출 테마군집 (메인 {hits.Count}종목)");
                // Ties in hit count go to the smaller theme. For example, 3 hits in a 10-stock
                // theme rank above 3 hits in a 40-stock theme.
                foreach (var kv in cand.OrderByDescending(kv => kv.Value.Count).ThenBy(kv => sizeOf[kv.Key]).Take(8))
                {
                    var thName = names.FirstOrDefault(t => t.id == kv.Key)?.themaName ?? ("테마" + kv.Key);
                    var brks = kv.Value.Where(v => v.라벨.Contains("돌파")).Select(v => v.종목명).ToList();   // 사선돌파도 포함
                    var gul = kv.Value.Where(v => v.라벨.Contains("걸침")).Select(v => v.종목명).ToList();
                    var etc = kv.Value.Where(v => !v.라벨.Contains("돌파") && !v.라벨.Contains("걸침")).Select(v => v.종목명).ToList();
                    var parts = new List<string>();
                    if (brks.Count > 0) parts.Add($"돌파{brks.Count}: " + string.Join("·", brks));
                    if (gul.Count > 0) parts.Add($"걸침{gul.Count}: " + string.Join("·", gul));
                    if (etc.Count > 0) parts.Add($"기타{etc.Count}: " + string.Join("·", etc));
                    // The "/size" suffix is omitted when the theme size is unknown (0).
                    string cap = sizeOf[kv.Key] > 0 ? $"/{sizeOf[kv.Key]}" : "";
                    // 같은 테마 타종목의 앞선 슈팅 이력이 있으면 추가 표시
                    var peerShootInfo = MarketTrendAnalyzer.PeerShooting(kv.Key, null, DateTime.Now);
                    string peerShootHint = peerShootInfo != null ? $" ★기주행(슈팅{peerShootInfo.Peers}·첫D-{peerShootInfo.FirstDk})" : "";
                    sb.AppendLine($"  {thName} {kv.Value.Count}{cap}{peerShootHint} — {string.Join(" / ", parts)}");
                }
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>일봉 목록(BongDay)을 캔들 데이터(CandleData)로 변환.</summary>
        private static List<CandleData> ToCandleData(List<BongDay> days)
        {
            var list = new List<CandleData>(days.Count);
            foreach (var d in days)
            {
                list.Add(new CandleData
                {
                    Date = d.날자,
                    Open = (decimal)d.시가,
                    High = (decimal)d.고가,
                    Low = (decimal)d.저가,
                    Close = (decimal)d.종가,
                    Volume = (long)d.거래량
                });
            }
            return list;
        }

        /// <summary>정답지 차트와의 부합률(%) — 매칭 실패·오류 시 0.</summary>
        private static double 정답지부합률(List<CandleData> candles)
        {
            try
            {
                // pct is used only when the match succeeds. Otherwise, and on any exception, the
                // result is 0.
                return ChartSimilarity.TryMatchPct(candles, out double pct, out string _) ? pct : 0d;
            }
            catch
            {
                return 0d;
            }
        }

        /// <summary>예비 목록 라벨 — 판정 결과(강등·특수 라벨·제외 보류·메모 키워드)에 따라 세부 라벨을 붙임.</summary>
        private static string 예비라벨(JudgeResult j)
        {
            string note = j?.Note ?? "";
            // Checks run in order and the first match wins: demotion, then special labels, then
            // excluded family, then note keywords.
            if (j != null && j.Demote) return j.Label + "·" + (j.Shape ?? "형태강등");
            if (j != null && j.Label == "사선선아래") return "사선선아래";
            if (j != null && j.Label == "돌파유지") return "돌파유지";
            if (j != null && j.Label == "신고가랠리") return "신고가랠리";
            if (j != null && j.Family == PatternFamily.제외)
            {
                if (note.Contains("붕괴일사선보류")) return "보류·붕괴일";
                if (note.Contains("사선위반보류")) return "보류·사선위반";
                return "보류";
            }
            // Keywords are tested in this order, so a note holding several of them gets the
            // earliest one's label.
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

        /// <summary>그리드 행 업서트 — 같은 종목이 있으면 값이 바뀐 경우에만 교체, 없으면 추가. 회차 출현 코드에 기록.</summary>
        private static void 그리드업서트(BindingList<ViewItem> list, ViewItem item, HashSet<string> roundCodes)
        {
            // The code is recorded even when the row is unchanged, so the removal pass keeps it.
            roundCodes.Add(item.종목코드);
            for (int i = 0; i < list.Count; i++)
            {
                var cur = list[i];
                if (cur.종목코드 != item.종목코드) continue;
                // Distance and match differences under 0.05 are ignored. For example, 거리 1.20 to
                // 1.23 keeps the old row, which avoids replacing rows over tiny changes.
                if (cur.라벨 != item.라벨 || cur.저항선 != item.저항선 || Math.Abs(cur.거리 - item.거리) >= 0.05
                    || Math.Abs(cur.부합 - item.부합) >= 0.05 || cur.검수 != item.검수)
                    list[i] = item;
                return;
            }
            list.Add(item);
        }

        /// <summary>이번 회차에 나오지 않은 종목 행을 목록에서 제거.</summary>
        private static void 회차미출현제거(BindingList<ViewItem> list, HashSet<string> roundCodes)
        {
            // Iterating backwards keeps RemoveAt from shifting indices that have not been visited
            // yet.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (!roundCodes.Contains(list[i].종목코드)) list.RemoveAt(i);
            }
        }
    }
}
