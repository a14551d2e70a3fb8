/*
 * Connects the program's Broker interface to the xingAPI client. Chart, cash, holding and
 * pending-order requests go out through RawQuery objects, and each query's ReceiveData handler
 * parses the reply and passes the result on through the Raise… methods. Real-time packets come in
 * through one OnReceiveRealData handler and are routed by TR code to quote, VI, index or order
 * handling, which update the JM entries in GlobalValue.jmDic and the Boyoo ledger.
 * InitChartQueries and InitRealtime set the shared client, so they must run first; most request
 * and subscribe methods return quietly while their query or the client is null. Each order uses
 * its own query and records the server's order number in 주문번호맵, so later order events can find the
 * ORDER.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using XingApiLib;

namespace HEALER
{
    /// <summary>
    /// LS증권(xingAPI) 창구 — 차트(t8410/t8412), 예수금/잔고/미체결(CSPAQ22200/t0424/t0425),
    /// 주문(CSPAT00601/00701/00801), 실시간(체결 S3_/K3_, NXT NS3_, VI_, 지수 IJ_, 주문 SC0~SC4).
    /// </summary>
    public class LsBroker : Broker
    {
        /// <summary>
        /// One shared instance; the queries, continuation state and order map below all live on it.
        /// </summary>
        public static LsBroker Instance { get; } = new LsBroker();
        public override string BrokerName => "LS증권";

        /// <summary>
        /// Folder prefix that each .res file name is appended to, as in RES + "t8410.res".
        /// </summary>
        private static string RES => ClassEbest.RES_PATH;
        private XingApiClient client;

        //--------------------------------------------------------------------------
        // 차트 (t8410 일/주/월, t8412 분) — 연속조회는 LsContPager 로
        //--------------------------------------------------------------------------
        private RawQuery XAQ8410, XAQ8412;
        /// <summary>
        /// Daily and minute paging keep separate continuation state so one cursor never feeds the
        /// other TR; LsContPager reads and updates these objects.
        /// </summary>
        private readonly LsContState cont8410 = new LsContState(), cont8412 = new LsContState();
        private ChartItems req8410, req8412;   // 진행 중 요청(응답이 채움)

        public void InitChartQueries(XingApiClient _client)
        {
            client = _client;
            XAQ8410 = new RawQuery(client) { ResFileName = RES + "t8410.res", DropSupersededResponses = true };
            // The lambda reads req8410 and cont8410 when the reply fires, not when it is attached,
            // so a reply is paired with whichever request was assigned last.
            XAQ8410.ReceiveData += tr => ChartReceived(XAQ8410, "t8410", req8410, cont8410);
            XAQ8412 = new RawQuery(client) { ResFileName = RES + "t8412.res", DropSupersededResponses = true };
            XAQ8412.ReceiveData += tr => ChartReceived(XAQ8412, "t8412", req8412, cont8412);
            // 재로그인: 계좌 조회 쿼리도 새 세션에 다시 묶는다
            if (XAQCash != null) InitCashQuery();
            // Like the cash query above, the holding and pending queries are rebuilt only if they
            // already exist, so they bind to the client assigned at the top of this method; on
            // first use they still need their own Init call.
            if (XAQ0424 != null) InitHaveQuery();
            if (XAQ0425 != null) InitNoneQuery();
        }

        public override void RequestDailyChart(string shcode, 차트주기 period, int cnt, bool isNext, ChartCursor cursor)
        {
            if (XAQ8410 == null) return;
            // IsNext and any caller cursor are written into cont8410 before Begin요청, which then
            // hands back the cursor to send in cts.
            cont8410.IsNext = isNext;
            if (isNext && !string.IsNullOrEmpty(cursor?.CtsDate)) cont8410.Cts = cursor.CtsDate;
            LsContPager.Begin요청(cont8410, DateTime.Now, out string cts);
            // Replaces any earlier pending request, so the next t8410 reply fills this object;
            // Ncnt stays 0 because daily bars have no minute interval.
            req8410 = new ChartItems { Shcode = shcode, Period = period, Ncnt = 0 };
            XAQ8410.SetFieldData("t8410InBlock", "shcode", 0, shcode);
            // gubun is the numeric value of the 차트주기 enum.
            XAQ8410.SetFieldData("t8410InBlock", "gubun", 0, ((int)period).ToString());
            XAQ8410.SetFieldData("t8410InBlock", "qrycnt", 0, cnt.ToString());
            XAQ8410.SetFieldData("t8410InBlock", "sdate", 0, "");
            // sdate is empty and edate is today, so the range ends today and qrycnt limits how
            // many rows come back.
            XAQ8410.SetFieldData("t8410InBlock", "edate", 0, DateTime.Now.ToString("yyyyMMdd"));
            // A first page sends an empty cursor; only a continuation sends the cts from Begin요청.
            XAQ8410.SetFieldData("t8410InBlock", "cts_date", 0, isNext ? cts : "");
            XAQ8410.SetFieldData("t8410InBlock", "comp_yn", 0, "N");
            XAQ8410.SetFieldData("t8410InBlock", "sujung", 0, "Y");   // 수정주가
            // On a negative result the failure is only logged; no chart event is raised and
            // req8410 keeps the unanswered request.
            if (XAQ8410.Request(isNext) < 0) MyLog.WriteNetLog($"[t8410] {shcode} 요청 실패");
        }

        public override void RequestMinuteChart(string shcode, int ncnt, bool isToday, DateTime date, int cnt, bool isNext, ChartCursor cursor)
        {
            if (XAQ8412 == null) return;
            cont8412.IsNext = isNext;
            // The minute cursor packs date and time into one string as "D|T", and it is split
            // again at the next step.
            if (isNext && !string.IsNullOrEmpty(cursor?.CtsDate)) cont8412.Cts = cursor.CtsDate + "|" + cursor.CtsTime;
            LsContPager.Begin요청(cont8412, DateTime.Now, out string cts);
            // A null cts becomes "", which splits to one empty element, so c[0] is "" and the time
            // check below sends "".
            string[] c = (cts ?? "").Split('|');
            // sdate and edate are both this day, so a minute request covers a single trading day,
            // either today or the given date.
            string day = (isToday ? DateTime.Now : date).ToString("yyyyMMdd");
            // Intervals of zero or less are clamped to 1, e.g. ncnt 0 requests 1-minute bars; the
            // stored value is also what gets sent.
            req8412 = new ChartItems { Shcode = shcode, Period = 차트주기.분, Ncnt = ncnt <= 0 ? 1 : ncnt };
            XAQ8412.SetFieldData("t8412InBlock", "shcode", 0, shcode);
            XAQ8412.SetFieldData("t8412InBlock", "ncnt", 0, req8412.Ncnt.ToString());
            XAQ8412.SetFieldData("t8412InBlock", "qrycnt", 0, cnt.ToString());
            XAQ8412.SetFieldData("t8412InBlock", "nday", 0, "1");
            XAQ8412.SetFieldData("t8412InBlock", "sdate", 0, day);
            XAQ8412.SetFieldData("t8412InBlock", "stime", 0, "");
            XAQ8412.SetFieldData("t8412InBlock", "edate", 0, day);
            XAQ8412.SetFieldData("t8412InBlock", "etime", 0, "");
            XAQ8412.SetFieldData("t8412InBlock", "cts_date", 0, isNext ? c[0] : "");
            XAQ8412.SetFieldData("t8412InBlock", "cts_time", 0, isNext && c.Length > 1 ? c[1] : "");
            XAQ8412.SetFieldData("t8412InBlock", "comp_yn", 0, "N");
            if (XAQ8412.Request(isNext) < 0) MyLog.WriteNetLog($"[t8412] {shcode} 요청 실패");
        }

        /// <summary>
        /// Parses one chart reply into a date-sorted table, drops duplicate and unparsable rows,
        /// lets LsContPager decide whether paging continues, and raises the daily or minute event.
        /// </summary>
        private void ChartReceived(RawQuery q, string tr, ChartItems ci, LsContState st)
        {
            // No request has been made yet, so there is nothing to fill.
            if (ci == null) return;
            bool isMin = tr == "t8412";
            string ctsDate = q.GetFieldData(tr + "OutBlock", "cts_date", 0).Trim();
            string ctsTime = isMin ? q.GetFieldData(tr + "OutBlock", "cts_time", 0).Trim() : "";
            // Turns the raw ContFlag into a bool and reports through 예상밖 any value it did not
            // expect.
            bool contFlag = LsContPager.ParseContinue(q.ContFlag, out bool 예상밖);
            // Rows are deduplicated against the pager's Seen set when it has one; otherwise
            // against a set that lives only for this reply.
            HashSet<string> seen = st.Seen ?? new HashSet<string>();
            // Minute replies pass the same "date|time" form that RequestMinuteChart unpacks, so
            // the pager compares like with like.
            var 판정 = LsContPager.On응답(st, contFlag, isMin ? ctsDate + "|" + ctsTime : ctsDate, out string 이상사유);
            // Logged only when something unexpected happened; normal pages stay silent.
            if (예상밖 || 이상사유 != null) MyLog.WriteNetLog($"[{tr}] {ci.Shcode} 연속조회 {판정} {이상사유}");

            DataTable dt = TableHelper.CreateChartTable();
            int n = q.GetBlockCount(tr + "OutBlock1");
            for (int i = 0; i < n; i++)
            {
                // The row key is the date alone for daily bars and date plus time padded to six
                // digits for minute bars, e.g. time "93000" becomes "093000", which matches
                // yyyyMMddHHmmss.
                string d = q.GetFieldData(tr + "OutBlock1", "date", i) + (isMin ? q.GetFieldData(tr + "OutBlock1", "time", i).PadLeft(6, '0') : "");
                // HashSet.Add returns false for a key already seen, so the repeated row is
                // skipped.
                if (!seen.Add(d)) continue;   // 같은 사이클 중복 행 제외
                // Rows whose key does not parse in the expected format are dropped without notice.
                if (!DateTime.TryParseExact(d, isMin ? "yyyyMMddHHmmss" : "yyyyMMdd", null, DateTimeStyles.None, out DateTime date)) continue;
                DataRow row = dt.NewRow();
                row["date"] = date;
                foreach (string f in new[] { "open", "high", "low", "close", "jdiff_vol", "value", "rate", "ratevalue" })
                {
                    // A field that fails to parse leaves v at 0, which is what the row stores.
                    double.TryParse(q.GetFieldData(tr + "OutBlock1", f, i), NumberStyles.Float, CultureInfo.InvariantCulture, out double v);
                    row[f] = v;
                }
                long.TryParse(q.GetFieldData(tr + "OutBlock1", "jongchk", i), out long jongchk);
                int.TryParse(q.GetFieldData(tr + "OutBlock1", "pricechk", i), out int pricechk);
                row["jongchk"] = jongchk;
                row["pricechk"] = pricechk;
                row["sign"] = q.GetFieldData(tr + "OutBlock1", "sign", i);
                // The sj columns get the same open/high/low/close values as the raw columns.
                row["sjopen"] = row["open"]; row["sjhigh"] = row["high"]; row["sjlow"] = row["low"]; row["sjclose"] = row["close"];
                dt.Rows.Add(row);
            }
            // 오래된 것부터
            dt.DefaultView.Sort = "date ASC";
            // DefaultView.Sort only orders the view; ToTable copies the rows out in that ascending
            // order.
            ci.Table = dt.DefaultView.ToTable();
            // Continuation is offered only on the pager's 계속 verdict; otherwise the cursors are
            // cleared so the caller can't page past the end.
            ci.IsNext = 판정 == LsContPager.판정.계속;
            ci.CtsDate = ci.IsNext ? ctsDate : "";
            ci.CtsTime = ci.IsNext ? ctsTime : "";
            if (isMin) RaiseMinuteChart(ci); else RaiseDailyChart(ci);
        }

        //--------------------------------------------------------------------------
        // 실시간
        //--------------------------------------------------------------------------
        private ResLayout layoutS3, layoutVI, layoutSC;

        /// <summary>
        /// Loads the three real-time layouts and attaches the dispatcher; real-time packets are
        /// only decoded after this has run.
        /// </summary>
        public void InitRealtime(XingApiClient _client)
        {
            client = _client;
            layoutS3 = ResParser.Load(RES + "S3_.res");   // K3_, NS3_ 도 같은 레이아웃
            layoutVI = ResParser.Load(RES + "VI_.res");
            layoutSC = ResParser.Load(RES + "SC1.res");   // SC0~SC4 같은 레이아웃
            client.OnReceiveRealData += (s, e) => OnReal(e.TrCode, e.Key, e.RawData);
        }

        public override void SubscribeReal(string shcode)
        {
            if (client == null || !GlobalValue.jmDic.TryGetValue(shcode, out JM jm)) return;
            // Market code "1" subscribes S3_; every other code subscribes K3_. Codes missing from
            // jmDic are not subscribed.
            client.AdviseReal(jm.시장구분 == "1" ? "S3_" : "K3_", shcode);
        }
        public void SubscribeRealVI() { client?.AdviseReal("VI_", "000000"); }
        public void SubscribeRealNxt(JM jm) { client?.AdviseReal("NS3_", jm.종목코드); }
        public void SubscribeOrderReal()
        {
            // All five order events are subscribed with an empty key and share layoutSC.
            foreach (string tr in new[] { "SC0", "SC1", "SC2", "SC3", "SC4" })
                client?.AdviseReal(tr, "");
        }

        /// <summary>
        /// Dispatches a real-time packet by TR code. Exceptions are logged and swallowed, so one
        /// bad packet doesn't escape the client callback.
        /// </summary>
        private void OnReal(string tr, string key, byte[] raw)
        {
            try
            {
                // IJ_ goes straight to its own handler with the raw bytes and key, before any
                // layout stripping.
                if (tr == "IJ_") { ClassEbest.Handle_IJ(raw, key); return; }
                if (tr.StartsWith("SC")) { OnOrderReal(tr, ClassEbest.StripRealAttrSeparators(layoutSC, raw)); return; }
                // VI_ uses its own layout; S3_, K3_ and NS3_ share the S3_ layout.
                ResLayout layout = tr == "VI_" ? layoutVI : layoutS3;
                byte[] data = ClassEbest.StripRealAttrSeparators(layout, raw);
                if (data == null) return;
                string F(string f) => ClassEbest.RealGetField(layout, data, f).Trim();
                double N(string f) => ClassEbest.RealGetDouble(layout, data, f);
                // Packets for codes not in jmDic are ignored.
                if (!GlobalValue.jmDic.TryGetValue(F("shcode"), out JM jm)) return;

                if (tr == "VI_")
                {
                    // vi_gubun "0" only records the release time as now; the other VI fields keep
                    // their last values.
                    if (F("vi_gubun") == "0") { jm.vi해제예정시각pc = DateTime.Now; return; }   // 해제
                    long 기준 = (long)N("svi_recprice"), 발동 = (long)N("vi_trgprice");
                    bool 정적 = F("vi_gubun") != "2";
                    jm.vi정적기준가격 = 기준;
                    jm.vi발동가격 = 발동;
                    // Trigger at or above the reference gives "1" for static, "2" for dynamic;
                    // below it gives "0" for static, "3" for dynamic. For example, reference
                    // 10,000, trigger 11,000 and gubun "1" give "1".
                    jm.vi구분 = 발동 >= 기준 ? (정적 ? "1" : "2") : (정적 ? "0" : "3");
                    jm.vi발동시각pc = DateTime.Now;
                    // The expected release is set two minutes after the local receive time.
                    jm.vi해제예정시각pc = DateTime.Now.AddMinutes(2);
                    return;
                }
                double price = N("price");
                // NXT trades only update the NXT price; no 체결 event is raised.
                if (tr == "NS3_") { jm.현재가Nxt = price; return; }

                double rate = N("drate");
                // Sign codes "4" and "5" force the rate negative whatever sign drate carried, e.g.
                // 2.5 becomes -2.5.
                if (F("sign") == "4" || F("sign") == "5") rate = -Math.Abs(rate);
                jm.현재가Krx = price;
                jm.SetCheValue(price, rate, N("high"), N("low"), N("volume"), N("value"), N("open"), F("chetime"));
                RaiseChegyul(new RealChegyul { 종목코드 = jm.종목코드, 현재가 = price, 고가 = N("high"), 저가 = N("low"), 누적거래량 = N("volume") });
            }
            catch (Exception ex)
            {
                MyLog.WriteNetLog($"[실시간] {tr} {key} 처리 예외: {ex.Message}");
            }
        }

        //--------------------------------------------------------------------------
        // 예수금 / 잔고 / 미체결
        //--------------------------------------------------------------------------
        private RawQuery XAQCash, XAQ0424, XAQ0425;

        public void InitCashQuery()
        {
            XAQCash = new RawQuery(client) { ResFileName = RES + "CSPAQ22200.res" };
            XAQCash.ReceiveData += tr =>
            {
                // A value that fails to parse becomes 0, which is still passed to SetCash and
                // reported as success.
                long.TryParse(XAQCash.GetFieldData("CSPAQ22200OutBlock2", "MnyOrdAbleAmt", 0), out long 주문가능금액);
                Boyoo.SetCash(0, 주문가능금액);
                RaiseCash(true, $"주문가능금액 {주문가능금액:#,0}");
            };
            // Only error messages raise a failure; other messages are ignored.
            XAQCash.ReceiveMessage += (code, msg, isError) => { if (isError) RaiseCash(false, msg); };
        }

        public override void RequestCash()
        {
            if (XAQCash == null) return;
            XAQCash.SetFieldData("CSPAQ22200InBlock1", "AcntNo", 0, Boyoo.현재계좌번호 ?? "");
            XAQCash.SetFieldData("CSPAQ22200InBlock1", "Pwd", 0, Boyoo.현재계좌비밀번호 ?? "");
            if (XAQCash.Request(false) < 0) RaiseCash(false, "예수금 조회 요청 실패");
        }

        public void InitHaveQuery()
        {
            XAQ0424 = new RawQuery(client) { ResFileName = RES + "t0424.res" };
            XAQ0424.ReceiveData += tr => HaveReceived0424();
            XAQ0424.ReceiveMessage += (code, msg, isError) => { if (isError) RaiseHave(false, msg); };
        }

        public override void RequestHave()
        {
            if (XAQ0424 == null) return;
            XAQ0424.SetFieldData("t0424InBlock", "accno", 0, Boyoo.현재계좌번호 ?? "");
            XAQ0424.SetFieldData("t0424InBlock", "passwd", 0, Boyoo.현재계좌비밀번호 ?? "");
            XAQ0424.SetFieldData("t0424InBlock", "cts_expcode", 0, "");
            // cts_expcode is always sent empty and the reply handler issues no follow-up, so only
            // the first page of holdings is read.
            if (XAQ0424.Request(false) < 0) RaiseHave(false, "잔고 조회 요청 실패");
        }

        /// <summary>
        /// Rebuilds the holdings ledger from a t0424 reply: each row creates or updates a cash
        /// holding or a credit slice, and ledger entries not matched by a received row are removed.
        /// </summary>
        private void HaveReceived0424()
        {
            string acc = Boyoo.현재계좌번호;
            var 받은슬라이스 = new HashSet<HAVE>();
            int n = XAQ0424.GetBlockCount("t0424OutBlock1");
            for (int i = 0; i < n; i++)
            {
                string G(string f) => XAQ0424.GetFieldData("t0424OutBlock1", f, i).Trim();
                // Parses as double, then truncates to long, so "123.9" gives 123 and an unparsable
                // field gives 0.
                long L(string f) { double.TryParse(G(f), NumberStyles.Float, CultureInfo.InvariantCulture, out double v); return (long)v; }
                if (!GlobalValue.jmDic.TryGetValue(G("expcode"), out JM jm)) continue;
                double.TryParse(G("sunikrt"), NumberStyles.Float, CultureInfo.InvariantCulture, out double 수익률);
                string 신용 = G("jangb");
                // An empty or "000" jangb is a cash holding, kept as the JM's single have; any
                // other code is a credit slice keyed by code and loan date through MakeSliceKey.
                if (신용.Length == 0 || 신용 == "000")
                {
                    Boyoo.보유생성(acc, jm, L("janqty"), L("mdposqt"), L("pamt"), L("mamt"), L("appamt"), L("dtsunik"), 수익률);
                    받은슬라이스.Add(jm.have);
                }
                else
                {
                    Boyoo.보유생성신용(acc, jm, L("janqty"), L("mdposqt"), L("pamt"), L("mamt"), L("appamt"), L("dtsunik"), 수익률, 신용, G("loandt"), G("expdt"), L("sinamt"));
                    받은슬라이스.Add(jm.FindHave(HAVE.MakeSliceKey(true, 신용, G("loandt"))));
                }
            }
            // 서버에 없는 보유(다른 곳에서 매도 등)는 장부에서 뺀다
            for (int i = Boyoo.CntHave - 1; i >= 0; i--)
            {
                // The sweep walks indexes from the last down to zero, the usual order when entries
                // may be removed from the array being walked.
                HAVE h = Boyoo.ArrayHave[i];
                if (h == null || 받은슬라이스.Contains(h)) continue;
                // Credit slices are removed one by one; a cash holding is reset and then removed
                // by stock code.
                if (h.is신용) Boyoo.보유제거슬라이스(acc, h);
                else { h.보유초기화(); Boyoo.보유제거(acc, h.jm.종목코드); }
            }
            // The count is the number of rows received, including rows skipped for unknown codes.
            RaiseHave(true, $"잔고 {n}건");
        }

        public void InitNoneQuery()
        {
            XAQ0425 = new RawQuery(client) { ResFileName = RES + "t0425.res" };
            XAQ0425.ReceiveData += tr =>
            {
                int n = XAQ0425.GetBlockCount("t0425OutBlock1");
                for (int i = 0; i < n; i++)
                {
                    string G(string f) => XAQ0425.GetFieldData("t0425OutBlock1", f, i).Trim();
                    long L(string f) { double.TryParse(G(f), NumberStyles.Float, CultureInfo.InvariantCulture, out double v); return (long)v; }
                    if (!GlobalValue.jmDic.TryGetValue(G("expcode"), out JM jm)) continue;
                    // medosu "1" maps to sell and anything else to buy; exch "NXT" maps to NXT and
                    // anything else to KRX. No sweep follows, so pending orders missing from the
                    // reply are not removed here.
                    Boyoo.미체결생성(Boyoo.현재계좌번호, jm, G("ordno"), G("orgordno"), G("medosu") == "1" ? MDMSGB.매도 : MDMSGB.매수,
                        L("qty"), L("cheqty"), L("ordrem"), L("price"), G("hogagb"), G("exch") == "NXT" ? 거래소.NXT : 거래소.KRX);
                }
                RaiseNone(true, $"미체결 {n}건");
            };
            XAQ0425.ReceiveMessage += (code, msg, isError) => { if (isError) RaiseNone(false, msg); };
        }

        public override void RequestNone()
        {
            if (XAQ0425 == null) return;
            XAQ0425.SetFieldData("t0425InBlock", "accno", 0, Boyoo.현재계좌번호 ?? "");
            XAQ0425.SetFieldData("t0425InBlock", "passwd", 0, Boyoo.현재계좌비밀번호 ?? "");
            // An empty expcode and cts_ordno ask for every code, first page only.
            XAQ0425.SetFieldData("t0425InBlock", "expcode", 0, "");
            XAQ0425.SetFieldData("t0425InBlock", "chegb", 0, "2");   // 미체결
            XAQ0425.SetFieldData("t0425InBlock", "cts_ordno", 0, "");
            if (XAQ0425.Request(false) < 0) RaiseNone(false, "미체결 조회 요청 실패");
        }

        //--------------------------------------------------------------------------
        // 주문 — 주문마다 쿼리 하나(응답·거부를 그 주문에 붙이기 위해)
        //--------------------------------------------------------------------------
        private readonly ConcurrentDictionary<string, ORDER> 주문번호맵 = new ConcurrentDictionary<string, ORDER>();

        /// <summary>
        /// Only checks that each order .res file loads and logs the ones that don't; the queries
        /// themselves are built per order in SendOrder.
        /// </summary>
        public void InitOrderQueries()
        {
            foreach (string tr in new[] { "CSPAT00601", "CSPAT00701", "CSPAT00801" })
                if (ResParser.Load(RES + tr + ".res") == null)
                    MyLog.AddLogMM($"[주문] {tr}.res 없음 — 주문 불가");
        }

        public override void SendOrder(ORDER ord)
        {
            // Any value other than new or modify is sent as a cancel.
            string tr = ord.신규정정취소구분 == 신정취.신규주문 ? "CSPAT00601" : ord.신규정정취소구분 == 신정취.정정주문 ? "CSPAT00701" : "CSPAT00801";
            // A fresh query per order lets its handlers close over this ord, so replies and
            // rejections are attached to the right order.
            var q = new RawQuery(client) { ResFileName = RES + tr + ".res" };
            string blk = tr + "InBlock1";
            // The order's own account is used when set, otherwise the current account.
            q.SetFieldData(blk, "AcntNo", 0, string.IsNullOrEmpty(ord.계좌번호) ? Boyoo.현재계좌번호 : ord.계좌번호);
            q.SetFieldData(blk, "InptPwd", 0, Boyoo.현재계좌비밀번호 ?? "");
            q.SetFieldData(blk, "IsuNo", 0, ord.종목코드);
            q.SetFieldData(blk, "OrdQty", 0, ord.주문수량);
            // Cancels send no price or price type.
            if (ord.신규정정취소구분 != 신정취.취소주문)
            {
                q.SetFieldData(blk, "OrdPrc", 0, ord.주문가격);
                q.SetFieldData(blk, "OrdprcPtnCode", 0, ord.호가유형코드);
            }
            // Only new orders carry side, credit code, loan date and exchange (KRX if unset);
            // modifies and cancels point at the original order instead.
            if (ord.신규정정취소구분 == 신정취.신규주문)
            {
                q.SetFieldData(blk, "BnsTpCode", 0, ord.매도수구분);
                q.SetFieldData(blk, "MgntrnCode", 0, ord.신용구분코드);
                q.SetFieldData(blk, "LoanDt", 0, ord.대출일);
                q.SetFieldData(blk, "ExchCode", 0, string.IsNullOrEmpty(ord.거래소) ? "KRX" : ord.거래소);
            }
            else
                q.SetFieldData(blk, "OrgOrdNo", 0, ord.원주문번호);
            q.ReceiveData += t =>
            {
                string no = q.GetFieldData(tr + "OutBlock2", "OrdNo", 0).Trim();
                // Recorded so that later SC events carrying this number can find the ORDER; an
                // empty number is not mapped.
                if (no.Length > 0) 주문번호맵[no] = ord;
            };
            q.ReceiveMessage += (code, msg, isError) => { if (isError) 주문거부(ord, code + " " + msg); };
            // A local send failure is treated like a server rejection.
            if (q.Request(false) < 0) 주문거부(ord, "주문 요청 실패");
        }

        // 서버가 주문을 받지 않음 — 사전차감 환원, 취소/정정이면 수정가능수량 복원, 신규면 트리거 복원
        private void 주문거부(ORDER ord, string 사유)
        {
            MyLog.AddLogMM($"[주문거부] {ord.종목코드} {ord.신규정정취소구분} {ord.주문수량}주 — {사유}");
            // The refund runs only when Try환원클레임 returns true; SC4 puts the same gate in front of
            // the same two refunds.
            if (ord.Try환원클레임())
            {
                if (ord.사전차감현금 > 0) Boyoo.SetCash(1, ord.사전차감현금);
                if (ord.사전차감운용자금 > 0) Boyoo.운용자금원복(ord.사전차감운용자금);
            }
            if (ord.신규정정취소구분 != 신정취.신규주문)
                Boyoo.미체결찾기(Boyoo.현재계좌번호, ord.원주문번호)?.수정가능수량조정(1, ord.주문수량int);
            TradingOperation.주문거부트리거복원(ord, 사유);
        }

        // 주문 실시간: SC0 접수, SC1 체결, SC2 정정, SC3 취소, SC4 거부
        private void OnOrderReal(string tr, byte[] data)
        {
            if (data == null) return;
            string F(string f) => ClassEbest.RealGetField(layoutSC, data, f).Trim();
            long L(string f) => (long)ClassEbest.RealGetDouble(layoutSC, data, f);
            string acc = F("accno");
            if (!GlobalValue.jmDic.TryGetValue(F("shcode"), out JM jm)) return;
            MDMSGB 매도수 = F("bnstp") == "1" ? MDMSGB.매도 : MDMSGB.매수;
            거래소 exch = F("exch") == "NXT" ? 거래소.NXT : 거래소.KRX;
            // Cancel confirmations are looked up by the original order number, the others by their
            // own. ord stays null for orders not recorded in 주문번호맵.
            주문번호맵.TryGetValue(tr == "SC3" ? F("orgordno") : F("ordno"), out ORDER ord);

            switch (tr)
            {
                case "SC0":   // 접수
                case "SC2":   // 정정 접수 — 새 주문번호로 미체결, 원주문은 줄인다
                    // The new pending entry starts with zero filled and the reported unfilled
                    // quantity; for a modify, the original order is then reduced by the modified
                    // quantity.
                    Boyoo.미체결생성(acc, jm, F("ordno"), F("orgordno"), 매도수, L("ordqty"), 0, L("unercqty"), L("ordprc"), F("hogagb"), exch);
                    if (tr == "SC2") 원주문감량(acc, F("orgordno"), L("ordqty"));
                    break;
                case "SC1":   // 체결
                {
                    NONE none = Boyoo.미체결찾기(acc, F("ordno"));
                    // No quantity left removes the pending entry. Otherwise it is rebuilt with
                    // filled raised by this fill, e.g. 3 filled plus execqty 4 gives 7. An unknown
                    // order with quantity left is not added.
                    if (L("unercqty") <= 0) Boyoo.미체결제거(acc, F("ordno"));
                    else if (none != null)
                        Boyoo.미체결생성(acc, jm, none.주문번호, none.원주문번호, none.매도수구분, none.주문수량, none.체결수량 + L("execqty"), L("unercqty"), none.주문가격, none.호가유형코드, none.거래소구분);
                    // Cash fills are applied locally from the event; credit fills trigger a full
                    // holdings query instead.
                    if (F("mgntrncode") == "000" || F("mgntrncode").Length == 0)
                        현금보유반영(acc, jm, 매도수, L("execqty"), L("janqty"), L("pamt"));
                    else
                        RequestHave();   // 신용 슬라이스는 잔고로 다시 맞춘다
                    // Cash is re-queried after every fill.
                    RequestCash();
                    break;
                }
                case "SC3":   // 취소 확인 — 원주문 잔량 정리, 취소분 운용자금 환원
                    원주문감량(acc, F("orgordno"), L("ordqty"));
                    if (ord != null && 매도수 == MDMSGB.매수 && ord.주문수량int > 0 && ord.사전차감운용자금 > 0)
                        Boyoo.운용자금원복(ord.사전차감운용자금 * L("ordqty") / ord.주문수량int);
                    RequestCash();
                    break;
                case "SC4":   // 접수 후 거부
                    Boyoo.미체결제거(acc, F("ordno"));
                    if (ord != null && ord.Try환원클레임())
                    {
                        if (ord.사전차감현금 > 0) Boyoo.SetCash(1, ord.사전차감현금);
                        if (ord.사전차감운용자금 > 0) Boyoo.운용자금원복(ord.사전차감운용자금);
                    }
                    // The pending entry is removed, and notification happens even when ord is
                    // unknown.
                    TradingOperation.접수후거부확인알림(jm.종목코드, 매도수 == MDMSGB.매도, F("msg"));
                    break;
            }
        }

        /// <summary>
        /// Lowers an original order's unfilled quantity by the given amount, e.g. 10 − 4 leaves 6
        /// and the entry is rebuilt with the other fields unchanged; at zero or below it is
        /// removed. A missing original is ignored.
        /// </summary>
        private static void 원주문감량(string acc, string 원주문번호, long 수량)
        {
            NONE org = Boyoo.미체결찾기(acc, 원주문번호);
            if (org == null) return;
            long 남은 = org.미체결수량 - 수량;
            if (남은 <= 0) Boyoo.미체결제거(acc, 원주문번호);
            else Boyoo.미체결생성(acc, org.jm, org.주문번호, org.원주문번호, org.매도수구분, org.주문수량, org.체결수량, 남은, org.주문가격, org.호가유형코드, org.거래소구분);
        }

        // 현금 보유 체결 반영 — 매수는 매도가능도 늘고, 매도는 주문 때 이미 줄여 두었다
        private static void 현금보유반영(string acc, JM jm, MDMSGB 매도수, long 체결수량, long 보유수량, long 평균단가)
        {
            HAVE h = jm.have;
            // A reported holding of zero or less resets and removes the cash holding.
            if (보유수량 <= 0)
            {
                h.보유초기화();
                Boyoo.보유제거(acc, jm.종목코드);
                return;
            }
            // On a buy, sellable grows by the fill, e.g. 5 + 3 = 8. On a sell, it is capped at the
            // new holding, e.g. min(2, 4) = 2.
            long 매도가능 = 매도수 == MDMSGB.매수 ? h.매도가능수량 + 체결수량 : Math.Min(h.매도가능수량, 보유수량);
            // Valuation uses the current price truncated to long. With average 10,000, quantity 10
            // and price 11,000: cost 100,000, value 110,000, profit 10,000, 10%. A cost of 0 gives
            // a 0 rate.
            long price = (long)jm.현재가, 매입 = 평균단가 * 보유수량, 평가 = price * 보유수량;
            Boyoo.보유생성(acc, jm, 보유수량, 매도가능, 평균단가, 매입, 평가, 평가 - 매입, 매입 > 0 ? (평가 - 매입) * 100.0 / 매입 : 0);
        }
    }
}
