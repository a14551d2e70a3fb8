using ChartForm;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using HEALER.Data;
using HEALER.Rules;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static HEALER.GlobalCurrent;
using static HEALER.GlobalSetting;
using static HEALER.GlobalValue;

namespace HEALER
{
    public partial class ucChoochool : DevExpress.XtraEditors.XtraUserControl
    {
        // ── 분봉 추출: 전 종목(필터된 전량) + 맵 재구축 ─────────────────
        private void 분봉추출토글()
        {
            시작Min = !시작Min;
            if (시작Min)
            {
                // Bumping the generation makes any earlier loop and every UI callback it queued
                // stale; the loop and ExtractUiInvokeMin both compare against this value.
                int gen = Interlocked.Increment(ref _extractGenMin);
                string 회차번호 = 새회차번호();
                // The review-gate setting is captured once, so toggling it mid-run cannot split
                // one round between direct display and the review queue.
                bool 검수모드 = 검수게이트ON;
                // The upsert records every code it shows this round in this set, and 분봉완료 removes
                // grid rows whose codes are not in it, so it must start empty for each round.
                _roundMinCodes.Clear();
                // 분봉은 deep clone 불필요 — 읽기 전용(스냅샷/마지막봉)만 사용
                jmListMin = jmDic.Values.ToList();
                // The spin value is in units of 100 million won. For example, 500 gives
                // 50,000,000,000 for comparison with 시가총액.
                시가총액제한억Min = (double)spinSichongLimit_Min.Value * 1_0000_0000;
                // The trading-value spin is multiplied by 100 to match the unit of jm.거래대금. For
                // example, 300 gives 30,000.
                거래대금제한Min = (double)spinGuraedaegumLimit_Min.Value * 100d;
                // 스위치 시점 값 스냅샷
                시총이하모드Min = _시총이하_Min;
                표시셋Min = GlobalSetting.MinDispLabels;
                spinSichongLimit_Min.Enabled = false;
                spinGuraedaegumLimit_Min.Enabled = false;
                btnStart_Min.Text = "추출중..";
                Task.Run(() =>
                {
                    try
                    {
                        분봉추출_전체대상(gen, 회차번호, 검수모드);
                    }
                    catch (System.Exception ex)
                    {
                        // 루프 예외 시에도 정지 상태로 복구(버튼 "추출" 고정 방지)
                        try { MyLog.WriteNetLog($"[분봉추출] 루프 예외 — 중단·상태복구: {ex}"); } catch { }
                        // The UI reset is routed through the generation filter, so a failure in a
                        // superseded run cannot re-enable the controls while a newer run is
                        // active.
                        ExtractUiInvokeMin(gen, () =>
                        {
                            시작Min = false;
                            spinSichongLimit_Min.Enabled = true;
                            spinGuraedaegumLimit_Min.Enabled = true;
                            btnStart_Min.Text = "추출";
                        });
                    }
                });
            }
            else
            {
                // The loop condition reads the generation on every stock, so it ends at the next
                // iteration. Callbacks already queued with the old gen are dropped.
                Interlocked.Increment(ref _extractGenMin);   // 루프 즉시 중단
                spinSichongLimit_Min.Enabled = true;
                spinGuraedaegumLimit_Min.Enabled = true;
                btnStart_Min.Text = "추출";
            }
        }

