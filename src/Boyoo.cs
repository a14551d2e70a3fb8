/*
 * Keeps an in-memory ledger for one trading account and paces outgoing orders. Boyoo holds cash,
 * an operating budget with a ceiling, unfilled orders (NONE) and holdings (HAVE) in fixed arrays,
 * all guarded by the single ObjBoyoo lock. Methods that take an account number do nothing for any
 * account other than 현재계좌번호. MaemaeTime.주문전송해야함 books cash and budget for new buy orders and
 * stamps the current account on an ORDER. It then raises eventSndOrd at once or queues the order,
 * and a 100 ms timer keeps sends near 50 within any one second. An order dropped before sending
 * returns its booked amounts once through 대기주문환원.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace HEALER
{
    /// <summary>
    /// Ledger for the account in 현재계좌번호; rows live at indexes 0..Cnt-1 of ArrayNone and ArrayHave,
    /// and removal moves the last row into the gap.
    /// </summary>
    public static class Boyoo
    {
        /// <summary>
        /// Read and written only under ObjBoyoo, so a SetCash read-modify-write cannot interleave
        /// with a plain get or set.
        /// </summary>
        private static long _cash;
        /// <summary>
        /// Remaining budget: lowered by 운용자금차감 when a buy is booked, raised again by 운용자금원복 but
        /// never above _운용자금설정치.
        /// </summary>
        private static long _운용자금;
        /// <summary>
        /// Last value assigned through the 운용자금 setter; used only as the ceiling for 운용자금원복.
        /// </summary>
        private static long _운용자금설정치;

        // 현재계좌명 (계좌번호 → 표시명)
        public static string 현재계좌명
        {
            // Falls back to an empty string when no account is selected or the map has no entry
            // for it.
            get
            {
                string 명칭;
                if (string.IsNullOrEmpty(현재계좌번호) || !계좌명맵.TryGetValue(현재계좌번호, out 명칭))
                    return "";
                return 명칭;
            }
        }

        public static long Cash
        {
            get
            {
                // Shares the lock with SetCash and 사용가능운용자금, so a reader sees cash either before
                // or after a whole adjustment.
                lock (ObjBoyoo)
                {
                    return _cash;
                }
            }
            set
            {
                lock (ObjBoyoo)
                {
                    _cash = value;
                }
            }
        }

        /// <summary>
        /// Key that every account-filtered method compares against; it is not locked, and 주문하기
        /// compares it with the number stamped on each ORDER.
        /// </summary>
        public static string 현재계좌번호 { get; set; }
        public static string 현재계좌비밀번호 { get; set; }
        public static string 마지막계좌번호 { get; set; }
        public static string 마지막계좌비밀번호 { get; set; }

        public static long 운용자금
        {
            get { lock (ObjBoyoo) { return _운용자금; } }
            // Assigning resets both the remaining budget and the ceiling. Example: set 1,000,000,
            // book 300,000 (700,000 left), set 500,000 again, then 원복 300,000; the result is
            // capped at 500,000.
            set { lock (ObjBoyoo) { _운용자금 = value; _운용자금설정치 = value; } }
        }

        /// <summary>
        /// Count of live rows at the front of ArrayHave; slots from this index on are null or
        /// unused.
        /// </summary>
        public static int CntHave { get; set; }
        public static int CntNone { get; set; }

        // 현재 계좌 전용 변수들

        public static List<string> 계좌리스트 { get; set; } = new List<string>();
        /// <summary>
        /// Account number → display name, read by 현재계좌명.
        /// </summary>
        public static ConcurrentDictionary<string, string> 계좌명맵 { get; } = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Fixed capacity of 150 rows; a holding that does not fit is only logged by 보유생성/보유생성신용
        /// and stays off the grid.
        /// </summary>
        public static HAVE[] ArrayHave { get; set; } = new HAVE[150];
        /// <summary>
        /// Single lock for cash, budget and both arrays with their counts.
        /// </summary>
        static readonly object ObjBoyoo = new object();

        // Cash 수정 시 Cash에 액수를 가감함
        // Return : 실제로 가감된 액수
        // _isUpDwnFix : 1 _value만큼 증가, 0 _value액수로 설정, -1 _value만큼 감소 단 0보다 작을 수 없으므로 _value가 Cash보다 큰 경우는 _Cash로 하며 리턴값도 _Cash로 함
        public static long SetCash(int _isUpDwnFix, long _value)
        {
            lock (ObjBoyoo)
            {
                if (_isUpDwnFix == 1)
                {
                    _cash += _value;
                    return _value;
                }
                if (_isUpDwnFix == 0)
                {
                    _cash = _value;
                    return _value;
                }
                if (_isUpDwnFix == -1)
                {
                    // The deduction is capped at current cash and floored at zero. Example: cash
                    // 300,000, value 500,000 → 300,000 deducted, cash 0, returns 300,000; a
                    // negative value deducts nothing. Callers store the return value so they can
                    // give back exactly what was taken.
                    long m감액 = _value > _cash ? _cash : _value;
                    if (m감액 < 0) m감액 = 0;
                    _cash -= m감액;        // 사전차감은 실차감 기준(Cash 한도 내)으로 기록
                    return m감액;
                }

                // Any mode other than 1, 0 or -1 leaves cash unchanged and reports 0.
                return 0;
            }
        }

        // 운용자금 사용분 부킹(추후 취소/거부/미체결/실패 시 원복). 실차감액 반환
        public static long 운용자금차감(long _금액)
        {
            lock (ObjBoyoo)
            {
                // Capped at the remaining budget and floored at zero. Example: 200,000 left,
                // 500,000 requested → 200,000 booked, 0 left, returns 200,000.
                long m차감 = _금액 > _운용자금 ? _운용자금 : _금액;
                if (m차감 < 0) m차감 = 0;
                _운용자금 -= m차감;
                return m차감;
            }
        }

        // 운용자금 원복 — 설정치를 넘지 않도록 캡
        public static void 운용자금원복(long _금액)
        {
            lock (ObjBoyoo)
            {
                // Adds the full amount, then clips to the ceiling. Example: ceiling 1,000,000,
                // remaining 900,000, 원복 300,000 → 1,200,000 clipped to 1,000,000.
                _운용자금 += _금액;
                if (_운용자금 > _운용자금설정치)
                    _운용자금 = _운용자금설정치;
            }
        }

        public static long 운용자금설정치
        {
            get { lock (ObjBoyoo) { return _운용자금설정치; } }
        }

        // 운용자금과 Cash 중 작은 값
        public static long 사용가능운용자금
        {
            // Both fields are read under one lock, so the minimum is taken from a consistent pair.
            get { lock (ObjBoyoo) { return _운용자금 < _cash ? _운용자금 : _cash; } }
        }

        // 주문번호는 다음 처음 매도주문시 넣어주고 원주문번호는 매수주문시 넣어줌
        public static NONE 미체결생성(string _accNo, JM _jm, string _주문번호, string _원주문번호, MDMSGB _매도수구분, long _주문수량, long _체결수량, long _미체결수량, long _주문가격, string _호가유형코드, 거래소 _거래소구분)
        {
            // Upserts by 주문번호. An existing row is updated in place; otherwise a new NONE is
            // appended. Returns null for another account or when a new row's 종목 is null. When the
            // array is full, the new NONE is still returned but not kept.
            NONE 찾은미체결 = null;

            // 현재계좌의 것인지 검사하고
            if (_accNo == Boyoo.현재계좌번호)
            {
                lock (ObjBoyoo)
                {
                    // 미체결 찾아보고
                    for (int i = 0; i < CntNone; i++)
                    {
                        if (ArrayNone[i].주문번호 == _주문번호)
                        {
                            찾은미체결 = ArrayNone[i];
                            break;
                        }
                    }
                    if (찾은미체결 != null)
                    {
                        // 수정가능수량 = 미체결수량 - (미체결수량 - 수정가능수량)
                        long 이전수량차이 = 찾은미체결.미체결수량 - 찾은미체결.수정가능수량;
                        if (이전수량차이 < 0)
                            이전수량차이 = 0;
                        // Mode 0 in 수정가능수량조정 stores this value without clamping, so the floor of
                        // zero is applied here.
                        long 현재수량차이 = _미체결수량 - 이전수량차이;
                        if (현재수량차이 < 0)
                            현재수량차이 = 0;

                        찾은미체결.원주문번호 = _원주문번호;
                        찾은미체결.매도수구분 = _매도수구분;
                        찾은미체결.주문가격 = _주문가격;
                        찾은미체결.주문수량 = _주문수량;
                        찾은미체결.체결수량 = _체결수량;
                        찾은미체결.미체결수량 = _미체결수량;
                        찾은미체결.수정가능수량조정(0, 현재수량차이);
                        찾은미체결.호가유형코드 = _호가유형코드;
                        찾은미체결.거래소구분 = _거래소구분;
                    }
                    else
                    {
                        if (_jm == null) return null;   // 종목 미상이면 장부에 올리지 않는다
                        // 미체결 추가하고
                        찾은미체결 = new NONE(_jm, _주문번호, _원주문번호, _매도수구분, _호가유형코드, _주문가격, _주문수량, _체결수량, _미체결수량, _거래소구분);
                        // ArrayNone holds at most 400 rows; past that the order is logged and
                        // never found by 미체결찾기 or 미체결제거.
                        if (CntNone < ArrayNone.Length)
                        {
                            ArrayNone[CntNone] = 찾은미체결;
                            CntNone++;
                        }
                        else
                            MyLog.AddLogMM($"[미체결] ★ArrayNone 용량({ArrayNone.Length}) 초과 — {_jm?.종목코드} 주문 {_주문번호} 장부 미등재(체결/취소 환원 추적 불가)");
                    }
                }
            }

            return 찾은미체결;
        }

        public static void 미체결제거(string _accNo, string _주문번호)
        {
            // 현재계좌의 것인지 검사하고
            if (_accNo == Boyoo.현재계좌번호)
            {
                lock (ObjBoyoo)
                {
                    // 미체결 찾아서 빼내고
                    for (int i = 0; i < CntNone; i++)
                    {
                        if (ArrayNone[i].주문번호 == _주문번호)
                        {
                            // Swap-remove: the last row fills the gap, so row order is not kept.
                            // Example: 5 rows, remove index 1 → row 4 moves to 1, count becomes 4
                            // and slot 4 is cleared. Only the first match is removed; an unknown
                            // 주문번호 changes nothing.
                            if (i != (CntNone - 1) && CntNone > 1)
                                ArrayNone[i] = ArrayNone[CntNone - 1];// 마지막 미체결과 위치를 바꿔줌
                            CntNone--;
                            ArrayNone[CntNone] = null;                          // 마지막 미체결을 뺌
                            break;
                        }
                    }
                }
            }
        }

        public static NONE 미체결찾기(string _accNo, string _주문번호)
        {
            // 현재계좌의 것인지 검사하고
            if (_accNo == Boyoo.현재계좌번호)
            {
                // Linear scan by 주문번호; returns the live row, so changes made through it change the
                // ledger.
                lock (ObjBoyoo)
                {
                    // 미체결 찾아보고
                    for (int i = 0; i < CntNone; i++)
                    {
                        if (ArrayNone[i].주문번호 == _주문번호)
                        {
                            return ArrayNone[i];
                        }
                    }
                }
            }

            return null;
        }


        // 해당종목의 전체 미체결주문을 찾아서 모두 취소주문함
        public static void 특정종목전체취소주문하기(JM _jm)
        {
            // Cancels the whole modifiable quantity of one row. Sells map to "1" and others to
            // "2", credit code is "000", and the row's 주문번호 becomes the original order number. Not
            // being a new buy, it books no cash. It runs inside the caller's ObjBoyoo lock, so an
            // immediate send raises eventSndOrd with that lock held.
            void 취소주문(NONE _none)
            {
                if (_none.수정가능수량 > 0)   // 수정가능수량이 남아 있는 경우만 — 이미 취소/수정 시도 중인 수량은 건너뜀
                {
                    long m환원수량 = _none.수정가능수량;
                    _none.수정가능수량조정(-1, m환원수량);     // 이중 취소주문 방지
                    // Empty logic type and the row's own exchange are passed; 주문전송해야함 then uses
                    // that exchange instead of deciding one from the clock.
                    MaemaeTime.주문전송해야함("", _none.거래소구분.ToString(), _jm, 신정취.취소주문, m환원수량, _none.주문가격,
                                (_none.매도수구분 == MDMSGB.매도 ? "1" : "2"), _none.호가유형코드, _none.주문번호, "000", "");
                }
            }

            lock (ObjBoyoo)
            {
                // 전체 미체결 루프
                for (int i = 0; i < CntNone; i++)
                {
                    // Matches every row of the 종목, buy and sell alike.
                    if (ArrayNone[i].종목코드 == _jm.종목코드)                      // 해당종목만
                    {
                        취소주문(ArrayNone[i]);
                    }
                }
            }
        }

        public static void 보유생성(string _accNo, JM _jm, long _보유수량, long _매도가능수량, long _평균매수단가, long _매입금액, long _평가금액, long _평가손익, double _수익률)
        {
            // 현재계좌의 것인지 검사하고
            if (_accNo == Boyoo.현재계좌번호)
            {
                // The JM's own cash HAVE is used; if the JM has none, the values are dropped.
                if (_jm == null)
                    return;

                HAVE 찾은보유 = _jm.have;
                if (찾은보유 != null)
                {
                    찾은보유.SetValue(_보유수량, _매도가능수량, _평균매수단가, _매입금액, _평가금액, _평가손익, _수익률);

                    // ArrayHave 미등재 시 등재
                    lock (ObjBoyoo)
                    {
                        // Values are written outside the lock. Registration is by object
                        // reference, so repeated calls for one 종목 keep a single row.
                        bool bFound = false;
                        for (int i = 0; i < CntHave; i++)
                        {
                            if (ArrayHave[i] == 찾은보유)
                            {
                                bFound = true;
                                break;
                            }
                        }
                        if (!bFound)
                        {
                            // At capacity the row is only logged; the HAVE object still carries
                            // the new values.
                            if (CntHave < ArrayHave.Length)
                            {
                                ArrayHave[CntHave] = 찾은보유;
                                CntHave++;
                            }
                            else
                                MyLog.AddLogMM($"[보유] ★ArrayHave 용량({ArrayHave.Length}) 초과 — {_jm.종목코드} 그리드 미표시(haveDic 정산은 정상, 6차 P3-15)");
                        }
                    }
                }
            }
        }

        // 신용 슬라이스(신용구분_대출일) 장부 갱신 — _jm.GetOrCreateHave(true,…)로 별도 HAVE 생성
        public static void 보유생성신용(string _accNo, JM _jm, long _보유수량, long _매도가능수량, long _평균매수단가, long _매입금액, long _평가금액, long _평가손익, double _수익률, string _신용구분코드, string _대출일자, string _만기일자, long _신용금액)
        {
            if (_accNo != Boyoo.현재계좌번호 || _jm == null)
                return;

            // Null code or date become "", so the slice key is built from empty parts rather than
            // failing.
            HAVE 찾은보유 = _jm.GetOrCreateHave(true, _신용구분코드 ?? "", _대출일자 ?? "");
            찾은보유.SetValue(_보유수량, _매도가능수량, _평균매수단가, _매입금액, _평가금액, _평가손익, _수익률);
            찾은보유.만기일자 = _만기일자 ?? "";
            찾은보유.신용금액 = _신용금액;

            // ArrayHave 등재(현금 보유생성과 동일 패턴 — 슬라이스별 개별 행)
            lock (ObjBoyoo)
            {
                // Each credit slice is its own HAVE object, so each gets its own row here.
                bool bFound = false;
                for (int i = 0; i < CntHave; i++)
                {
                    if (ArrayHave[i] == 찾은보유)
                    {
                        bFound = true;
                        break;
                    }
                }
                if (!bFound)
                {
                    if (CntHave < ArrayHave.Length)
                    {
                        ArrayHave[CntHave] = 찾은보유;
                        CntHave++;
                    }
                    else
                        MyLog.AddLogMM($"[보유] ★ArrayHave 용량({ArrayHave.Length}) 초과 — {_jm.종목코드} 신용 슬라이스 [{_신용구분코드}_{_대출일자}] 그리드 미표시(haveDic 정산은 정상, 6차 P3-15)");
                }
            }
        }

        public static void 보유제거(string accNo, string _종목코드)
        {
            // 현재계좌의 것인지 검사하고
            if (accNo == Boyoo.현재계좌번호)
            {
                lock (ObjBoyoo)
                {
                    // 보유 찾아서 빼내고 — 신용 슬라이스(is신용)는 건드리지 않음
                    for (int i = 0; i < CntHave; i++)
                    {
                        // Removes only the first cash row of the 종목 and leaves credit slices
                        // alone; unlike 보유제거슬라이스 it does not touch the JM's slices.
                        if (ArrayHave[i].jm.종목코드 == _종목코드 && !ArrayHave[i].is신용)
                        {
                            if (i != (CntHave - 1) && CntHave > 1)
                                ArrayHave[i] = ArrayHave[CntHave - 1];// 마지막 보유와 위치를 바꿔줌
                            CntHave--;
                            ArrayHave[CntHave] = null;                          // 마지막 보유를 뺌
                            break;
                        }
                    }
                }
            }
        }

        // 슬라이스 단위 제거 — HAVE 참조로 정확히 한 행만 제거
        public static void 보유제거슬라이스(string _accNo, HAVE _have)
        {
            if (_accNo != Boyoo.현재계좌번호 || _have == null) return;
            // Matches by reference, so exactly one row goes; the JM slice is then removed outside
            // the lock even if the row was not in ArrayHave.
            lock (ObjBoyoo)
            {
                for (int i = 0; i < CntHave; i++)
                {
                    if (ArrayHave[i] == _have)
                    {
                        if (i != (CntHave - 1) && CntHave > 1)
                            ArrayHave[i] = ArrayHave[CntHave - 1];
                        CntHave--;
                        ArrayHave[CntHave] = null;
                        break;
                    }
                }
            }
            // JM에서도 제거
            _have.jm?.RemoveHaveSlice(_have.SliceKey);
        }

        // 계좌 전환 시 JM 보유 장부 일괄 소거(현금 값 초기화 + 신용 슬라이스 제거)
        public static void JM보유장부전체소거(string 사유)
        {
            // Walks every JM in GlobalValue.jmDic without taking ObjBoyoo and without touching
            // ArrayHave.
            int n현금초기화 = 0, n신용슬라이스 = 0;
            foreach (JM jm in GlobalValue.jmDic.Values)
            {
                // Credit slices are zeroed and then removed from their JM; cash slices are only
                // zeroed.
                foreach (var have in jm.HaveSlicesSnapshot())
                {
                    if (have.is신용)
                    {
                        have.보유초기화();                        // 값 정리
                        jm.RemoveHaveSlice(have.SliceKey);        // 슬라이스 제거
                        n신용슬라이스++;
                    }
                    else if (have.보유수량 != 0 || have.매도가능수량 != 0 || have.매입금액 != 0)
                    {
                        // Reached only when quantity, sellable quantity or purchase amount is
                        // nonzero, so the count covers only rows that held something.
                        have.보유초기화();
                        n현금초기화++;
                    }
                }
            }
            MyLog.AddLogMM($"[계좌] JM 보유 장부 소거({사유}) — 현금 초기화 {n현금초기화}건·신용 슬라이스 제거 {n신용슬라이스}건");
        }

        public static HAVE 보유찾기(string accNo, string _종목코드)
        {
            // 현재계좌의 것인지 검사하고
            if (accNo == Boyoo.현재계좌번호)
            {
                // Returns the first cash row for the 종목, or null for another account or no match.
                lock (ObjBoyoo)
                {
                    // 보유 찾아보고 — 현금 보유만(신용 슬라이스 is신용은 제외)
                    for (int i = 0; i < CntHave; i++)
                    {
                        if (ArrayHave[i].jm.종목코드 == _종목코드 && !ArrayHave[i].is신용)
                        {
                            return ArrayHave[i];
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Fixed capacity of 400 rows; live rows are 0..CntNone-1.
        /// </summary>
        public static NONE[] ArrayNone { get; set; } = new NONE[400];
    }

    /// <summary>
    /// One holding row: either the cash slice of a JM or one credit slice identified by code and
    /// loan date. The two quantities use Interlocked; the other values are plain properties.
    /// </summary>
    public class HAVE
    {
        // _jm 잔고1 _종목번호 _종목명 _보유수량 _매도가능수량 _매입단가 _총매입금액 _현재가 _평가금액 _평가손익 _수익률
        private long _보유수량;
        /// <summary>
        /// Kept between 0 and 보유수량 by 매도가능수량조정; the setter and SetValue store any value unchecked.
        /// </summary>
        private long _매도가능수량;

        public JM jm { get; set; }
        public string 종목명 { get; set; }
        public long 보유수량
        {
            get { return System.Threading.Interlocked.Read(ref _보유수량); }
            set { System.Threading.Interlocked.Exchange(ref _보유수량, value); }
        }
        public long 매도가능수량
        {
            get { return System.Threading.Interlocked.Read(ref _매도가능수량); }
            set { System.Threading.Interlocked.Exchange(ref _매도가능수량, value); }
        }
        public long 평균매수단가 { get; set; }
        public long 매입금액 { get; set; }
        public long 평가금액 { get; set; }
        public long 평가손익 { get; set; }
        public double 수익률 { get; set; }

        // 신용 슬라이스 — (신용구분코드+대출일)로 슬라이스를 식별, 현금 슬라이스("")와 분리 보유
        public bool is신용 { get; set; }
        public string 신용구분코드 { get; set; } = "";
        public string 대출일자 { get; set; } = "";   // yyyyMMdd
        public string 만기일자 { get; set; } = "";
        public long 신용금액 { get; set; }
        /// <summary>
        /// The cash slice has key ""; a credit slice with 신용구분코드 "040" and an empty 대출일자 gets
        /// "040_".
        /// </summary>
        public string SliceKey { get { return MakeSliceKey(is신용, 신용구분코드, 대출일자); } }
        public static string MakeSliceKey(bool _is신용, string _신용구분코드, string _대출일자)
        {
            if (!_is신용) return "";
            return (_신용구분코드 ?? "") + "_" + (_대출일자 ?? "");
        }
        // 대주 여부(신용구분코드 040/050)
        public bool is대주
        {
            get { return is신용 && (신용구분코드 == "040" || 신용구분코드 == "050"); }
        }
        // 표시 구분 "현금" / "융자" / "대주"(040/050)
        public string 구분캡션
        {
            get { return !is신용 ? "현금" : (is대주 ? "대주" : "융자"); }
        }

        public HAVE(JM _jm)

        {
            jm = _jm;
            // The name is copied once from the JM at construction.
            종목명 = jm.종목명;
        }

        public void SetValue(long _보유수량, long _매도가능수량, long _평균매수단가, long _매입금액, long _평가금액, long _평가손익, double _수익률)
        {
            보유수량 = _보유수량;
            매도가능수량 = _매도가능수량;
            평균매수단가 = _평균매수단가;
            매입금액 = _매입금액;
            평가금액 = _평가금액;
            평가손익 = _평가손익;
            // Only 수익률 is adjusted: the fee rate in GlobalSetting.수수료율 is subtracted from the
            // given rate.
            수익률 = _수익률 - GlobalSetting.수수료율;
        }


        public void 현재가수신(long _price)
        {
            // Nothing changes with no position. Example: 10 shares, average 10,000, price 11,000 →
            // 평가금액 110,000, 평가손익 10,000, 수익률 10.0 minus the fee rate. The rate is skipped when the
            // average is 0 to avoid dividing by zero.
            if (보유수량 > 0)
            {
                평가금액 = 보유수량 * _price;
                평가손익 = (_price - 평균매수단가) * 보유수량;

                if (평균매수단가 > 0)
                {
                    수익률 = ((double)(_price - 평균매수단가) * 100 / 평균매수단가) - GlobalSetting.수수료율;
                }
            }
        }

        public void 보유수량조정(long _가감수량)
        {
            // Atomic add without clamping; 매도가능수량 is not adjusted with it.
            System.Threading.Interlocked.Add(ref _보유수량, _가감수량);
        }

        public void 매도가능수량조정(long _가감수량)
        {
            // 매도가능수량은 0 이상, 보유수량 이하로 클램프

            long m보유상한 = System.Threading.Interlocked.Read(ref _보유수량);

            // The upper bound is read once before the loop. The loop retries whenever another
            // thread changed 매도가능수량 between the read and the CompareExchange. Example: 보유 100,
            // sellable 90, +20 → 100; −120 → 0.
            long m원래값, m계산값;
            do
            {
                m원래값 = System.Threading.Interlocked.Read(ref _매도가능수량);
                m계산값 = m원래값 + _가감수량;

                if (m계산값 < 0)
                    m계산값 = 0;
                if (m계산값 > m보유상한)
                    m계산값 = m보유상한;
            } while (System.Threading.Interlocked.CompareExchange(ref _매도가능수량, m계산값, m원래값) != m원래값);

        }

        /// <summary>
        /// Zeroes values only; jm, credit flag, slice code, loan date, 만기일자 and 신용금액 stay, so
        /// SliceKey is unchanged.
        /// </summary>
        public void 보유초기화()
        {            
            보유수량 = 0;
            매도가능수량 = 0;
            평균매수단가 = 0;
            매입금액 = 0;
            평가금액 = 0;
            평가손익 = 0;
            수익률 = 0;
        }
    }

    /// <summary>
    /// One daily price bar; values are stored exactly as passed to the constructor.
    /// </summary>
    public class BongDay

    {
        public DateTime 날자;
        public double 시가;
        public double 고가;
        public double 저가;
        public double 종가;
        public double 거래량;
        public double 수정비율;
        public double 거래대금;
        public long 수정구분;
        public double 수정주가반영항목;
        public double 수정거래대금;
        public string 부호;   // 가격 방향 부호(1상한/2상승/3보합/4하한/5하락)
        public BongDay(DateTime _날자, double _시가, double _고가, double _저가, double _종가, double _거래량, double _수정비율, double _거래대금 = 0
            , long _수정구분 = 0, double _수정주가반영항목 = 0, double _수정거래대금 = 0, string _부호 = "")
        {
            날자 = _날자;
            시가 = _시가;
            고가 = _고가;
            저가 = _저가;
            종가 = _종가;
            거래량 = _거래량;
            수정비율 = _수정비율;
            거래대금 = _거래대금;
            수정구분 = _수정구분;
            수정주가반영항목 = _수정주가반영항목;
            수정거래대금 = _수정거래대금;
            부호 = _부호;
        }

        /// <summary>
        /// MemberwiseClone copies every field; all are value types or strings, so the copy shares
        /// nothing mutable.
        /// </summary>
        public BongDay CloneBong()
        {
            return (BongDay)this.MemberwiseClone();
        }
    }

    /// <summary>
    /// Plain data for one line drawn between two date/price points on a chart; it has no behavior.
    /// </summary>
    public class DiagonalItem
    {
        public int Id { get; set; }             // 고유 ID
        public int GroupId { get; set; }        // 그룹 ID
        public string Shcode { get; set; }      // 종목번호
        public string Joogi { get; set; }       // 주기
        public DateTime Date1 { get; set; }     // 대각선의 첫 번째 시작점 날짜
        public double Price1 { get; set; }      // 대각선의 첫 번째 시작점 가격값
        public DateTime Date2 { get; set; }     // 대각선의 두번째 끝점 날짜
        public double Price2 { get; set; }      // 대각선의 두번째 끝점 가격값
        public int Color { get; set; }          // 대각선 선의 색상을 ARGB int형으로 저장
        public int Thickness { get; set; }      // 대각선 선 두께.

        public DiagonalItem()
        {
        }
    }

    /// <summary>
    /// One unfilled order. 수정가능수량 is the part of 미체결수량 not yet committed to a pending cancel or
    /// modification, kept in [0, 미체결수량] by modes 1 and −1 of 수정가능수량조정.
    /// </summary>
    public class NONE
    {
        // _jm 종목코드, 종목명, 거래소구분
        // + 주문번호, 원주문번호, 매도수구분, 호가유형코드, 주문가격, 주문수량, 체결수량, 미체결수량
        private long _체결수량;
        private long _미체결수량;
        /// <summary>
        /// Starts equal to 미체결수량 in the constructor.
        /// </summary>
        private long _수정가능수량;

        public JM jm { get; set; }
        public string 종목코드 { get; set; }
        public string 종목명 { get; set; }
        public 거래소 거래소구분 { get; set; }
        public string 주문번호 { get; set; }
        public string 원주문번호 { get; set; }
        public MDMSGB 매도수구분 { get; set; }
        public string 호가유형코드 { get; set; }
        public long 주문가격 { get; set; }
        public long 주문수량 { get; set; }

        public long 체결수량 
        {
            get { return System.Threading.Interlocked.Read(ref _체결수량); }
            set { System.Threading.Interlocked.Exchange(ref _체결수량, value); }
        }
        public long 체결가격 { get; set; }
        public long 미체결수량
        {
            get { return System.Threading.Interlocked.Read(ref _미체결수량); }
            set { System.Threading.Interlocked.Exchange(ref _미체결수량, value); }
        }
        public long 수정가능수량
        {
            get { return System.Threading.Interlocked.Read(ref _수정가능수량); }
            set { System.Threading.Interlocked.Exchange(ref _수정가능수량, value); }
        }

        // 신용 주문 체결 슬라이스 라우팅
        public bool is신용 { get; set; }
        public string 신용구분코드 { get; set; } = "";
        public string 대출일자 { get; set; } = "";
        /// <summary>
        /// 100 means full cash; 주문전송해야함 sets a lower value for credit buys.
        /// </summary>
        public long 적용증거금율 { get; set; } = 100;    // 신용매수 증거금율(%)
        public long 정정차감부족액 { get; set; }     // 정정 후 미회수 차액 — 후속 환원 시 상계
        public long 정정차감부족상계(long 환원예정액)   // 환원 직전 상계. 반환 = 실제 환원 가능액
        {
            // Offsets an outstanding shortfall against a planned return. Example: shortfall
            // 30,000, return 50,000 → returns 20,000, shortfall 0; shortfall 80,000 → returns 0,
            // shortfall 30,000. A non-positive shortfall or return passes the return through.
            if (정정차감부족액 <= 0 || 환원예정액 <= 0) return 환원예정액;
            long m상계 = 정정차감부족액 < 환원예정액 ? 정정차감부족액 : 환원예정액;
            정정차감부족액 -= m상계;
            return 환원예정액 - m상계;
        }
        
        public NONE(JM _jm, string _주문번호, string _원주문번호, MDMSGB _매도수구분, string _호가유형코드, long _주문가격, long _주문수량, long _체결수량, long _미체결수량, 거래소 _거래소구분)
        {
            jm = _jm;
            // _jm is dereferenced here; 미체결생성 returns before construction when it is null.
            종목코드 = jm.종목코드;
            종목명 = jm.종목명;
            주문번호 = _주문번호;
            원주문번호 = _원주문번호;
            매도수구분 = _매도수구분;
            호가유형코드 = _호가유형코드;
            주문가격 = _주문가격;
            주문수량 = _주문수량;
            체결수량 = _체결수량;
            미체결수량 = _미체결수량;
            수정가능수량 = _미체결수량;     // 수정가능수량 = 미체결수량
            거래소구분 = _거래소구분;
        }

        public void 수정가능수량조정(int _isUpDwnFix, long _value)
        {
            // Modes as in SetCash: 1 adds and −1 subtracts, both clamped to [0, 미체결수량] in a
            // CompareExchange retry loop; 0 stores the value unclamped; other modes do nothing.
            // Example: 미체결 50, 수정가능 20: +40 → 50, −30 → 0.
            if (_isUpDwnFix == 1)
            {
                // 미체결수량은 수정로직에 의해 변경되지 않음
                long m미체결수량 = System.Threading.Interlocked.Read(ref _미체결수량);

                long m원래값;
                long m계산값;

                do
                {
                    m원래값 = System.Threading.Interlocked.Read(ref _수정가능수량);

                    m계산값 = m원래값 + _value;

                    if (m계산값 > m미체결수량)                     
                        m계산값 = m미체결수량;
                    if (m계산값 < 0)
                        m계산값 = 0;

                } while (System.Threading.Interlocked.CompareExchange(ref _수정가능수량, m계산값, m원래값) != m원래값);

            }
            else if (_isUpDwnFix == 0)
            {
                System.Threading.Interlocked.Exchange(ref _수정가능수량, _value);
            }
            else if (_isUpDwnFix == -1)
            {

                long m미체결수량 = System.Threading.Interlocked.Read(ref _미체결수량);

                long m원래값;
                long m계산값;

                do
                {
                    m원래값 = System.Threading.Interlocked.Read(ref _수정가능수량);

                    m계산값 = m원래값 - _value;

                    if (m계산값 < 0)
                        m계산값 = 0;
                    if (m계산값 > m미체결수량)
                        m계산값 = m미체결수량;


                } while (System.Threading.Interlocked.CompareExchange(ref _수정가능수량, m계산값, m원래값) != m원래값);

            }
        }
    }

    public static class MaemaeTime
    {
        // 주문 전송 관련
        static ConcurrentQueue<ORDER> queNew { get; set; } = new ConcurrentQueue<ORDER>();              // 대기주문
        /// <summary>
        /// Orders sent within roughly the last second, in send order, so the oldest is at the front
        /// and pruning can stop at the first young one.
        /// </summary>
        static ConcurrentQueue<ORDER> queFinished { get; set; } = new ConcurrentQueue<ORDER>();         // 주문했던 것(최근 주문 50건) - 1초 뒤 제거
        /// <summary>
        /// Windows Forms timer with a 100 ms interval, set in the static constructor; Ti_Tick turns
        /// it off when both queues are empty and 주문전송해야함 turns it back on.
        /// </summary>
        static System.Windows.Forms.Timer timer { get; set; } = new System.Windows.Forms.Timer();       // 위 두 큐를 처리

        static MaemaeTime()
        {
            timer.Interval = 100;
            timer.Tick += Ti_Tick;
        }
        /// <summary>
        /// Each tick runs three steps: drop sent orders older than 1000 ms from the front of
        /// queFinished, send queued orders while fewer than 50 remain, then disable the timer if
        /// both queues are empty. Example: 50 orders sent 0.4 s ago block all sends until a tick at
        /// least 1 s after they went out.
        /// </summary>
        private static void Ti_Tick(object sender, EventArgs e)
        {
            MyLog.AddLogMM($"Tick In queFinished.Count:{queFinished.Count} queNew.Count:{queNew.Count}");

            // 1초가 지난 주문은 여기서 제거, 1초 내에 있는 주문은 남김
            while (queFinished.TryPeek(out ORDER or완료됨))
            {
                // Age is measured from 전송시각, which 주문하기 sets just before raising the event.
                TimeSpan ts경과시간 = DateTime.Now - or완료됨.전송시각;

                if (ts경과시간.TotalMilliseconds > 1000)   // 1초 이상 경과한 주문들이라면
                {
                    queFinished.TryDequeue(out or완료됨);

                    MyLog.AddLogMM($"Tick 제거 {or완료됨.종목코드}, queFinished.Count:{queFinished.Count} queNew.Count:{queNew.Count}");
                }
                else
                {
                    break; // 아직 1초가 안 지났으면 루프 종료
                }
            }

            // 큐의 대기주문 처리(1초 내 50건 이상 주문할 수 없음)
            while (queNew.Count > 0 && queFinished.Count < 50)
            {
                // Another consumer may have emptied the queue after the Count check; the loop then
                // stops.
                if (!queNew.TryDequeue(out ORDER orNew))
                    break;

                주문하기(orNew);

                MyLog.AddLogMM($"Tick 주문하기 {orNew.종목코드}, queFinished.Count:{queFinished.Count} queNew.Count:{queNew.Count}");
            }

            // 타이머 설정 체크
            if (queFinished.Count == 0 && queNew.Count == 0)
                timer.Enabled = false;

            MyLog.AddLogMM($"Tick Out queFinished.Count:{queFinished.Count} queNew.Count:{queNew.Count}");
        }

        public delegate void EHandlerOrd(ORDER _ORDER);
        /// <summary>
        /// Subscribers perform the actual send; 주문하기 raises it synchronously on the calling thread.
        /// </summary>
        public static event EHandlerOrd eventSndOrd;    // 주문 전송 이벤트

        // ORDER 생성시 계좌번호 프리즈 — 큐 대기/지연 전송 시점에 계좌가 바뀐 경우, 다른 계좌로 전송되지 않도록
        static void 주문하기(ORDER _ORDER)
        {
            // An empty stamped account skips this check.
            if (!string.IsNullOrEmpty(_ORDER.계좌번호) && _ORDER.계좌번호 != Boyoo.현재계좌번호)
            {
                // 계좌 전환된 대기(미송신) 주문은 사전차감 환원 후 폐기
                대기주문환원(_ORDER, "계좌 전환(" + _ORDER.계좌번호 + "→" + Boyoo.현재계좌번호 + ")");
                return;
            }
            // With no handler attached, the order is not sent and its booked amounts go back.
            if (eventSndOrd != null)
            {
                // The timestamp is set before the handler runs, and the order counts toward the 50
                // only after it is enqueued below.
                _ORDER.전송시각 = DateTime.Now;
                eventSndOrd(_ORDER);

                queFinished.Enqueue(_ORDER);
                MyLog.AddLogMM($"주문하기() queFinished에 삽입 {_ORDER.종목코드}, queFinished.Count:{queFinished.Count} queNew.Count:{queNew.Count}");
            }
            else
                대기주문환원(_ORDER, "주문 전송 대상 없음");
        }
        // 미송신(대기) 주문 사전차감 환원 — ORDER의 Try환원클레임으로 1회만 환원
        static void 대기주문환원(ORDER o, string 사유)
        {
            // Try환원클레임 lets only one caller return the booked amounts; a failed claim logs zero
            // amounts. Cash goes back through SetCash(1), and the budget through 운용자금원복, which
            // still caps at the ceiling.
            if (o == null) return;
            long mCash환원 = 0, m운용환원 = 0;
            if (o.Try환원클레임())
            {
                if (o.사전차감현금 > 0) { Boyoo.SetCash(1, o.사전차감현금); mCash환원 = o.사전차감현금; }
                if (o.사전차감운용자금 > 0) { Boyoo.운용자금원복(o.사전차감운용자금); m운용환원 = o.사전차감운용자금; }
            }
            MyLog.AddLogMM($"[주문큐] 미송신 폐기 — {o.종목코드} {o.신규정정취소구분} {o.주문수량int}주 ({사유}) 환원 현금:{mCash환원:#,0} 운용:{m운용환원:#,0}");
        }
        // 대기 주문(queNew) 전건 폐기
        public static void 대기주문전체소거(string 사유)
        {
            // Drains only queNew; orders already sent stay in queFinished until Ti_Tick ages them
            // out.
            int n = 0;
            while (queNew.TryDequeue(out ORDER o))
            {
                대기주문환원(o, 사유);   // 사전차감 환원
                n++;
            }
            if (n > 0) MyLog.AddLogMM($"[주문큐] 대기 주문 {n}건 폐기({사유})");
        }

        static public DateTime 장개시
        {
            get
            {
                // Opening 08:50, or 09:50 on delayed-opening days; 장종료 and 장후 follow the same
                // one-hour shift.
                return SessionTime(8, 50, 9, 50);
            }
        }


        static public DateTime 장종료
        {
            get
            {
                // 15:30 normally, 16:30 on delayed-opening days.
                return SessionTime(15, 30, 16, 30);
            }
        }

        static public DateTime 장후
        {
            get
            {
                // 15:40 normally, 16:40 on delayed-opening days; 주문전송해야함 routes to "NXT" from this
                // time on.
                return SessionTime(15, 40, 16, 40);
            }
        }

        // 세션 기준 시각 — 지연개장일엔 spec 시각, 평일엔 norm 시각
        static private DateTime SessionTime(int normH, int normM, int specH, int specM)
        {
            // Today's local date plus the chosen time, recomputed on each read.
            DateTime now = DateTime.Now;
            return now.Date.Add(Is지연개장일(now) ? new TimeSpan(specH, specM, 0) : new TimeSpan(normH, normM, 0));
        }

        // 지연개장일 판정 — 11월 수능일 또는 1월 첫 거래일
        public static bool Is지연개장일(DateTime now)
        {
            // Only November and January can match; any other month returns false.
            int year = now.Year;

            // 수능일: 19 - (11월 1일의 요일)
            if (now.Month == 11)
            {
                // DayOfWeek numbers Sunday as 0. Example: November 1 on a Wednesday (3) → the
                // 16th; on a Sunday (0) → the 19th.
                int weekdayOffset = (int)new DateTime(year, 11, 1).DayOfWeek; // 11/1의 요일(일0~토6)
                return now.Day == (19 - weekdayOffset);
            }

            // 1월: 1/2 이후 첫 평일
            if (now.Month == 1)
            {
                // Only weekends are skipped. Example: January 2 on a Saturday → advances to Monday
                // the 4th.
                DateTime d = new DateTime(year, 1, 2);
                while (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday) d = d.AddDays(1);
                return now.Day == d.Day;
            }
            return false;
        }

        // 주문전송해야함
        static public void 주문전송해야함(string _로직타입, string _거래소, JM _jm, 신정취 _신규정정취소구분, long _주문수량, long _주문가격, string _매도수구분, string _호가유형코드, string _원주문번호,
            string _신용구분코드 = "000", string _대출일 = "")
        {
            // 로직타입: 로그 추적용
            string log = "주문전송해야함 진입 " + _jm.종목코드 + " 로직타입:" + _로직타입 + " 거래소:" + _거래소 + " " +
                        string.Format("신정취구분:{0} 주문수량:{1} 주문가격:{2} ", _신규정정취소구분, _주문수량.ToString("#,#"), _주문가격.ToString("#,#")) +
                        "매도수구분:" + _매도수구분 + " 호가유형코드:" + _호가유형코드 + " 원주문번호:" + _원주문번호 +
                        (_신용구분코드 != "000" ? " 신용:" + _신용구분코드 + " 대출일:" + _대출일 : "");
            // Steps in order: log, book cash and budget for a new buy, choose the exchange, build
            // the ORDER, then send it now or queue it.
            MyLog.AddLogMM(log);
            _jm.AddLogMM(log);

            // 매수 신규주문 시 현금 캐쉬 조정 — 운용자금도 동일 금액만큼 부킹
            long m차감액 = 0;
            long m운용차감액 = 0;
            long m증거금율 = 100;   // 신용매수만 설정치
            if (_매도수구분 == "2" && _신규정정취소구분 == 신정취.신규주문)
            {
                // A price of 0 is estimated at the current price plus 3%, truncated. Example: 현재가
                // 10,000 → 10,300; 15 shares → 154,500.
                long m추정단가 = _주문가격 == 0 ? (long)(_jm.현재가 * 1.03) : _주문가격;   // 시장가는 현재가 기준 넉넉히
                long m총금액 = _주문수량 * m추정단가;
                // Applies only to a non-"000" credit code with a JM rate strictly between 0 and
                // 100. Example: rate 40 on 154,500 → 61,800.
                if (!string.IsNullOrEmpty(_신용구분코드) && _신용구분코드 != "000" && _jm.신용증거금율 > 0 && _jm.신용증거금율 < 100)
                {
                    m증거금율 = _jm.신용증거금율;
                    m총금액 = m총금액 * m증거금율 / 100 ;   // 신용매수: 현금증거금 = 주문금액 × 증거금율
                }
                // Cash and budget are booked separately from the same total, and each may be
                // capped lower; the real amounts are stored on the ORDER for any later return.
                m차감액 = Boyoo.SetCash(-1, m총금액);
                m운용차감액 = Boyoo.운용자금차감(m총금액);   // 예수금 조정 금액만큼 운용자금도 부킹

                // MyLog
                string 차감로그 = $"{_jm.종목코드} 주문전송해야함에서 캐쉬조정함({_신규정정취소구분}) 매수금액:{m총금액:#,0} 실차감 현금:{m차감액:#,0} 운용:{m운용차감액:#,0}" +
                    (m증거금율 < 100 ? $" 증거금율:{m증거금율}%" : "") + $" 로직:{_로직타입}";
                MyLog.AddLogMM(차감로그);
                _jm.AddLogMM(차감로그);
            }

            // 주문 넣기
            string sOrderEx = _거래소;    // 빈값이면 장 상태로 판정
            // An explicit exchange is kept. An empty one on an NXT-enabled JM becomes "NXT" before
            // 장개시 or from 장후 on, and stays empty otherwise. Example: 08:30 or 15:45 on a normal
            // day → "NXT", 10:00 → empty.
            if (string.IsNullOrEmpty(sOrderEx) && _jm.isNxt)
            {
                DateTime now = DateTime.Now;
                // 장개시 이전 또는 장후 이후면 NXT로 전달
                if (now < 장개시 || 장후 <= now)
                {
                    sOrderEx = "NXT";
                }
            }
            // Quantity goes in both as text and as a number.
            ORDER orNew = new ORDER(sOrderEx, _신규정정취소구분, _jm.종목코드, _주문수량.ToString(), _주문가격.ToString(), _매도수구분, _호가유형코드, _원주문번호, _주문수량);
            orNew.로직 = _로직타입 ?? "";
            // Stamps the account now, so a send delayed in queNew is dropped and its booking
            // returned if the account changes first.
            orNew.계좌번호 = Boyoo.현재계좌번호 ?? "";
            orNew.사전차감현금 = m차감액;
            orNew.사전차감운용자금 = m운용차감액;
            // An empty credit code becomes "000", the value the rest of this file treats as no
            // credit.
            orNew.신용구분코드 = string.IsNullOrEmpty(_신용구분코드) ? "000" : _신용구분코드;
            orNew.대출일 = _대출일 ?? "";
            orNew.적용증거금율 = m증거금율;   // 체결 재원장 증거금율

            // 주문조건
            if (queFinished.Count < 50 && queNew.IsEmpty)   // 50건까지는 바로전송(앞선 대기주문이 없을 때만), 1초 뒤에 정리는 Ti_Tick에서
            {
                // Sent at once only when fewer than 50 went out in the window and nothing is
                // waiting, so queued orders keep their turn.
                주문하기(orNew);
                string log2 = $"주문전송해야함 막바로 주문시도 {orNew.종목코드}, queFinished.Count:{queFinished.Count} queNew.Count:{queNew.Count}";
                MyLog.AddLogMM(log2);
                _jm.AddLogMM(log2);
            }
            else
            {
                queNew.Enqueue(orNew);
                string log2 = $"주문전송해야함 queNew에 삽입 {orNew.종목코드}, queFinished.Count:{queFinished.Count} queNew.Count:{queNew.Count}";
                MyLog.AddLogMM(log2);
                _jm.AddLogMM(log2);
            }

            // Always enabled, even after an immediate send, so Ti_Tick later ages out queFinished
            // and flushes queNew.
            timer.Enabled = true;
        }
    }
}
