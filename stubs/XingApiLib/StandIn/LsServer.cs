// Stand-in for LS Securities' xingAPI server (a host no machine here has), run in process: sessions and
// accounts, the TRs HEALER sends (answered from MarketData), orders (order numbers, fills at the current
// price, cash/holdings/open orders in memory) and realtime (IJ_, trades, VI, NXT, order events) played from
// today's minute bars on a timer thread.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace XingApiLib.StandIn
{
    public static class LsServer
    {
        public class Holding { public string Code, Credit = "000", LoanDt = ""; public long Qty; public double Avg; }
        public class Order { public string No, OrgNo, Acct, Code, Side, Hoga, Credit, LoanDt, Exch; public long Qty, Filled, Canceled; public double Price; }
        public class Account
        {
            public string No, Name; public long Cash;
            public List<Holding> Holdings = new List<Holding>();
            public List<Order> Orders = new List<Order>();
        }
        public class Session
        {
            internal XingApiClient Client;
            public List<Account> Accounts;
            internal readonly HashSet<(string, string)> Advised = new HashSet<(string, string)>();
            public void Advise(string tr, string key) { lock (Advised) Advised.Add((tr, key ?? "")); }
            public void Unadvise(string tr, string key) { lock (Advised) Advised.Remove((tr, key ?? "")); }
            internal bool IsAdvised(string tr, string key) { lock (Advised) return Advised.Contains((tr, key)) || Advised.Contains((tr, "")); }
        }

        static readonly object _lock = new object();
        static readonly List<Session> _sessions = new List<Session>();
        static readonly Dictionary<string, List<Account>> _accounts = new Dictionary<string, List<Account>>();   // 로그인 id 별 계좌(메모리)
        static readonly Dictionary<string, string> _passwords = new Dictionary<string, string>();   // id 별 비밀번호(처음 로그인 때 등록)
        static readonly Dictionary<string, double> _last = new Dictionary<string, double>();   // 종목별 마지막 체결가
        static readonly HashSet<string> _viFired = new HashSet<string>();
        static Timer _player;
        static int _ordNo = 10000;
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>처음 보는 id 는 그 비밀번호로 등록하고, 다음부터는 같은 비밀번호만 받는다(틀리면 null).</summary>
        internal static Session Login(XingApiClient c, string id, string pw)
        {
            lock (_lock)
            {
                // An id seen for the first time is registered with whatever password it brings, so
                // any first login succeeds; the real xingAPI server only accepts ids and passwords
                // it already holds.
                if (!_passwords.TryGetValue(id, out string known)) _passwords[id] = known = pw;
                if (known != pw) return null;
                // Each new id is given two accounts made up here, with fixed account numbers,
                // fixed cash and one fixed holding, and they live only in memory; the real server
                // returns the accounts the user actually has.
                if (!_accounts.TryGetValue(id, out var accts))
                    _accounts[id] = accts = new List<Account>
                    {
                        new Account { No = "55501000101", Name = id + " 종합", Cash = 30_000_000,
                                      Holdings = { new Holding { Code = "005930", Qty = 10, Avg = 70000 } } },
                        new Account { No = "55501000102", Name = id + " 신용", Cash = 10_000_000 },
                    };
                var s = new Session { Client = c, Accounts = accts };
                _sessions.Add(s);
                // Realtime data is replayed from stored minute bars on a one-second timer; the
                // real server pushes live exchange data.
                if (_player == null) _player = new Timer(_ => Play(), null, 1000, 1000);
                return s;
            }
        }

        internal static void Logout(Session s) { if (s != null) lock (_lock) _sessions.Remove(s); }

        static string F(double v) => v.ToString("0.##", IC);
        static string D(DateTime d) => d.ToString("yyyyMMdd");
        static StockInfo Info(string code) => MarketData.Stocks.FirstOrDefault(s => s.Code == code);

        /// <summary>종목(또는 지수)의 지금 시세 — 마지막 체결가가 있으면 그것, 없으면 오늘 봉 종가.</summary>
        static double Price(string code) { lock (_lock) if (_last.TryGetValue(code, out double p)) return p; var d = MarketData.Daily(code); return d.Count > 0 ? d[d.Count - 1].Close : 0; }

        //------------------------------------------------------------------ TR 요청
        internal static void Request(XingApiClient c, string resFile, ResLayout layout, int reqId, Dictionary<string, Dictionary<string, string>> input)
        {
            ResDir = resFile.Substring(0, Math.Max(resFile.LastIndexOf('\\'), resFile.LastIndexOf('/')) + 1);
            string tr = layout.TrCode;
            string In(string f) { foreach (var b in input.Values) if (b.TryGetValue(f, out string v)) return (v ?? "").Trim(); return ""; }
            var outb = new Dictionary<string, List<Dictionary<string, string>>>();
            string cont = "";
            (string code, string msg, bool err) m = ("00000", "조회가 완료되었습니다.", false);
            try
            {
                lock (_lock) m = Answer(c.Session, tr, In, outb, ref cont) ?? m;
            }
            catch (Exception ex) { m = ("99999", "처리 오류: " + ex.Message, true); }

            // 레이아웃대로 인코딩(comp_yn=Y 이면 occurs 블록 압축)
            var packet = new ReceivePacket { RequestID = reqId, TrCode = tr, Cont = (byte)(cont.Length > 0 ? 'Y' : 'N') };
            var raw = new MemoryStream();
            foreach (var def in layout.OutputBlocks)
            {
                if (!outb.TryGetValue(def.Name, out var rows)) continue;
                var bytes = rows.SelectMany(r => RealDataHelper.Encode(def, r, false)).ToArray();
                bool comp = def.Occurs && In("comp_yn") == "Y";
                if (comp)
                {
                    var ms = new MemoryStream();
                    using (var z = new DeflateStream(ms, CompressionLevel.Fastest, true)) z.Write(bytes, 0, bytes.Length);
                    bytes = ms.ToArray();
                }
                packet.Blocks.Add((def.Name, rows.Count, (int)raw.Length, bytes.Length, comp));
                raw.Write(bytes, 0, bytes.Length);
            }
            byte[] data = raw.ToArray();
            c.Post(() =>
            {
                if (!m.err) c.RaiseData(packet, data);
                c.RaiseMessage(reqId, m.code, m.msg, m.err);
                c.RaiseRelease(reqId);
            });
        }

        static List<Dictionary<string, string>> Rows(Dictionary<string, List<Dictionary<string, string>>> o, string block)
        { if (!o.TryGetValue(block, out var l)) o[block] = l = new List<Dictionary<string, string>>(); return l; }

        static (string, string, bool)? Answer(Session s, string tr, Func<string, string> In, Dictionary<string, List<Dictionary<string, string>>> o, ref string cont)
        {
            if (s == null) return ("-1", "로그인되어 있지 않습니다.", true);
            switch (tr)
            {
                case "t8436":
                    foreach (var st in MarketData.Stocks.Where(x => In("gubun") == "0" || x.Market == In("gubun")))
                        Rows(o, "t8436OutBlock").Add(new Dictionary<string, string> { ["hname"] = st.Name, ["shcode"] = st.Code, ["gubun"] = st.Market, ["etfgubun"] = "0", ["spac_gubun"] = "N",
                            ["recprice"] = F(st.RecPrice), ["uplmtprice"] = F(st.UpLimit), ["dnlmtprice"] = F(st.DnLimit), ["jnilclose"] = F(st.RecPrice) });
                    return null;
                case "t9945":
                    foreach (var st in MarketData.Stocks.Where(x => x.Market == In("gubun")))
                        Rows(o, "t9945OutBlock").Add(new Dictionary<string, string> { ["hname"] = st.Name, ["shcode"] = st.Code, ["nxt_chk"] = st.Nxt ? "1" : "0" });
                    return null;
                case "t8407":
                {
                    string codes = In("shcode");
                    for (int i = 0; i + 6 <= codes.Length; i += 6)
                    {
                        var st = Info(codes.Substring(i, 6)); if (st == null) continue;
                        var d = MarketData.Daily(st.Code); var t = d[d.Count - 1]; double p = Price(st.Code);
                        Rows(o, "t8407OutBlock1").Add(new Dictionary<string, string> { ["shcode"] = st.Code, ["hname"] = st.Name, ["price"] = F(p), ["sign"] = Sign(p, st.RecPrice),
                            ["change"] = F(Math.Abs(p - st.RecPrice)), ["diff"] = F(Math.Round((p - st.RecPrice) / st.RecPrice * 100, 2)), ["volume"] = t.Volume.ToString(IC),
                            ["value"] = F(Math.Round(t.Value / 1e6)), ["open"] = F(t.Open), ["high"] = F(Math.Max(t.High, p)), ["low"] = F(Math.Min(t.Low, p)) });
                    }
                    return null;
                }
                case "t1411":
                {
                    double rate = new Dictionary<string, double> { ["2"] = 20, ["3"] = 30, ["4"] = 40, ["5"] = 50, ["6"] = 100 }.TryGetValue(In("jkrate"), out double r) ? r : -1;
                    var list = MarketData.Stocks.Where(x => x.JkRate == rate).ToList();
                    int.TryParse(In("idx"), out int idx);
                    foreach (var st in list.Skip(idx).Take(40))
                        Rows(o, "t1411OutBlock1").Add(new Dictionary<string, string> { ["shcode"] = st.Code, ["hname"] = st.Name, ["jkrate"] = F(st.JkRate), ["sjkrate"] = F(st.SjkRate) });
                    cont = idx + 40 < list.Count ? (idx + 40).ToString(IC) : "";
                    Rows(o, "t1411OutBlock").Add(new Dictionary<string, string> { ["idx"] = cont });
                    return null;
                }
                case "t1511":
                {
                    var d = MarketData.Daily(In("upcode")); if (d.Count < 2) return ("00001", "업종코드 오류", true);
                    double p = Price(In("upcode")), prev = d[d.Count - 2].Close;
                    Rows(o, "t1511OutBlock").Add(new Dictionary<string, string> { ["hname"] = In("upcode") == "001" ? "코스피" : "코스닥", ["pricejisu"] = F(p), ["jniljisu"] = F(prev),
                        ["sign"] = Sign(p, prev), ["change"] = F(Math.Abs(p - prev)), ["diffjisu"] = F(Math.Round(Math.Abs(p - prev) / prev * 100, 2)) });
                    return null;
                }
                case "t8429":
                case "t8410":
                {
                    string code = In("shcode"); var d = MarketData.Daily(code);
                    if (tr == "t8410" && In("gubun") != "2") d = Aggregate(d, In("gubun") == "3");
                    string edate = In("cts_date").Length > 0 ? In("cts_date") : In("edate");
                    var sel = d.Where(b => edate.Length == 0 || string.CompareOrdinal(D(b.Date), edate) <= 0).ToList();
                    if (In("cts_date").Length > 0) sel = sel.Where(b => D(b.Date) != edate).ToList();
                    int.TryParse(In("qrycnt"), out int cnt); if (cnt <= 0) cnt = 500;
                    var page = sel.Skip(Math.Max(0, sel.Count - cnt)).ToList();
                    cont = sel.Count > page.Count && page.Count > 0 ? D(page[0].Date) : "";
                    double k = tr == "t8429" ? 100 : 1;   // 지수는 ×100 정수
                    Bar prevBar = null;
                    foreach (var b in page)
                    {
                        Rows(o, tr + "OutBlock1").Add(new Dictionary<string, string> { ["date"] = D(b.Date), ["open"] = F(b.Open * k), ["high"] = F(b.High * k), ["low"] = F(b.Low * k), ["close"] = F(b.Close * k),
                            ["jdiff_vol"] = b.Volume.ToString(IC), ["value"] = F(Math.Round(b.Value)), ["jongchk"] = "0", ["rate"] = "0", ["pricechk"] = "0", ["ratevalue"] = "0",
                            ["sign"] = prevBar == null ? "3" : Sign(b.Close, prevBar.Close) });
                        prevBar = b;
                    }
                    Rows(o, tr + "OutBlock").Add(new Dictionary<string, string> { ["shcode"] = code, ["cts_date"] = cont });
                    return null;
                }
                case "t8409":
                case "t8412":
                {
                    string code = In("shcode"); int.TryParse(In("ncnt"), out int ncnt); if (ncnt <= 0) ncnt = 1;
                    var m = MarketData.Minute(code, In("edate").Length == 0 ? MarketData.TradingDay : DateTime.ParseExact(In("edate"), "yyyyMMdd", IC));   // edate 그날 하루
                    var bars = new List<Bar>();
                    for (int i = 0; i < m.Count; i += ncnt)
                    {
                        var g = m.Skip(i).Take(ncnt).ToList();
                        bars.Add(new Bar { Date = g[g.Count - 1].Date, Open = g[0].Open, High = g.Max(b => b.High), Low = g.Min(b => b.Low), Close = g[g.Count - 1].Close, Volume = g.Sum(b => b.Volume), Value = g.Sum(b => b.Value) });
                    }
                    string ctsKey = In("cts_date") + In("cts_time");
                    if (ctsKey.Length > 0) bars = bars.Where(b => string.CompareOrdinal(b.Date.ToString("yyyyMMddHHmmss"), ctsKey) < 0).ToList();
                    int.TryParse(In("qrycnt"), out int cnt); if (cnt <= 0) cnt = 500;
                    var page = bars.Skip(Math.Max(0, bars.Count - cnt)).ToList();
                    bool more = bars.Count > page.Count && page.Count > 0;
                    cont = more ? page[0].Date.ToString("yyyyMMddHHmmss") : "";
                    double k = tr == "t8409" ? 100 : 1;
                    foreach (var b in page)
                        Rows(o, tr + "OutBlock1").Add(new Dictionary<string, string> { ["date"] = D(b.Date), ["time"] = b.Date.ToString("HHmmss"), ["open"] = F(b.Open * k), ["high"] = F(b.High * k),
                            ["low"] = F(b.Low * k), ["close"] = F(b.Close * k), ["jdiff_vol"] = b.Volume.ToString(IC), ["value"] = F(Math.Round(b.Value)) });
                    Rows(o, tr + "OutBlock").Add(new Dictionary<string, string> { ["shcode"] = code, ["cts_date"] = more ? D(page[0].Date) : "", ["cts_time"] = more ? page[0].Date.ToString("HHmmss") : "" });
                    return null;
                }
                case "t1857":
                    foreach (var st in MarketData.Stocks)
                    {
                        double p = Price(st.Code), diff = Math.Round((p - st.RecPrice) / st.RecPrice * 100, 2);
                        if (diff > 0)   // 기본 조건식: 오늘 오른 종목
                            Rows(o, "t1857OutBlock1").Add(new Dictionary<string, string> { ["shcode"] = st.Code, ["hname"] = st.Name, ["price"] = F(p), ["sign"] = "2", ["change"] = F(p - st.RecPrice), ["diff"] = F(diff) });
                    }
                    Rows(o, "t1857OutBlock").Add(new Dictionary<string, string> { ["result_count"] = Rows(o, "t1857OutBlock1").Count.ToString(IC) });
                    return null;
                case "t1716":
                {
                    // The investor and program volumes in this answer are random numbers seeded
                    // from the stock code, not market data as the real server returns.
                    var d = MarketData.Daily(In("shcode")); var rnd = new Random(In("shcode").GetHashCode() & 0xffff);
                    for (int i = d.Count - 1; i > 0; i--)
                    {
                        var b = d[i]; if (string.CompareOrdinal(D(b.Date), In("todt")) > 0) continue; if (string.CompareOrdinal(D(b.Date), In("fromdt")) < 0) break;
                        long v = b.Volume; long f(double x) => (long)(v * x * (rnd.NextDouble() - 0.5));
                        Rows(o, "t1716OutBlock").Add(new Dictionary<string, string> { ["date"] = D(b.Date), ["close"] = F(b.Close), ["sign"] = Sign(b.Close, d[i - 1].Close), ["change"] = F(Math.Abs(b.Close - d[i - 1].Close)),
                            ["diff"] = F(Math.Round((b.Close - d[i - 1].Close) / d[i - 1].Close * 100, 2)), ["volume"] = v.ToString(IC), ["krx_0008"] = f(0.4).ToString(IC), ["krx_0018"] = f(0.3).ToString(IC),
                            ["krx_0009"] = f(0.3).ToString(IC), ["pgmvol"] = f(0.2).ToString(IC), ["fsc_listing"] = "1000000", ["fsc_sjrate"] = "50.1", ["fsc_0009"] = f(0.3).ToString(IC), ["gm_volume"] = (v / 50).ToString(IC), ["gm_value"] = F(Math.Round(v / 50 * b.Close)) });
                    }
                    return null;
                }
            }
            // 계좌·주문 TR: 계좌와 비밀번호 확인
            var acct = s.Accounts.FirstOrDefault(a => a.No == In("AcntNo") || a.No == In("accno"));
            if (acct == null) return ("01796", "계좌번호를 확인하십시오.", true);
            // Only checks that some password field is non-empty and never compares it with
            // anything; the real server rejects a wrong account password.
            if ((In("Pwd") + In("InptPwd") + In("passwd")).Length == 0) return ("01901", "계좌 비밀번호를 입력하십시오.", true);
            switch (tr)
            {
                case "CSPAQ22200":
                    Rows(o, "CSPAQ22200OutBlock2").Add(new Dictionary<string, string> { ["Dps"] = acct.Cash.ToString(IC), ["MnyOrdAbleAmt"] = OrdAble(acct).ToString(IC) });
                    return null;
                case "t0424":
                    foreach (var h in acct.Holdings.Where(x => x.Qty > 0))
                    {
                        double p = Price(h.Code); long buy = (long)(h.Avg * h.Qty), ev = (long)(p * h.Qty);
                        long sellable = h.Qty - acct.Orders.Where(x => x.Code == h.Code && x.Side == "1" && x.Credit == (h.Credit == "000" ? "000" : "02") && Open(x) > 0).Sum(Open);
                        Rows(o, "t0424OutBlock1").Add(new Dictionary<string, string> { ["expcode"] = h.Code, ["hname"] = Info(h.Code)?.Name, ["jangb"] = h.Credit, ["loandt"] = h.LoanDt,
                            ["expdt"] = h.LoanDt.Length > 0 ? D(DateTime.ParseExact(h.LoanDt, "yyyyMMdd", IC).AddDays(150)) : "", ["janqty"] = h.Qty.ToString(IC), ["mdposqt"] = sellable.ToString(IC),
                            ["pamt"] = F(Math.Round(h.Avg)), ["mamt"] = buy.ToString(IC), ["appamt"] = ev.ToString(IC), ["dtsunik"] = (ev - buy).ToString(IC),
                            ["sunikrt"] = F(buy > 0 ? Math.Round((ev - buy) * 100.0 / buy, 2) : 0), ["sinamt"] = h.Credit == "000" ? "0" : ((long)(buy * (1 - (Info(h.Code)?.SjkRate ?? 100) / 100))).ToString(IC) });
                    }
                    Rows(o, "t0424OutBlock").Add(new Dictionary<string, string> { ["sunamt"] = (acct.Cash + acct.Holdings.Sum(h => (long)(Price(h.Code) * h.Qty))).ToString(IC), ["cts_expcode"] = "" });
                    return null;
                case "t0425":
                    foreach (var x in acct.Orders.Where(x => Open(x) > 0 && (In("expcode").Length == 0 || x.Code == In("expcode"))))
                        Rows(o, "t0425OutBlock1").Add(new Dictionary<string, string> { ["ordno"] = x.No, ["orgordno"] = x.OrgNo, ["expcode"] = x.Code, ["medosu"] = x.Side, ["qty"] = x.Qty.ToString(IC),
                            ["price"] = F(x.Price), ["cheqty"] = x.Filled.ToString(IC), ["ordrem"] = Open(x).ToString(IC), ["hogagb"] = x.Hoga, ["exch"] = x.Exch });
                    Rows(o, "t0425OutBlock").Add(new Dictionary<string, string> { ["cts_ordno"] = "" });
                    return null;
                case "CSPAT00601": return NewOrder(s, acct, In, o);
                case "CSPAT00701":
                case "CSPAT00801":
                {
                    var org = acct.Orders.FirstOrDefault(x => x.No == In("OrgOrdNo"));
                    long.TryParse(In("OrdQty"), out long q);
                    if (org == null || Open(org) <= 0) return ("02707", "정정/취소할 수 있는 주문이 없습니다.", true);
                    q = Math.Min(q <= 0 ? Open(org) : q, Open(org));
                    string no = (++_ordNo).ToString(IC);
                    org.Canceled += q;
                    Rows(o, tr + "OutBlock2").Add(new Dictionary<string, string> { ["OrdNo"] = no });
                    if (tr == "CSPAT00801")
                    {
                        Real(s, "SC3", Ev(org, no, org.No, q, 0, 0));
                        return ("00156", "취소주문이 완료되었습니다.", false);
                    }
                    double.TryParse(In("OrdPrc"), NumberStyles.Float, IC, out double prc);
                    var mod = new Order { No = no, OrgNo = org.No, Acct = acct.No, Code = org.Code, Side = org.Side, Hoga = In("OrdprcPtnCode").Length > 0 ? In("OrdprcPtnCode") : org.Hoga, Credit = org.Credit, LoanDt = org.LoanDt, Exch = org.Exch, Qty = q, Price = prc };
                    acct.Orders.Add(mod);
                    Real(s, "SC2", Ev(mod, no, org.No, q, 0, 0));
                    TryFill(s, acct, mod);
                    return ("00132", "정정주문이 완료되었습니다.", false);
                }
            }
            // TRs without a case above get an error here; the real server answers many TRs that
            // this code does not handle.
            return ("00009", "지원하지 않는 TR 입니다: " + tr, true);
        }

        static string Sign(double p, double prev) => p > prev ? "2" : p < prev ? "5" : "3";
        static long Open(Order x) => x.Qty - x.Filled - x.Canceled;
        static long OrdAble(Account a) => a.Cash - a.Orders.Where(x => x.Side == "2" && Open(x) > 0).Sum(x => (long)(Open(x) * (x.Hoga == "03" ? Price(x.Code) : x.Price) * Margin(x)));
        static double Margin(Order x) => x.Credit == "000" ? 1 : (Info(x.Code)?.SjkRate ?? 100) / 100;

        static List<Bar> Aggregate(List<Bar> d, bool week)
        {
            var r = new List<Bar>();
            foreach (var g in d.GroupBy(b => week ? b.Date.AddDays(-(((int)b.Date.DayOfWeek + 6) % 7)) : new DateTime(b.Date.Year, b.Date.Month, 1)))
                r.Add(new Bar { Date = g.Last().Date, Open = g.First().Open, High = g.Max(b => b.High), Low = g.Min(b => b.Low), Close = g.Last().Close, Volume = g.Sum(b => b.Volume), Value = g.Sum(b => b.Value) });
            return r;
        }

        static (string, string, bool)? NewOrder(Session s, Account acct, Func<string, string> In, Dictionary<string, List<Dictionary<string, string>>> o)
        {
            var st = Info(In("IsuNo").TrimStart('A'));
            long.TryParse(In("OrdQty"), out long q);
            double.TryParse(In("OrdPrc"), NumberStyles.Float, IC, out double prc);
            string side = In("BnsTpCode"), hoga = In("OrdprcPtnCode"), credit = In("MgntrnCode").Length > 0 ? In("MgntrnCode") : "000";
            if (st == null) return ("02101", "종목코드를 확인하십시오.", true);
            if (q <= 0) return ("02201", "주문수량을 확인하십시오.", true);
            if (hoga != "03" && (prc > st.UpLimit || prc < st.DnLimit || prc <= 0)) return ("02705", "주문가격이 상하한가 범위를 벗어났습니다.", true);
            var ord = new Order { No = (_ordNo + 1).ToString(IC), OrgNo = "", Acct = acct.No, Code = st.Code, Side = side, Hoga = hoga, Credit = credit, LoanDt = In("LoanDt"),
                                  Exch = In("ExchCode").Length > 0 ? In("ExchCode") : "KRX", Qty = q, Price = hoga == "03" ? 0 : prc };
            if (side == "2" && q * (hoga == "03" ? Price(st.Code) : prc) * Margin(ord) > OrdAble(acct)) return ("02714", "주문가능금액이 부족합니다.", true);
            if (side == "2" && credit != "000" && st.SjkRate >= 100) return ("02760", "신용거래 불가 종목입니다.", true);
            if (side == "1")
            {
                string hc = credit == "000" ? "000" : null;
                long can = acct.Holdings.Where(h => h.Code == st.Code && (hc != null ? h.Credit == "000" : h.Credit != "000" && (ord.LoanDt.Length == 0 || h.LoanDt == ord.LoanDt))).Sum(h => h.Qty)
                         - acct.Orders.Where(x => x.Code == st.Code && x.Side == "1" && (x.Credit == "000") == (credit == "000") && Open(x) > 0).Sum(Open);
                if (q > can) return ("02715", "매도가능수량이 부족합니다.", true);
            }
            _ordNo++;
            acct.Orders.Add(ord);
            Rows(o, "CSPAT00601OutBlock2").Add(new Dictionary<string, string> { ["OrdNo"] = ord.No });
            Real(s, "SC0", Ev(ord, ord.No, "", q, 0, 0));
            TryFill(s, acct, ord);
            return (side == "2" ? "00040" : "00039", side == "2" ? "매수주문이 완료되었습니다." : "매도주문이 완료되었습니다.", false);
        }

        /// <summary>시장가 또는 지금 가격에 닿는 지정가는 현재가에 전량 체결.</summary>
        static void TryFill(Session s, Account acct, Order x)
        {
            // Fills the whole open quantity at once at the current price, or does nothing; a real
            // exchange matches against other orders and can fill an order partly or over time.
            double p = Price(x.Code);
            if (Open(x) <= 0 || p <= 0) return;
            if (x.Hoga != "03" && (x.Side == "2" ? x.Price < p : x.Price > p)) return;
            long q = Open(x);
            x.Filled += q;
            string credit = x.Credit == "000" ? "000" : x.Side == "2" ? x.Credit : null;
            if (x.Side == "2")
            {
                string loan = credit == "000" ? "" : D(DateTime.Today);
                var h = acct.Holdings.FirstOrDefault(y => y.Code == x.Code && y.Credit == credit && y.LoanDt == loan);
                if (h == null) acct.Holdings.Add(h = new Holding { Code = x.Code, Credit = credit, LoanDt = loan });
                h.Avg = (h.Avg * h.Qty + p * q) / (h.Qty + q); h.Qty += q;
                acct.Cash -= (long)(p * q * Margin(x));
            }
            else
            {
                long left = q;
                foreach (var h in acct.Holdings.Where(y => y.Code == x.Code && (x.Credit == "000" ? y.Credit == "000" : y.Credit != "000" && (x.LoanDt.Length == 0 || y.LoanDt == x.LoanDt))).ToList())
                {
                    long k = Math.Min(left, h.Qty); h.Qty -= k; left -= k;
                    acct.Cash += (long)(p * k - (h.Credit == "000" ? 0 : h.Avg * k * (1 - (Info(h.Code)?.SjkRate ?? 100) / 100)));
                }
                acct.Holdings.RemoveAll(h => h.Qty <= 0);
            }
            var after = acct.Holdings.Where(y => y.Code == x.Code && (x.Credit == "000" ? y.Credit == "000" : y.Credit != "000")).ToList();
            var ev = Ev(x, x.No, x.OrgNo, x.Qty, q, p);
            ev["janqty"] = after.Sum(h => h.Qty).ToString(IC);
            ev["pamt"] = F(after.Sum(h => h.Qty) > 0 ? Math.Round(after.Sum(h => h.Avg * h.Qty) / after.Sum(h => h.Qty)) : 0);
            if (x.Side == "2" && credit != "000") ev["loandt"] = D(DateTime.Today);
            Real(s, "SC1", ev);
        }

        static Dictionary<string, string> Ev(Order x, string no, string org, long qty, long exec, double execPrc) => new Dictionary<string, string>
        {
            ["accno"] = x.Acct, ["ordno"] = no, ["orgordno"] = org, ["shcode"] = x.Code, ["bnstp"] = x.Side, ["hogagb"] = x.Hoga, ["ordqty"] = qty.ToString(IC), ["ordprc"] = F(x.Price),
            ["execqty"] = exec.ToString(IC), ["execprc"] = F(execPrc), ["unercqty"] = Open(x).ToString(IC), ["mgntrncode"] = x.Credit, ["loandt"] = x.LoanDt, ["exch"] = x.Exch,
        };

        //------------------------------------------------------------------ 실시간
        static void Real(Session s, string tr, Dictionary<string, string> values, string key = "")
        {
            if (!s.IsAdvised(tr, key)) return;
            var layout = ResParser.Load(ResDir + RealResFile(tr));
            var block = layout?.OutputBlocks.FirstOrDefault(); if (block == null) return;
            byte[] raw = RealDataHelper.Encode(block, values, true);
            var c = s.Client;
            c.PostReal(() => c.RaiseReal(tr, key, raw));
        }

        /// <summary>실시간 레이아웃 폴더 — 클라이언트가 TR 에 쓴 .res 와 같은 폴더(요청 때 기억).</summary>
        internal static string ResDir = @"C:\LS_SEC\xingAPI\Res\";
        static string RealResFile(string tr) => tr.StartsWith("SC") ? "SC1.res" : tr == "K3_" || tr == "NS3_" ? "S3_.res" : tr + ".res";

        /// <summary>체결 하나를 시장에 낸다(모든 세션의 실시간 구독자에게) — 재생 타이머와 같은 경로.</summary>
        public static void Trade(string code, double price)
        {
            lock (_lock)
            {
                _last[code] = price;
                var st = Info(code);
                var m = MarketData.Minute(code);
                double hi = Math.Max(price, m.Count > 0 ? m.Max(b => b.High) : price), lo = Math.Min(price, m.Count > 0 ? m.Min(b => b.Low) : price);
                long vol = m.Sum(b => b.Volume); double val = m.Sum(b => b.Value);
                string time = DateTime.Now.ToString("HHmmss");
                foreach (var s in _sessions.ToList())
                {
                    if (st == null)
                    {
                        var d = MarketData.Daily(code); double prev = d[d.Count - 2].Close;
                        Real(s, "IJ_", new Dictionary<string, string> { ["time"] = time, ["jisu"] = F(price), ["sign"] = Sign(price, prev), ["change"] = F(Math.Abs(price - prev)),
                            ["drate"] = F(Math.Round(Math.Abs(price - prev) / prev * 100, 2)), ["openjisu"] = F(m.Count > 0 ? m[0].Open : price), ["highjisu"] = F(hi), ["lowjisu"] = F(lo), ["upcode"] = code }, code);
                        continue;
                    }
                    var v = new Dictionary<string, string> { ["chetime"] = time, ["sign"] = Sign(price, st.RecPrice), ["change"] = F(Math.Abs(price - st.RecPrice)),
                        ["drate"] = F(Math.Round((price - st.RecPrice) / st.RecPrice * 100, 2)), ["price"] = F(price), ["open"] = F(m.Count > 0 ? m[0].Open : price), ["high"] = F(hi), ["low"] = F(lo),
                        ["cvolume"] = "1", ["volume"] = vol.ToString(IC), ["value"] = F(Math.Round(val / 1e6)), ["shcode"] = code };   // 누적거래대금: 백만원
                    Real(s, st.Market == "1" ? "S3_" : "K3_", v, code);
                    if (st.Nxt) Real(s, "NS3_", v, code);
                    if (Math.Abs(price - st.RecPrice) >= st.RecPrice * 0.1 && _viFired.Add(code))
                        Real(s, "VI_", new Dictionary<string, string> { ["vi_gubun"] = "1", ["svi_recprice"] = F(st.RecPrice), ["dvi_recprice"] = "0", ["vi_trgprice"] = F(price), ["shcode"] = code, ["time"] = time }, "000000");
                    foreach (var a in s.Accounts) foreach (var x in a.Orders.Where(x => x.Code == code && Open(x) > 0).ToList()) TryFill(s, a, x);
                }
            }
        }

        // 장중(오늘이 거래일, 09:00~15:30) 1초마다 지금 분봉의 종가로 체결을 낸다. 장외에는 체결이 없다(Trade 로만).
        static void Play()
        {
            try
            {
                List<(string, string)> advised;
                lock (_lock) advised = _sessions.SelectMany(s => { lock (s.Advised) return s.Advised.ToList(); }).ToList();
                DateTime now = DateTime.Now;
                if (MarketData.TradingDay != now.Date || now.TimeOfDay < new TimeSpan(9, 0, 0) || now.TimeOfDay >= new TimeSpan(15, 30, 0)) return;
                foreach (string code in advised.Where(a => a.Item1 == "S3_" || a.Item1 == "K3_" || a.Item1 == "IJ_").Select(a => a.Item2).Distinct())
                {
                    var m = MarketData.Minute(code);
                    if (m.Count > 0) Trade(code, m[m.Count - 1].Close);
                }
            }
            catch { /* 다음 틱에 다시 */ }
        }
    }
}