        // 전 종목 대상 추출 루프. UI 반영은 일괄 UI브리지(gen 필터)로 — 일봉과 동일 패턴.
        private void 분봉추출_전체대상(int gen, string 회차번호, bool 검수모드)
        {
            List<ViewItem> 검수대기 = new List<ViewItem>();
            var list = jmListMin;
            // Both the start flag and the generation are checked on each pass. A stop or a restart
            // ends this loop before the next stock.
            for (int i = 0; (i < list.Count) && (시작Min && gen == Volatile.Read(ref _extractGenMin)); i++)
            {
                var jm = list[i];
                // In "at or below" mode, stocks above the limit are skipped. Otherwise, stocks
                // below the limit are skipped, so a stock exactly at the limit passes in both
                // modes.
                if (시총이하모드Min ? (jm.시가총액 > 시가총액제한억Min) : (jm.시가총액 < 시가총액제한억Min))
                    continue;
                if (jm.거래대금 < 거래대금제한Min)
                    continue;

                bool 제외중;
                lock (_추출제외락)   // UI 스레드 OnTag_Min 삭제와 동시 순회 경합 방지
                {
                    var _x = 추출제외리스트.Find(x => x.종목코드 == jm.종목코드);
                    // The exclusion stays in force through its end date inclusive and lapses the
                    // next day.
                    제외중 = _x != null && DateTime.Now.Date <= _x.제한날짜.Date;
                }
                if (제외중)
                    continue;

                // 분봉 스냅샷 — 봉수가 기준에 못 미치면 스킵
                var bars = jm.Get분봉Snapshot(true);
                // The bar count is compared against 추출차단시각, so the number of bars a stock must
                // already have depends on that value.
                if (bars.Count < 추출차단시각)
                    continue;
                // Only the last 분봉기간봉수 bars are converted, which bounds the classifier's window.
                var candles = ToCandleDataMin(bars, 분봉기간봉수);

                int todayCount = 0;
                DateTime today = DateTime.Today;
                // Bars are counted backward from the newest until the first bar from another day,
                // so only the unbroken tail of today's bars is counted.
                for (int ti = candles.Count - 1; ti >= 0; ti--)
                {
                    if (candles[ti].Date.Date == today) todayCount++;
                    else break;
                }
                // At least two of today's bars are required. A single bar, or none before the
                // session's first bars, gives no match.
                bool 당일충분 = todayCount > 1;

                if (!(당일충분
                      && PatternClassifier.NearResistanceScreen(candles, 120, 1.05M, true)))
                    continue;
                JudgeResult judge = PatternClassifier.Classify(candles);
                string 라벨 = 분봉라벨(judge, candles, 표시셋Min);
                if (라벨 == null)
                    continue;

                // The distance is the percent of the last close above the resistance. For example,
                // a close of 10,300 against resistance 10,000 gives 3.0. With no resistance it is
                // 0.
                double _거리Min = (judge != null && judge.Resistance > 0M)
                    ? (double)((candles[candles.Count - 1].Close / judge.Resistance - 1M) * 100M) : 0;

                if (!검수모드)
                {
                    분봉디스플레이(gen, jm, judge, 라벨, DateTime.Now, 정답지부합률(candles), _거리Min);
                }
                else
                {
                    var item = new ViewItem(jm, judge, DateTime.Now, _거리Min, 라벨, 정답지부합률(candles));
                    검수기록 cached;
                    lock (_검수락) { _검수캐시MIN.TryGetValue(item.종목코드, out cached); }
                    // A cached item that passed review is shown directly with its earlier verdict.
                    // A failed item with the same label is silently dropped. Only new or
                    // relabelled items are queued.
                    if (cached != null && cached.통과)
                    {
                        item.검수 = 검수표시문구(cached.판정);
                        분봉디스플레이항목(gen, item);
                    }
                    else if (cached == null || cached.라벨 != item.라벨)
                    {
                        검수대기.Add(item);
                    }
                }
            }

            // Items waiting for review are handed over only after the whole scan, so the queue is
            // registered once per round.
            분봉완료(gen, 회차번호, 검수모드, 검수대기);
        }

        // 분봉 목록의 마지막 cap 개를 캔들로 변환
        private static List<CandleData> ToCandleDataMin(List<JM.MinBar> bars, int cap)
        {
            int startIdx = 0;
            // Only the most recent cap bars are kept. For example, 500 bars with cap 300 start at
            // index 200. If there are fewer bars than cap, all are used.
            if (bars.Count > cap) startIdx = bars.Count - cap;

            var 결과 = new List<CandleData>(bars.Count - startIdx);
            for (int i = startIdx; i < bars.Count; i++)
            {
                var b = bars[i];
                결과.Add(new CandleData
                {
                    Date = b.시각,
                    Open = (decimal)b.시가,
                    High = (decimal)b.고가,
                    Low = (decimal)b.저가,
                    Close = (decimal)b.종가,
                    Volume = (long)b.거래량
                });
            }
            return 결과;
        }

