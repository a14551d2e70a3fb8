/*
 * Runs a one-second timer that copies the shared trading-settings array under a lock and, for each
 * setting that has a stock, checks the reserved buy, the staged take-profit and the stop-loss,
 * each enabled by its own global flag. The margin-rate pre-query runs on every tick, before the
 * ledger-ready gate. When a check fires, it first clears its switch or marks its stage, saves the
 * settings, and then sends the order through MaemaeTime.주문전송해야함; sells are split across held
 * slices by 매도분배주문. If an order is rejected, 주문거부트리거복원 restores the switch or stage and stamps
 * 거부복원시각, so every check waits 거부재발동쿨다운분 minutes before firing again. Settings live in a fixed
 * 1000-slot buffer whose first Cnt매매설정 entries are valid, and add, remove, find, snapshot and
 * clear all go through Obj매매설정.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DevExpress.XtraEditors;
using System.Windows.Forms;

namespace HEALER
{
    public static class TradingOperation
    {
        /// <summary>
        /// With System and System.Windows.Forms imported, this is the WinForms timer, so Tick is
        /// raised on the UI thread.
        /// </summary>
        private static Timer tiCheck = new Timer();
        public static bool 매수가능 { get; set; }
        public static bool 익절가능 { get; set; }
        public static bool 손절가능 { get; set; }

        /// <summary>
        /// Fixed capacity: only indexes below Cnt매매설정 are valid, and 매매설정추가 drops any new setting
        /// once all 1000 slots are used.
        /// </summary>
        public static 매매설정[] Array매매설정 { get; set; } = new 매매설정[1000];

        public static int Cnt매매설정 { get; set; }

        /// <summary>
        /// Every read or write of Array매매설정 and Cnt매매설정 in this class takes this lock, so the count
        /// and the slots change together.
        /// </summary>
        private static object Obj매매설정 { get; set; } = new object();

        // 매매설정을 적재한 계좌 (null = 미적재, 전체 소거 시 초기화)
        public static string 매매설정로드계좌 = null;
        /// <summary>
        /// Volatile, so each tick sees the latest value written from any thread; while it is false,
        /// only the margin pre-query runs.
        /// </summary>
        public static volatile bool 장부준비완료 = false;

        // 거부 복원 후 재발동 쿨다운(분)
        public const int 거부재발동쿨다운분 = 10;

        /// <summary>
        /// Init can be called more than once; the flag attaches the Tick handler only the first
        /// time, which keeps each tick from running the checks twice, while Start is called on
        /// every call.
        /// </summary>
        private static bool _초기화됨 = false;
        public static void Init()
        {
            tiCheck.Interval = 1000;
            if (!_초기화됨) { _초기화됨 = true; tiCheck.Tick += new EventHandler(TiCheck_Tick); }
            tiCheck.Start();
        }
        private static void TiCheck_Tick(object sender, EventArgs e)
        {
            // The checks run on a copy so they don't hold the lock while sending orders, and a
            // concurrent removal (which moves the last entry into the freed slot) cannot shift
            // entries during the loop; the setting objects themselves are shared, so changes to m
            // affect the live settings.
            매매설정[] snapshot;
            int cnt;
            lock (Obj매매설정)
            {
                cnt = Cnt매매설정;
                snapshot = new 매매설정[cnt];
                Array.Copy(Array매매설정, snapshot, cnt);
            }

            Check신용율선조회(snapshot, cnt);

            // 잔고(장부) 준비 전에는 매수/익절/손절 검사를 하지 않는다. 신용증거금율 선조회는 게이트 전에 항상 수행한다.
            if (!장부준비완료) return;

            for (int i = 0; i < cnt; i++)
            {
                매매설정 m = snapshot[i];
                if (m == null || m.jm == null) continue;

                if (매수가능)
                    Check예약매수(m);

                if (익절가능)
                    Check익절(m);

                if (손절가능)
                    Check손절(m);
            }
        }

        // 신용증거금율 선조회(예약매수 신용가능 판별용) — 유진 브로커 전용
        private static void Check신용율선조회(매매설정[] snapshot, int cnt)
        {
            // Only the Yujin broker takes part; under any other broker this method does nothing.
            if (Broker.Current is YujinBroker yujinMarginBroker)
            {
                // While a sweep is running, only codes whose rate lies outside the open range
                // 0..100 are queued: a rate of 0 or 100 is queued, a rate of 45 is not.
                if (yujinMarginBroker.MarginSweepActive)
                {
                    // 장부확보 sweep 진행 중: 증거금율 미조회(0 이하 또는 100 이상) 종목만 큐에 넣는다
                    string[] unmeasured = null;
                    int nUnmeasured = 0;
                    for (int i = 0; i < cnt; i++)
                    {
                        매매설정 m = snapshot[i];
                        if (m == null || m.jm == null) continue;
                        if (m.jm.신용증거금율 <= 0 || m.jm.신용증거금율 >= 100)
                        {
                            // The array is allocated only when the first unmeasured code appears,
                            // with cnt as its upper bound; if none appear, nothing is queued.
                            if (unmeasured == null) unmeasured = new string[cnt];
                            unmeasured[nUnmeasured++] = m.jm.종목코드;
                        }
                    }
                    if (unmeasured == null) return;
                    if (nUnmeasured != unmeasured.Length) Array.Resize(ref unmeasured, nUnmeasured);
                    yujinMarginBroker.EnqueueMarginCodes(unmeasured);
                    return;
                }
                // 그 외에는 전 종목으로 sweep 보장
                string[] codes = new string[cnt];
                int n = 0;
                for (int i = 0; i < cnt; i++)
                {
                    if (snapshot[i] == null || snapshot[i].jm == null) continue;
                    codes[n++] = snapshot[i].jm.종목코드;
                }
                if (n != cnt) Array.Resize(ref codes, n);
                yujinMarginBroker.EnsureMarginSweep(codes);
            }
        }

        /// <summary>
        /// Fires only after the cooldown, with no shares held, the switch on, amount remaining, a
        /// positive price above 예약매수호가 and positive usable funds. Quantity is the smaller of the
        /// amount and funds/1.03, divided by the price and truncated: amount 1,000,000, funds
        /// 515,000 → 500,000 / 10,300 = 48 shares.
        /// </summary>
        private static void Check예약매수(매매설정 m)
        {
            // 거부 복원 후 쿨다운 동안은 재발동하지 않는다
            if ((DateTime.Now - m.거부복원시각).TotalMinutes < 거부재발동쿨다운분) return;
            
            // 만약 그 종목에 보유수량이 있다면 예약매수는 하지 않는다
            if (m.jm.통합have.보유수량 > 0) return;

            // 예약매수 스위치가 ON 이어야만 한다.
            if (!m.예약매수스위치) return;
            
            // 잔여 매수할 금액이 없으면 진행하지 않는다.
            if (m.예약매수금액 <= 0) return;

            // 현재가가 없으면 그냥 실패다
            if (m.jm.현재가 <= 0) return;

            // 예약된 가격을 현재가가 상회 하지 않으면 그냥 실패다!
            if (m.jm.현재가 <= m.예약매수호가) return;

            // 주문 가능 운용자금이 0보다 작다면 실패다!
            if (Boyoo.사용가능운용자금 <= 0) return;

            // 매수수량 = 예약매수금액과 사용가능 운용자금(3% 여유분 제외) 중 작은 값 / 현재가
            long 예약매수수량 = Math.Min(m.예약매수금액, (long)(Boyoo.사용가능운용자금 / 1.03)) / (long)m.jm.현재가;

            // 매수할 수량이 없으면 진행하지 않는다.
            if (예약매수수량 <= 0) return;

            // The switch is cleared and saved before the send, so a crash after the send cannot
            // fire it again; if the order is rejected, 주문거부트리거복원 turns it back on.
            m.예약매수스위치 = false;
            // 실송신 전 영속화 — 송신 후 저장 전 종료되어도 트리거가 부활하지 않게 한다
            매매설정즉시저장();

            // 신용매수: 증거금율이 유효(0 초과 100 미만)할 때만 신용코드 "003", 아니면 현금 매수("000")
            string 신용코드 = "000";
            // The credit code is used only when the credit switch is on and the margin rate is
            // strictly between 0 and 100; otherwise the buy goes out as cash and the fallback is
            // logged.
            if (m.신용매수스위치)
            {
                if (m.jm.신용증거금율 > 0 && m.jm.신용증거금율 < 100)
                    신용코드 = "003";
                else
                    // 미수신/100 = 신용불가 → 현금 매수로 폴백
                    MyLog.AddLogMM($"[예약매수] {m.jm.종목코드} 신용매수 설정이나 증거금율 미수신/불가({m.jm.신용증거금율}) — 현금 매수로 폴백");
            }
            // The logic name "예약매수" is the key 주문거부트리거복원 matches on to restore this switch.
            MaemaeTime.주문전송해야함("예약매수", "", m.jm, 신정취.신규주문, 예약매수수량, 0, "2", "03", "", 신용코드, "");
        }
        /// <summary>
        /// Up to five stages; stages 1–4 each sell 기초보유수량 × ratio / 100 minus what was already sent
        /// for that stage, capped at the sellable quantity remaining in this call. Several stages
        /// can fire in one tick when 수익률 meets several thresholds, with RemQty reduced after each
        /// send.
        /// </summary>
        private static void Check익절(매매설정 m)
        {
            if ((DateTime.Now - m.거부복원시각).TotalMinutes < 거부재발동쿨다운분) return;

            // 익절 스위치가 ON 이어야만 한다.
            if (!m.익절스위치) return;

            HAVE have = m.jm.통합have;

            // 매도 가능 수량이 0 이하라면 실패다!
            if (have.매도가능수량 <= 0) return;

            // 단계별 매도수량은 기초보유수량 * 익절비율 기준
            double HaveRate = have.수익률;
            // The base only ratchets upward, so shares sold by earlier stages don't shrink the
            // size of later stages.
            if (have.보유수량 > m.기초보유수량)
                m.기초보유수량 = have.보유수량;
            long BaseQty = m.기초보유수량;
            long RemQty = have.매도가능수량;

            // A stage fires once: its flag is false, its completion date is empty, its threshold
            // is positive and 수익률 has reached that threshold.
            if (!m.익절실행여부1 && string.IsNullOrEmpty(m.익절완료일1) && m.익절실행수익률1 > 0 && HaveRate >= m.익절실행수익률1)
            {
                // The float result is truncated: base 333 at 25% gives 83.25 → 83; if 20 were
                // already sent for this stage, 63 are sold.
                long sellQty = (long)(BaseQty * m.익절실행비율1 / 100f) - m.익절누적송신1;
                if (sellQty > RemQty) sellQty = RemQty;
                if (sellQty > 0)
                {
                    // Flag and date are set before the send, so the stage is already marked done
                    // when the order goes out.
                    m.익절실행여부1 = true;
                    m.익절완료일1 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    long sent = 매도주문(m.jm, sellQty, "익절1");
                    m.익절누적송신1 += sent;
                    // A successful send is saved right away; if 0 shares were sent, the stage is
                    // cleared so it can fire on a later tick.
                    if (sent > 0) { RemQty -= sent; 매매설정즉시저장(); }
                    else if (m.익절실행여부1) { m.익절실행여부1 = false; m.익절완료일1 = ""; }   // 송신 0주면 단계를 되돌린다
                }
            }
            // Stops as soon as no sellable quantity is left for later stages.
            if (RemQty <= 0) return;

            // Same rule as stage 1, using the stage 2 threshold, ratio and sent counter.
            if (!m.익절실행여부2 && string.IsNullOrEmpty(m.익절완료일2) && m.익절실행수익률2 > 0 && HaveRate >= m.익절실행수익률2)
            {
                long sellQty = (long)(BaseQty * m.익절실행비율2 / 100f) - m.익절누적송신2;
                if (sellQty > RemQty) sellQty = RemQty;
                if (sellQty > 0)
                {
                    m.익절실행여부2 = true;
                    m.익절완료일2 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    long sent = 매도주문(m.jm, sellQty, "익절2");
                    m.익절누적송신2 += sent;
                    if (sent > 0) { RemQty -= sent; 매매설정즉시저장(); }
                    else if (m.익절실행여부2) { m.익절실행여부2 = false; m.익절완료일2 = ""; }
                }
            }
            if (RemQty <= 0) return;

            // Same rule as stage 1, using the stage 3 fields.
            if (!m.익절실행여부3 && string.IsNullOrEmpty(m.익절완료일3) && m.익절실행수익률3 > 0 && HaveRate >= m.익절실행수익률3)
            {
                long sellQty = (long)(BaseQty * m.익절실행비율3 / 100f) - m.익절누적송신3;
                if (sellQty > RemQty) sellQty = RemQty;
                if (sellQty > 0)
                {
                    m.익절실행여부3 = true;
                    m.익절완료일3 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    long sent = 매도주문(m.jm, sellQty, "익절3");
                    m.익절누적송신3 += sent;
                    if (sent > 0) { RemQty -= sent; 매매설정즉시저장(); }
                    else if (m.익절실행여부3) { m.익절실행여부3 = false; m.익절완료일3 = ""; }
                }
            }
            if (RemQty <= 0) return;

            // Same rule as stage 1, using the stage 4 fields.
            if (!m.익절실행여부4 && string.IsNullOrEmpty(m.익절완료일4) && m.익절실행수익률4 > 0 && HaveRate >= m.익절실행수익률4)
            {
                long sellQty = (long)(BaseQty * m.익절실행비율4 / 100f) - m.익절누적송신4;
                if (sellQty > RemQty) sellQty = RemQty;
                if (sellQty > 0)
                {
                    m.익절실행여부4 = true;
                    m.익절완료일4 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    long sent = 매도주문(m.jm, sellQty, "익절4");
                    m.익절누적송신4 += sent;
                    if (sent > 0) { RemQty -= sent; 매매설정즉시저장(); }
                    else if (m.익절실행여부4) { m.익절실행여부4 = false; m.익절완료일4 = ""; }
                }
            }
            if (RemQty <= 0) return;

            if (!m.익절실행여부5 && string.IsNullOrEmpty(m.익절완료일5) && m.익절실행수익률5 > 0 && HaveRate >= m.익절실행수익률5)
            {
                // The final stage ignores any ratio and sent counter and sells everything still
                // sellable.
                long sellQty = RemQty;
                if (sellQty > 0)
                {
                    m.익절실행여부5 = true;
                    m.익절완료일5 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    long sent = 매도주문(m.jm, sellQty, "익절5");
                    if (sent > 0) { 매매설정즉시저장(); return; }
                    else if (m.익절실행여부5) { m.익절실행여부5 = false; m.익절완료일5 = ""; }
                }
            }
        }

        // 예약매수/익절/손절 발동 직후 매매설정을 즉시 영속화한다.
        // 저장 실패는 로그로 남기고 최초 1회 팝업으로 알린다.
        private static bool _저장실패알림됨 = false;
        /// <summary>
        /// Each failure is logged, but the popup appears only on the first failure in the process
        /// because _저장실패알림됨 is never reset.
        /// </summary>
        private static void 매매설정즉시저장()
        {
            try
            {
                GlobalSetting.SaveTradeSetting();
            }
            catch (Exception ex)
            {
                MyLog.AddLogMM("[자동매매] ★매매설정 즉시저장 실패: " + ex.Message + " — 비정상 종료 시 발동 트리거 부활(중복 주문) 위험");
                if (!_저장실패알림됨)
                {
                    _저장실패알림됨 = true;
                    UiNotify.ShowAsync("자동매매 설정 저장에 실패했습니다.\n\n" + ex.Message
                        + "\n\n비정상 종료 시 이미 발동한 예약매수/익절/손절이 재발화(중복 주문)할 수 있습니다. 디스크/권한을 확인하세요.", "매매설정 저장 실패");
                }
            }
        }

        // 항상 전량 매도
        // 손절호가 / 손실률 / 5일선 괴리율 / 일간하락율 중 하나라도 충족하면 매도가능수량 전량을 매도한다.
        private static void Check손절(매매설정 m)
        {
            // A zero 거부복원시각 (never rejected) lies far in the past, so the cooldown check passes.
            if ((DateTime.Now - m.거부복원시각).TotalMinutes < 거부재발동쿨다운분) return;

            if (!m.손절스위치) return;

            if (m.jm.현재가 <= 0) return;

            HAVE have = m.jm.통합have;
            if (have.매도가능수량 <= 0) return;

            // The first condition that matches wins and later ones are skipped, so the log names
            // exactly one reason. A threshold of zero disables its condition, and Math.Abs means 3
            // and -3 both mean a drop of 3%.
            string 발동조건 = null;
            if (발동조건 == null && m.손절_호가 > 0 && m.jm.현재가 < m.손절_호가)
                발동조건 = $"현재가:{m.jm.현재가} < 손절호가:{m.손절_호가}";
            if (발동조건 == null && m.손절_손실률 != 0 && have.수익률 <= -Math.Abs(m.손절_손실률))
                발동조건 = $"수익률:{have.수익률:F2}% <= 손절손실률:{-Math.Abs(m.손절_손실률)}%";
            if (발동조건 == null && m.손절_5일선하락율 != 0 && m.jm.이동평균5일 > 0)
            {
                // Gap from the 5-day average in percent: price 9,500 against an average of 10,000
                // gives -5%, which fires at a threshold of 4.
                double 괴리율 = (m.jm.현재가 - m.jm.이동평균5일) / m.jm.이동평균5일 * 100f;
                if (괴리율 <= -Math.Abs(m.손절_5일선하락율))
                    발동조건 = $"현재가:{m.jm.현재가} 5일선:{m.jm.이동평균5일:F0} 괴리:{괴리율:F2}% <= {-Math.Abs(m.손절_5일선하락율)}%";
            }
            if (발동조건 == null && m.손절_일간하락율 != 0 && m.jm.등락률 <= -Math.Abs(m.손절_일간하락율))
                발동조건 = $"등락률:{m.jm.등락률:F2}% <= 손절일간하락율:{-Math.Abs(m.손절_일간하락율)}%";

            if (발동조건 == null) return;

            long 의도수량 = have.매도가능수량;
            // The switch is cleared before the send; if 0 shares go out, it is turned back on
            // below and the stop-loss waits to fire again.
            m.손절스위치 = false;
            long 실송신 = 매도주문(m.jm, 의도수량, "손절");
            MyLog.AddLogMM($"[손절] {m.jm.종목코드} 발동({발동조건}) — 매도가능 {의도수량}주 중 실송신 {실송신}주" + (실송신 <= 0 ? " ★0주 송신=스위치 유지(재발동 대기)" : ""));
            if (실송신 > 0) { 매매설정즉시저장(); return; }
            // 송신 0주면 스위치를 되살려 재발동을 기다린다
            if (!m.손절스위치) m.손절스위치 = true;
        }

        // 익절/손절 공용 매도 — 가격 0, 호가유형 "03"으로 슬라이스 분배 매도
        private static long 매도주문(JM _jm, long _수량, string _로직)
        {
            // Every take-profit and stop-loss sell uses price 0 and type "03"; the logic name is
            // what rejection handling matches on.
            return 매도분배주문(_jm, _수량, 0, "03", "", _로직);
        }

        // 보유 슬라이스별로 수량을 분배해 매도 주문을 낸다. 신용 슬라이스는 신용구분 + 대출일을 명시한다.
        // 실제 송신한 수량을 반환한다.
        public static long 매도분배주문(JM _jm, long _수량, long _가격, string _호가유형코드, string _거래소, string _로직)
        {
            // 로그용 로직명 — 비어 있으면 "호가매도"
            string 로그로직명 = string.IsNullOrEmpty(_로직) ? "호가매도" : _로직;
            // Counts down as each slice takes its share; whatever is left at the end could not be
            // placed.
            long 잔여 = _수량;

            // Slices come in the order set by 매도슬라이스순서: credit slices by loan date first, then the
            // plain holding.
            foreach (HAVE 슬 in 매도슬라이스순서(_jm))
            {
                if (잔여 <= 0) break;
                // For example, 150 requested against credit slices of 100 and 80 sends 100, then
                // 50.
                long 배분 = Math.Min(잔여, 슬.매도가능수량);
                if (배분 <= 0) continue;
                // 슬라이스 매도가능수량을 즉시 차감 — 중복 매도 방지
                슬.매도가능수량조정(-배분);
                잔여 -= 배분;
                // 신용 슬라이스 = 신용구분 + 대출일 명시(상환매도)
                string 신용구분 = "000";
                string 대출일 = "";
                if (슬.is신용)
                {
                    // 신용구분코드가 없으면 브로커별 기본값
                        신용구분 = string.IsNullOrEmpty(슬.신용구분코드) ? ((Broker.Current is YujinBroker) ? "030" : "02") : 슬.신용구분코드;
                        대출일 = 슬.대출일자;
                    MyLog.AddLogMM($"[{로그로직명}] {_jm.종목코드} 상환매도 분배 {배분}주 (구분={신용구분} 대출일={대출일})");
                }
                // One order per slice, each carrying that slice's credit code and loan date.
                MaemaeTime.주문전송해야함(_로직, _거래소, _jm, 신정취.신규주문, 배분, _가격, "1", _호가유형코드, "", 신용구분, 대출일);
            }

            // 분배하지 못한 잔여는 로그만 남긴다
            if (잔여 > 0) MyLog.AddLogMM($"[{로그로직명}] {_jm.종목코드} 매도 분배 잔여 {잔여}주 — 슬라이스 매도가능 부족(판단 스냅샷과 차이)");

            // Returns the quantity actually placed: 200 requested with 150 available returns 150,
            // and the 50 left over is logged.
            return _수량 - 잔여;
        }

        // 매도 슬라이스 순서 — 신용 슬라이스(대출일 오름차순) 다음 have를 마지막에 둔다.
        // 대주 슬라이스와 대출일이 빈 신용 슬라이스는 상환매도할 수 없으므로 제외한다.
        private static System.Collections.Generic.List<HAVE> 매도슬라이스순서(JM jm)
        {
            // Only credit slices with sellable shares, not 대주, and with a loan date are kept; they
            // are sorted by ordinal string order of 대출일자, and jm.have is appended last when it has
            // sellable shares. Non-credit slices in the snapshot other than jm.have are not
            // included.
            System.Collections.Generic.List<HAVE> 순서 = new System.Collections.Generic.List<HAVE>();
            foreach (HAVE 슬 in jm.HaveSlicesSnapshot())
            {
                if (슬.is신용 && 슬.매도가능수량 > 0)
                {
                    if (슬.is대주)
                    {
                        MyLog.AddLogMM($"[매도분배] {jm.종목코드} 대주 슬라이스 제외(상환매도 불가 — 환매수 필요) [{슬.신용구분코드}_{슬.대출일자}] 가능={슬.매도가능수량}");
                        continue;
                    }
                    // 대출일이 빈 신용 슬라이스는 제외
                    if (string.IsNullOrEmpty(슬.대출일자))
                    {
                        MyLog.AddLogMM($"[매도분배] {jm.종목코드} 대출일 빈 신용 슬라이스 제외(LoanDt 없는 상환 송신=거부 루프) [{슬.신용구분코드}_] 가능={슬.매도가능수량} — 잔고 재조회 권장");
                        continue;
                    }
                    순서.Add(슬);
                }
            }
            // 대출일 오름차순(FIFO)
            순서.Sort((a, b) => string.CompareOrdinal(a.대출일자, b.대출일자));
            // have = 마지막
            if (jm.have != null && jm.have.매도가능수량 > 0) 순서.Add(jm.have);
            return 순서;
        }

        // 자동매매 신규주문이 거부/실패하면 해당 트리거(예약매수/손절 스위치, 익절 단계)를 복원하고 재발동 쿨다운을 건다.
        public static void 주문거부트리거복원(ORDER ord, string 사유)
        {
            try
            {
                // Only new orders with a logic name are handled, so manual orders and cancels or
                // amendments leave triggers as they are.
                if (ord == null || ord.신규정정취소구분 != 신정취.신규주문 || string.IsNullOrEmpty(ord.로직)) return;
                매매설정 m = 매매설정찾기(ord.종목코드);
                if (m == null) return;
                string 복원 = null;
                bool 익절송신차감완료 = false;
                switch (ord.로직)
                {
                    case "예약매수":
                        // If the switch is already on, nothing counts as restored, so no cooldown
                        // is set and no popup is shown.
                        if (m.예약매수스위치) break;
                        m.예약매수스위치 = true;
                        복원 = "예약매수 스위치";
                        break;
                    case "손절":
                        if (m.손절스위치) break;
                        m.손절스위치 = true;
                        복원 = "손절 스위치";
                        break;
                    // The rejected quantity is taken off the stage's sent counter and the stage
                    // reopens. If a 300-share stage sent 200 and 100 and the 100 was rejected, the
                    // counter drops to 200 and the next firing sells 300 − 200 = 100.
                    case "익절1": m.익절누적송신1 -= ord.주문수량int; 익절송신차감완료 = true; if (m.익절실행여부1) { m.익절실행여부1 = false; m.익절완료일1 = ""; 복원 = "익절 1단계"; } break;
                    case "익절2": m.익절누적송신2 -= ord.주문수량int; 익절송신차감완료 = true; if (m.익절실행여부2) { m.익절실행여부2 = false; m.익절완료일2 = ""; 복원 = "익절 2단계"; } break;
                    case "익절3": m.익절누적송신3 -= ord.주문수량int; 익절송신차감완료 = true; if (m.익절실행여부3) { m.익절실행여부3 = false; m.익절완료일3 = ""; 복원 = "익절 3단계"; } break;
                    case "익절4": m.익절누적송신4 -= ord.주문수량int; 익절송신차감완료 = true; if (m.익절실행여부4) { m.익절실행여부4 = false; m.익절완료일4 = ""; 복원 = "익절 4단계"; } break;
                    // Stage 5 keeps no sent counter; it only reopens.
                    case "익절5": if (m.익절실행여부5) { m.익절실행여부5 = false; m.익절완료일5 = ""; 복원 = "익절 5단계"; } break;
                }
                // With no restoration there is no cooldown, but a reduced take-profit counter is
                // still saved.
                if (복원 == null)
                {
                    // 익절 누적송신 차감분만 저장
                    if (익절송신차감완료) 매매설정즉시저장();
                    return;
                }
                // Stamping this time makes all three checks wait 거부재발동쿨다운분 minutes for this stock.
                m.거부복원시각 = DateTime.Now;
                // 복원 상태를 영속화 — 재시작 후에도 재발동되게 한다
                매매설정즉시저장();
                MyLog.AddLogMM($"[자동매매] {ord.종목코드} {ord.로직} 주문 몰수({사유}) → {복원} 복원 — {거부재발동쿨다운분}분 유예 후 조건 충족 시 재발동");
                // The name shown in the popup is empty when the code is not in jmDic.
                string 종목명 = GlobalValue.jmDic.TryGetValue(ord.종목코드 ?? "", out JM 종목jm) && 종목jm != null ? 종목jm.종목명 : "";
                UiNotify.ShowAsync($"자동매매 주문이 거부/실패하여 트리거를 복원했습니다.\n\n종목: {종목명}({ord.종목코드})\n로직: {ord.로직}  {ord.주문수량int}주\n사유: {사유}\n\n{거부재발동쿨다운분}분 후 조건 충족 시 재발동합니다. 원치 않으면 매매설정을 확인하세요.", "자동매매 주문 거부 — 트리거 복원");
            }
            catch (Exception ex)
            {
                MyLog.AddLogMM("[자동매매] 거부 트리거 복원 실패(" + ord?.종목코드 + "): " + ex.Message);
            }
        }

        // 접수 후 거부 — 로직을 알 수 없어 트리거 자동 복원이 불가하므로 로그를 남기고 종목별 세션당 1회 팝업으로 알린다.
        private static readonly ConcurrentDictionary<string, bool> _접수후거부알림된 = new ConcurrentDictionary<string, bool>();
        public static void 접수후거부확인알림(string 종목코드, bool is매도, string 사유)
        {
            try
            {
                // Only stocks that have a trading setting are reported.
                if (string.IsNullOrEmpty(종목코드) || 매매설정찾기(종목코드) == null) return; // 설정 없는 종목은 무시
                string 방향 = is매도 ? "매도" : "매수";
                MyLog.AddLogMM($"[자동매매] {종목코드} {방향} 주문 거부(접수 후 — 로직 미상, 자동 복원 불가): {사유} — " + (is매도 ? "익절/손절 발동분이면 해당 단계가 완료로 남음" : "예약매수 발동분이면 스위치가 꺼진 채 남음") + ", 설정 확인 필요");
                // TryAdd fails for a code already reported, so each stock gets one popup per
                // process while every rejection is still logged.
                if (!_접수후거부알림된.TryAdd(종목코드, true)) return; // 종목별 세션당 1회 팝업
                UiNotify.ShowAsync($"{방향} 주문이 거부되었습니다.\n\n종목: {종목코드}\n사유: {사유}\n\n이 종목에 자동매매 설정이 있습니다. " + (is매도 ? "익절/손절 발동분이 거부된 경우 해당 단계가 완료로 남아 재발동하지 않으니" : "예약매수 발동분이 거부된 경우 스위치가 꺼진 채 남으니") + " 매매설정을 확인하세요.", "주문 거부 — 자동매매 설정 확인");
            }
            catch { }
        }

        public static event Action<string> 매매설정변경됨;
        public static event Action<string> 매매설정삭제됨;

        /// <summary>
        /// Both events pass the affected stock code; they are raised only when these helpers are
        /// called.
        /// </summary>
        public static void On매매설정변경됨(string 종목코드) => 매매설정변경됨?.Invoke(종목코드);
        public static void On매매설정삭제됨(string 종목코드) => 매매설정삭제됨?.Invoke(종목코드);

        // 매매설정 배열 스냅샷 복사
        public static 매매설정[] Snapshot매매설정()
        {
            // The copy holds only the live entries, taken under the lock so the count and the
            // slots match.
            lock (Obj매매설정)
            {
                매매설정[] snapshot = new 매매설정[Cnt매매설정];
                Array.Copy(Array매매설정, snapshot, Cnt매매설정);
                return snapshot;
            }
        }

        public static void 매매설정추가(매매설정 _매매설정)
        {
            if (_매매설정 != null)
            {
                lock (Obj매매설정)
                {
                    // When the buffer is full, the new setting is dropped without notice.
                    if (Cnt매매설정 < Array매매설정.Length)
                    {
                        Array매매설정[Cnt매매설정] = _매매설정;
                        Cnt매매설정++;
                    }
                }
            }
        }
        public static void 매매설정제거(string _종목코드)
        {
            bool 제거됨 = false;
            lock (Obj매매설정)
            {
                // Only the first match is removed; the last live entry is moved into its slot, so
                // order is not preserved.
                for (int i = 0; i < Cnt매매설정; i++)
                {
                    if (Array매매설정[i].jm != null && Array매매설정[i].jm.종목코드 == _종목코드)
                    {
                        if (i != Cnt매매설정 - 1 && Cnt매매설정 > 1)
                            Array매매설정[i] = Array매매설정[Cnt매매설정 - 1];
                        Cnt매매설정--;
                        제거됨 = true;
                        break;
                    }
                }
            }
            // 제거하면 즉시 영속화
            if (제거됨) 매매설정즉시저장();
        }

        /// <summary>
        /// 자동매매 관련 데이터를 전부 소거하고 스위치를 전부 OFF 시킨다.
        /// 매매설정 전체 제거 후 전역 스위치 3종 OFF, 매매설정 로드계좌를 초기화한다.
        /// </summary>
        public static void 매매설정전체소거(string 사유)
        {
            int 제거수;
            lock (Obj매매설정)
            {
                제거수 = Cnt매매설정;
                // The live slots are nulled and the count reset, then all three global flags are
                // turned off and the loaded account is cleared.
                for (int i = 0; i < Cnt매매설정; i++)
                    Array매매설정[i] = null;
                Cnt매매설정 = 0;
            }
            매수가능 = false;
            익절가능 = false;
            손절가능 = false;
            매매설정로드계좌 = null;
            MyLog.AddLogMM($"[매매설정] 전체 소거 {제거수}건 + 스위치 3종 OFF — {사유}");
        }

        /// <summary>
        /// A linear search under the lock that returns the first setting for the code, or null when
        /// there is none.
        /// </summary>
        public static 매매설정 매매설정찾기(string _종목코드)
        {
            lock (Obj매매설정)
            {
                for (int i = 0; i < Cnt매매설정; i++)
                {
                    if (Array매매설정[i].jm != null && Array매매설정[i].jm.종목코드 == _종목코드)
                        return Array매매설정[i];
                }
            }
            return null;
        }
    }
}