        // 일봉 라벨과 동일한 매핑 + 수평 라벨은 저항선 대비 ±2% 이내만 "수평근접".
        // 표시셋은 추출 시작 시점 스냅샷 인수로 받음(추출 중 체크 변경 방지) — 일봉 Run 과 동일 규칙
        private static string 분봉라벨(JudgeResult j, List<CandleData> candles, System.Collections.Generic.HashSet<string> 표시셋Run)
        {
            if (j == null)
                return null;

            string 표시라벨 = null;
            // 이중돌파 is shown under the same 수평돌파 label.
            if (j.Label == "수평돌파" || j.Label == "이중돌파")
                표시라벨 = "수평돌파";
            else if (j.Label == "수평걸침" || j.Label == "사선돌파" || j.Label == "사선걸침" || j.Label == "지지걸침")
                표시라벨 = j.Label;
            else if (j.Label == "돌파유지")
                표시라벨 = "수평유지";
            else if (j.Family == PatternFamily.수평파생 && j.Label == "수평"
                     && j.Resistance > 0M)
            {
                decimal closeNow = candles[candles.Count - 1].Close;
                decimal _근접Min = closeNow / j.Resistance - 1M;
                // A flat pattern counts as near only within ±2% of resistance. For example,
                // resistance 10,000 accepts closes from 9,800 to 10,200.
                if (_근접Min >= -0.02M && _근접Min <= 0.02M)
                    표시라벨 = "수평근접";
            }

            if (표시라벨 == null)
                return null;

            // A null snapshot falls back to the live setting. A null or empty set hides every
            // label.
            var 표시셋 = 표시셋Run ?? GlobalSetting.MinDispLabels;   // 추출 시작 시점 스냅샷
            if (표시셋 == null || !표시셋.Contains(표시라벨))
                return null;
            return 표시라벨;
        }

        // ── UI 반영: 일괄 UI 브리지(gen 필터) — 일봉 패턴 동일 ──
        // BeginInvoke 경유(Invoke 는 모달 대화상자 중 교착 위험).
        private void ExtractUiInvokeMin(int gen, System.Action act)
        {
            try
            {
                // Without a handle, BeginInvoke would throw, so the action is dropped instead. The
                // catch also absorbs a race with disposal.
                if (!IsHandleCreated || IsDisposed)
                    return;
                BeginInvoke((MethodInvoker)(() =>
                {
                    // The generation is checked again on the UI thread, because a stop or restart
                    // can happen between queuing and running.
                    if (gen != _extractGenMin)
                        return;
                    act();
                }));
            }
            catch { }
        }

        private void 분봉디스플레이(int gen, JM _jm, JudgeResult _judge, string _라벨, DateTime _date, double _부합, double _거리 = 0)
        {
            분봉디스플레이항목(gen, new ViewItem(_jm, _judge, _date, _거리, _라벨, _부합));
        }

        private void 분봉디스플레이항목(int gen, ViewItem it)
        {
            ExtractUiInvokeMin(gen, () =>
            {
                그리드업서트(listViewMin, it, _roundMinCodes);
                lblCount_MIn.Text = listViewMin.Count.ToString("#,0");
            });
        }

        // 전 종목 순회 완료 → 미출현 삭제 + 검수 큐 일괄 등록 + 저항선 맵 재구축 (gen 필터)
        private void 분봉완료(int gen, string 회차번호, bool 검수모드, List<ViewItem> 검수대기)
        {
            ExtractUiInvokeMin(gen, () =>
            {
                // Rows whose codes were not upserted in this round are removed. This relies on
                // _roundMinCodes having been cleared when the round started.
                회차미출현제거(listViewMin, _roundMinCodes);
                lblCount_MIn.Text = listViewMin.Count.ToString("#,0");
                // The start flag is cleared before the map rebuild and the notifications, so row
                // selection and the auto timer are unblocked.
                시작Min = false;
                분봉저항선맵재구축();

                spinSichongLimit_Min.Enabled = true;
                spinGuraedaegumLimit_Min.Enabled = true;
                btnStart_Min.Text = "추출";

                // The voice alert runs before the history is written, because it treats as new
                // every code with no entry in the last hour. Writing the history first would
                // silence every alert.
                분봉완료음성알림();
                분봉이력기록();

                if (검수모드)
                {
                    검수큐등록_분봉(회차번호, 검수대기);
                }
            });
        }

        // 장중 분봉 자동추출 타이머: 조건 점검 후 간격이 지나면 추출 시작.
        // 토글 OFF→ON 전이 시 이력 비움 → 이미 추출된 종목 포함 전종목 스캔.
        private void MinAutoExtractTimer_Tick(object sender, EventArgs e)
        {
            bool wantOn = GlobalSetting.MinExtractAuto;
            // Only on an off-to-on transition are the history and the interval anchor discarded,
            // so the first automatic round reannounces everything and starts immediately.
            if (wantOn && !_prevMinAutoOn)
            {
                _extractHistoryMin.Clear();
                _lastAutoExtractMin = DateTime.MinValue;   // 이전 간격 앵커 폐기
            }
            _prevMinAutoOn = wantOn;

            if (!wantOn) return;
            if (추출차단중) return;
            if (시작Min) return;     // 추출 진행 중이면 중복 실행 차단
            if (첫체결날경계리셋()) return; // 첫체결 날짜경계 → 회차·맵 리셋

            long t0 = Interlocked.Read(ref _firstTickTicks);
            if (t0 == 0) return; // 장전/첫 체결 전

            DateTime now = DateTime.Now;
            // The timer waits until one minute has passed since the first trade.
            if (now < new DateTime(t0).AddMinutes(1)) return; // 장 시작 첫 1분은 건너뜀

            // An interval of 0 or less is raised to 1 minute.
            int interval = Math.Max(1, GlobalSetting.MinExtractAutoMinutes);
            if (_lastAutoExtractMin != DateTime.MinValue
                && now < _lastAutoExtractMin.AddMinutes(interval)) return; // 이전 자동추출 + 간격 전

            // Reading Handle forces it to be created. Without a handle, ExtractUiInvokeMin would
            // drop every completion callback and 시작Min would never reset.
            if (!IsHandleCreated) { _ = Handle; } // 콜백 UI 액션 대비 핸들 선생성
            // The anchor is set when a round is triggered, not when it finishes, so long scans
            // shorten the gap to the next round.
            _lastAutoExtractMin = now; // 실제 자동추출 트리거 시 앵커 갱신
            분봉추출토글(); // 자동 시작 — 신규/동일 종목 모두 포함
        }

        // ── 분봉 자동추출 간격 UI ──
        private void BtnMinAutoExtract_Min_Click(object sender, EventArgs e)
        {
            // Only whole minutes from 1 to 1440 (one day) are accepted. Blank or non-numeric input
            // is rejected.
            if (!int.TryParse((txtMinAutoExtract_Min.Text ?? "").Trim(), out int _m)
                || _m < 1 || _m > 1440)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("자동추출 간격은 1~1440 사이의 분(정수)으로 입력하세요.", "분봉 자동추출 간격", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            GlobalSetting.SaveMinExtractAutoMinutes(_m);
            lblMinAutoExtract_Min.Text = _m.ToString() + " 분 마다";
        }

        // 당일 최근 1시간 이력 없는 신규 종목 — 음성알림 공용 판정
        private List<ViewItem> 분봉최근이력없는신규()
        {
            var 신규 = new List<ViewItem>();
            DateTime now = DateTime.Now;
            foreach (var it in listViewMin)
            {
                if (string.IsNullOrEmpty(it.종목코드)) continue;
                DateTime prev;
                // A code counts as recent only if it was recorded today less than one hour ago. A
                // recording from yesterday counts as new.
                bool 최근 = _extractHistoryMin.TryGetValue(it.종목코드, out prev)
                            && prev.Date == now.Date
                            && (now - prev) < TimeSpan.FromHours(1);
                if (!최근)
                    신규.Add(it);
            }
            return 신규;
        }

        // 사운드 체크 상태면 신규 종목(수평유지 제외)을 음성으로 알림 — 신규 0건이면 무음
        private void 분봉완료음성알림()
        {
            if (!chkSound_Min.Checked) return;
            var 신규 = 분봉최근이력없는신규();
            // Items labelled 수평유지 are never announced.
            신규.RemoveAll(v => v.라벨 == "수평유지");
            if (신규.Count == 0)
                return;
            var sb = new System.Text.StringBuilder("분봉, ");
            // At most 10 names are spoken. For example, 13 new items read 10 names followed by "외
            // 3종목".
            for (int i = 0; i < 신규.Count && i < 10; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(신규[i].종목명).Append(' ').Append(신규[i].라벨);
            }
            if (신규.Count > 10)
                sb.Append(" 외 ").Append(신규.Count - 10).Append("종목");
            MyTts.Speak(sb.ToString());
        }

        // 금회 표시 종목 이력 기록 — 일봉 이력과 별도
        private void 분봉이력기록()
        {
            var now = DateTime.Now;
            foreach (var it in listViewMin)
            {
                if (string.IsNullOrEmpty(it.종목코드)) continue;
                _extractHistoryMin[it.종목코드] = now;
            }
        }

        private void dgvRadarMin_FocusedRowObjectChanged(object sender, FocusedRowObjectChangedEventArgs e)
        {
            // Negative handles are group or header rows.
            if (e.FocusedRowHandle > -1)
                분봉행선택(dgvRadarMin.GetFocusedRow() as ViewItem);
        }

        private void dgvRadarMin_RowCellClick(object sender, RowCellClickEventArgs e)
        {
            if (e.RowHandle > -1)
                분봉행선택(dgvRadarMin.GetFocusedRow() as ViewItem);
        }

        // 북마크 종목 Gold 표시
        private void dgvRadarMin_RowCellStyle(object sender, RowCellStyleEventArgs e)
        {
            if (e.RowHandle < 0) return;
            var vii = dgvRadarMin.GetRow(e.RowHandle) as ViewItem;
            if (vii == null || String.IsNullOrEmpty(vii.종목코드)) return;
            if (GetBookmarkShcodes().Contains(vii.종목코드))
                e.Appearance.ForeColor = Color.Gold;
        }

        // 분봉 그리드 행선택 핸들러 공용부
        private void 분봉행선택(ViewItem vii)
        {
            if (vii == null) return;
            // Selection changes are ignored while an extraction is running.
            if (시작Min) return;                                  // 추출 중 선택 이동 방지
            if (String.IsNullOrEmpty(vii.종목코드)) return;   // 플레이스홀더 행
            GlobalCurrent.종목선정(vii.종목코드);
        }

        // 분봉 표시 종목의 저항선 맵을 차트 쪽에 넘김
        private void 분봉저항선맵재구축()
        {
            Dictionary<string, double> _맵Min = new Dictionary<string, double>(listViewMin.Count);
            foreach (var it in listViewMin)
            {
                if (String.IsNullOrEmpty(it.종목코드)) continue;
                // Codes without a positive resistance are left out of the chart map.
                if (it.저항선 <= 0) continue;
                _맵Min[it.종목코드] = (double)it.저항선;
            }
            GlobalCurrent.분봉추출저항선맵설정(_맵Min);
        }

        private void spinIDX_Click(object sender, EventArgs e)
        {
            if (sender is DevExpress.XtraEditors.SpinEdit spinEdit)
                spinEdit.SelectAll();
        }

        // Tab1 — 포커스 행으로 추출라인·종목연동·명분 표시
        private void dgvRadar_FocusedRowObjectChanged(object sender, FocusedRowObjectChangedEventArgs e)
        {
            if (e.FocusedRowHandle > -1)
            {
                ViewItem vii = dgvRadar.GetFocusedRow() as ViewItem;
                if (vii != null)
                {
                    추출라인적용(vii);
                    종목연동(vii);
                    ShowMyungbun(vii);
                }
            }
        }

        private void dgvRadar_RowCellClick(object sender, RowCellClickEventArgs e)
        {
            if (e.RowHandle > -1)
            {
                ViewItem vii = dgvRadar.GetFocusedRow() as ViewItem;
                if (vii != null)
                {
                    추출라인적용(vii);
                    종목연동(vii);
                }
            }
        }

        // Tab2 — Tab1 과 동일하게 포커스 행으로 종목연동
        private void dgvRadar2_FocusedRowObjectChanged(object sender, FocusedRowObjectChangedEventArgs e)
        {
            if (e.FocusedRowHandle > -1)
            {
                ViewItem vii = dgvRadar2.GetFocusedRow() as ViewItem;
                추출라인적용(vii);
                종목연동(vii);
            }
        }

        private void dgvRadar2_RowCellClick(object sender, RowCellClickEventArgs e)
        {
            if (e.RowHandle > -1)
            {
                ViewItem vii = dgvRadar2.GetFocusedRow() as ViewItem;
                추출라인적용(vii);
                종목연동(vii);
            }
        }

        private void dgvRadar2_RowCellStyle(object sender, RowCellStyleEventArgs e)
        {
            if (e.RowHandle < 0) return;
            var vii = dgvRadar2.GetRow(e.RowHandle) as ViewItem;
            if (vii == null || String.IsNullOrEmpty(vii.종목코드)) return;
            if (GetBookmarkShcodes().Contains(vii.종목코드))
                e.Appearance.ForeColor = Color.Gold;
        }

        private void 종목연동(ViewItem _viewItem)
        {
            종목연동코드(_viewItem?.종목코드);
        }

        // 추출된 저항선 라인 체크박스 — 체크 시 차트에 반영, 해제 시 소거
        private void ChkChooChoolLine_CheckedChanged(object sender, EventArgs e)
        {
            if (chkChooChoolLine.Checked)
                추출라인적용(추출라인포커스행());
            else
                GlobalCurrent.추출차트라인설정(null);
        }

        // 현재 보이는 그리드의 포커스 행
        private ViewItem 추출라인포커스행()
        {
            // Any page other than tabNavigationPage3 uses the first grid.
            if (tabPane1.SelectedPage != tabNavigationPage3)
                return dgvRadar.GetFocusedRow() as ViewItem;
            return dgvRadar2.GetFocusedRow() as ViewItem;
        }

        // 포커스 행의 판정으로 차트 추출선 갱신 — 체크 해제 상태면 무시
        private void 추출라인적용(ViewItem vii)
        {
            // 그리드 일괄 교체 중 포커스 변경 연쇄로 인한 재진입 차단
            if (_gridApplying) return;
            if (!chkChooChoolLine.Checked) return;
            GlobalCurrent.추출차트라인설정(추출라인만들기(vii));
        }

        // 사선 계열은 두 점(날자1/가격1 → 날자2/가격2)의 사선, 그 외는 수평 저항선
        private static GlobalCurrent.ChoochoolChartLine 추출라인만들기(ViewItem vii)
        {
            JudgeResult j = vii?.Judge;
            if (j == null) return null;
            // A diagonal line needs a first date and a positive second price. Otherwise the code
            // falls back to a horizontal resistance line, or to none.
            if (j.Family == PatternFamily.사선 && j.DiagDate1 != default(DateTime) && j.DiagPrice2 > 0M)
            {
                return new GlobalCurrent.ChoochoolChartLine
                {
                    종목코드 = vii.종목코드,
                    사선 = true,
                    날자1 = j.DiagDate1,
                    가격1 = (double)(j.DiagPrice1),
                    날자2 = j.DiagDate2,
                    가격2 = (double)(j.DiagPrice2)
                };
            }
            if (j.Resistance > 0M)
            {
                return new GlobalCurrent.ChoochoolChartLine
                {
                    종목코드 = vii.종목코드,
                    사선 = false,
                    저항선 = (double)(j.Resistance)
                };
            }
            return null;
        }

        // 그리드 일괄 교체 중이면 종목 선정 생략
        private void 종목연동코드(string tmpCode)
        {
            if (_gridApplying) return;
            if (String.IsNullOrEmpty(tmpCode)) return;
            GlobalCurrent.종목선정(tmpCode);
        }

        // 특정일자 추출 — 사용자가 지정한 과거 일자를 마지막 봉으로 삼아 전 종목의 신호를 판독
        private static bool 특정일자신호라벨(string label)
        {
            // This is the set of labels treated as signals for a past date. Items with these
            // labels go to the main list and, when review is on, to the review queue.
            return label == "수평걸침" || label == "수평돌파" || label == "이중돌파"
                || label == "사선걸침" || label == "사선돌파" || label == "지지걸침";
        }

        // 라벨 정렬 순서(돌파 → 걸침 → …)
        private static int 특정일자라벨순위(string label)
        {
            if (label == "수평돌파") return 0;
            if (label == "사선돌파") return 1;
            if (label == "수평걸침") return 2;
            if (label == "사선걸침") return 3;
            if (label == "지지걸침") return 4;
            // Labels not listed above fall into broader ranks by substring. OrderBy is stable, so
            // ties keep their insertion order.
            if (label != null && label.Contains("돌파")) return 5;
            if (label != null && label.Contains("사선")) return 6;
            return 7;
        }

        // 일자 입력 파싱 — yyMMdd(앞에 20 자동 부착) 또는 yyyyMMdd
        private static DateTime? 특정일자파싱(string raw)
        {
            string t = (raw ?? "").Trim();
            // A 6-digit entry is always placed in the 2000s. For example, 240315 becomes 20240315.
            if (t.Length == 6) t = "20" + t;
            if (t.Length != 8) return null;
            if (!DateTime.TryParseExact(t, "yyyyMMdd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out DateTime d))
                return null;
            return d.Date;
        }

        private void BtnStart_Test_Click(object sender, EventArgs e)
        {
            if (_testRunning) return;

            DateTime? 파싱 = 특정일자파싱(txtDate_Test.Text);
            if (파싱 == null)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("날짜 형식이 올바르지 않습니다. yyMMdd 또는 yyyyMMdd로 입력하세요.", "특정일자 추출");
                return;
            }
            DateTime 기준일 = 파싱.Value;

            // 기준 종목 일봉에 기준일이 없으면 빈 표 방지용 거부
            JM ref005930;
            // When code 005930 is present, its daily bars decide whether the date is a trading
            // day. If it is absent, the check is skipped.
            if (jmDic.TryGetValue("005930", out ref005930) && ref005930.serverDayList != null)
            {
                bool 기준일포함 = false;
                lock (ref005930.chartLock)
                {
                    List<BongDay> srv = ref005930.serverDayList;
                    // The scan runs from the newest bar and stops at the first older date,
                    // assuming the bars are in ascending date order.
                    for (int i = srv.Count - 1; i >= 0; i--)
                    {
                        DateTime d = srv[i].날자.Date;
                        if (d == 기준일) { 기준일포함 = true; break; }
                        if (d < 기준일) break;
                    }
                }
                if (!기준일포함)
                {
                    DevExpress.XtraEditors.XtraMessageBox.Show($"{기준일:yyyy-MM-dd}은(는) 일봉에 없는 날짜입니다(휴장일 또는 보유 범위 밖).", "특정일자 추출");
                    return;
                }
            }

            _testRunning = true;
            string 회차번호 = 새회차번호();

            btnStart_Test.Text = "추출중";
            btnStart_Test.Enabled = false;
            listViewTest.Clear();
            spinIDX_Test.Value = 0;
            // The unit is 100 million won, the same as in minute extraction.
            double 시총제한 = (double)spinSichongLimit_Test.Value * 100000000d;
            bool 이하모드 = _시총이하_Test;   // 스위치 시점 스냅샷(추출 중 토글 무시)
            // 추출 대상 스냅샷을 UI 스레드에서 확정
            List<JM> 대상 = jmDic.Values.ToList();
            lblTotal_Test.Text = $"/ {대상.Count:#,#}";
            lblCount_Test.Text = "0";

            Task.Run(() =>
            {
                try
                {
                    List<ViewItem> 결과 = new List<ViewItem>();
                    List<ViewItem> 예비 = new List<ViewItem>();   // 신호 라벨이 아닌 근접 보충분

                    for (int i = 0; i < 대상.Count; i++)
                    {
                        var jm = 대상[i];

                        // Progress is posted every 32 stocks to limit UI traffic.
                        if ((i & 31) == 0 && IsHandleCreated)
                        {
                            int idx = i;
                            BeginInvoke((Action)(() => { spinIDX_Test.Value = idx; }));
                        }

                        if (이하모드 ? (jm.시가총액 > 시총제한) : (jm.시가총액 < 시총제한))
                            continue;

                        bool 제외중;
                        lock (_추출제외락)   // UI 스레드 OnTag_Min 삭제와 동시 순회 경합 방지
                        {
                            var _x = 추출제외리스트.Find(x => x.종목코드 == jm.종목코드);
                            제외중 = _x != null && DateTime.Now.Date <= _x.제한날짜.Date;
                        }
                        if (제외중)
                            continue;

                        // 기준일 포함 + 그 이전 기간일수를 원시 일봉으로 수집(마지막 봉은 깊은 사본)
                        List<BongDay> 수집 = null;
                        if (jm.serverDayList != null)
                        {
                            lock (jm.chartLock)
                            {
                            var srv = jm.serverDayList;
                            int end = -1;
                            for (int k = srv.Count - 1; k >= 0; k--)
                            {
                                DateTime d = srv[k].날자.Date;
                                if (d == 기준일) { end = k; break; }
                                if (d < 기준일) break;
                            }
                            if (end >= 0)
                            {
                                // Up to 기간일수 bars are taken ending at the chosen date. For
                                // example, end 400 with 기간일수 250 gives begin 151. Earlier listings
                                // are clipped at index 0.
                                int begin = end + 1 - 기간일수;
                                if (begin < 0) begin = 0;
                                수집 = new List<BongDay>(srv.GetRange(begin, end - begin + 1));
                                // Only the last bar is replaced with a copy, so the rest of the
                                // list still refers to the shared bars.
                                수집[수집.Count - 1] = 수집[수집.Count - 1].CloneBong();  // 깊은 사본 — serverDayList 원시 보호
                            }
                            }
                        }
                        if (수집 == null || 수집.Count == 0)
                            continue;
                        // Suspended-trading flat bars are skipped.
                        if (Is거래정지평봉(수집))
                            continue;

                        List<CandleData> candles = ToCandleData(수집);

                        // The past-date screen accepts a 1.3 band, compared with 1.05 for live
                        // minute bars.
                        if (!(PatternClassifier.NearResistanceScreen(
                                candles, 120, 1.3M, true)))
                            continue;

                        JudgeResult judge = PatternClassifier.Classify(candles);

                        if (!특정일자신호라벨(judge.Label))
                        {
                            // 예비: 수평/사선선아래/돌파유지/신고가랠리 + 보류 사유의 제외 판정
                            bool 하방_본선계열 = (judge.Family == PatternFamily.수평파생 && judge.Label == "수평")
                                || judge.Label == "사선선아래" || judge.Label == "돌파유지"
                                || judge.Label == "신고가랠리"
                                || (judge.Family == PatternFamily.제외 && judge.Note != null && judge.Note.Contains("보류"));
                            if (하방_본선계열)
                            {
                                decimal closeNow = candles[candles.Count - 1].Close;
                                double 거리 = judge.Resistance > 0M
                                    ? (double)((closeNow / judge.Resistance - 1M) * 100M) : 0;
                                예비.Add(new ViewItem(jm, judge, 기준일, 거리, null, 정답지부합률(candles)));
                            }
                            continue;
                        }

                        // Main items get a distance of 0, so only reserve items carry a distance.
                        결과.Add(new ViewItem(jm, judge, 기준일, 0, null, 정답지부합률(candles)));
                    }

                    // 예비는 저항선 거리 높은 순
                    예비.Sort((a, b) => b.거리.CompareTo(a.거리));

                    int 메인수 = 결과.Count;
                    결과.AddRange(예비);

                    List<ViewItem> 적재 = 결과.OrderBy(v => 특정일자라벨순위(v.라벨)).ToList();

                    // If the handle is gone, only the running flag is reset, so later clicks still
                    // work.
                    if (IsHandleCreated)
                    BeginInvoke((Action)(() =>
                    {
                        // 검수 게이트: 신호 라벨은 검수 큐로 넘기고 표에는 나머지만 즉시 적재
                        List<ViewItem> 게이트대기 = null;
                        // The gate setting is read on the UI thread at completion, not at start.
                        if (검수게이트ON)
                        {
                            게이트대기 = 적재.Where(v => 특정일자신호라벨(v.라벨)).ToList();
                            적재 = 적재.Where(v => !특정일자신호라벨(v.라벨)).ToList();
                        }

                        // Events are suspended during the bulk reload and followed by a single
                        // reset, so the grid refreshes once.
                        listViewTest.RaiseListChangedEvents = false;
                        listViewTest.Clear();
                        foreach (var item in 적재)
                            listViewTest.Add(item);
                        listViewTest.RaiseListChangedEvents = true;
                        listViewTest.ResetBindings();

                        // The count shows main items plus reserve items, taken before any items
                        // are moved to the review queue.
                        lblCount_Test.Text = $"{메인수:#,0}+{예비.Count:#,0}";

                        if (게이트대기 != null)
                            검수큐등록_특정일자(회차번호, 기준일, 게이트대기, 적재);

                        검수카운트라벨갱신();

                        spinIDX_Test.Value = 대상.Count;
                        btnStart_Test.Text = "추출";
                        btnStart_Test.Enabled = true;
                        _testRunning = false;
                    }));
                    else
                        _testRunning = false;
                }
                catch (Exception ex)
                {
                    // Only the message is logged here, while the minute extraction logs the full
                    // exception.
                    MyLog.WriteNetLog("[특정일자추출] 예외: " + ex.Message);
                    try
                    {
                        if (IsHandleCreated)
                        BeginInvoke((Action)(() =>
                        {
                            lblCount_Test.Text = "오류";
                            btnStart_Test.Text = "추출";
                            btnStart_Test.Enabled = true;
                            _testRunning = false;
                        }));
                        else
                            _testRunning = false;
                    }
                    catch { _testRunning = false; }
                }
            });
        }
    }
}
