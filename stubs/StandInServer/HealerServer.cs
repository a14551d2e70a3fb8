// Stand-in for the HEALER server that src/MySocket.cs talks to: plain JSON over TCP, one request
// line {"id","cmd","args"} → one answer line {"id","result":"OK"|"ERR","data","msg"}; a change to
// lines or diagonals is pushed to the other connected clients as {"push":"LINE_NOTIFY","groupid","shcode"}.
// Themes, finance, reasons, listed shares, users, bookmarks, lines and diagonals are kept in the data folder's
// files; the bars come from the market data set (XingApiLib.StandIn.MarketData).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using XingApiLib.StandIn;

namespace StandInServer
{
    public sealed class HealerServer
    {
        private sealed class RefusedException : Exception { public RefusedException(string m) : base(m) { } }

        private readonly object _lock = new object();
        private readonly TcpListener _listener;
        private readonly List<StreamWriter> _clients = new List<StreamWriter>();
        private readonly TsvTable _users, _themes, _finance, _reasons, _reports, _parents, _children, _lines, _diagonals, _shares;
        private volatile bool _stopped;
        public int Port { get; }

        public HealerServer(string dir, int port)
        {
            _users = new TsvTable(dir, "users.txt", "loginId", "useridint", "groupid");
            _themes = new TsvTable(dir, "themes.txt", "id", "themaName", "codes");
            _finance = new TsvTable(dir, "finance.txt", "shcode", "period", "rptType", "term", "isEst", "sales", "op", "np", "roe", "debtRatio", "eps", "per", "dps");
            _reasons = new TsvTable(dir, "reasons.txt", "shcode", "barsAgo", "sayoo");
            _reports = new TsvTable(dir, "reason_reports.txt", "barsAgo", "report");
            _parents = new TsvTable(dir, "bookmark_parents.txt", "ID", "useridint", "groupName", "soonsu");
            _children = new TsvTable(dir, "bookmark_children.txt", "ID", "useridint", "bookmarkPid", "shcode", "soonsu");
            _lines = new TsvTable(dir, "lines.txt", "groupid", "shcode", "value", "joogi");
            _diagonals = new TsvTable(dir, "diagonals.txt", "Id", "GroupId", "Shcode", "Joogi", "Date1", "Price1", "Date2", "Price2", "Color", "Thickness");
            _shares = new TsvTable(dir, "listed_shares.txt", "shcode", "shares");
            Port = port;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "healer-accept" }.Start();
        }

        public void Stop()
        {
            _stopped = true;
            _listener.Stop();
            lock (_clients) { foreach (var w in _clients) try { w.BaseStream.Dispose(); } catch { } _clients.Clear(); }
        }

        private void AcceptLoop()
        {
            while (!_stopped)
            {
                TcpClient c;
                try { c = _listener.AcceptTcpClient(); } catch { return; }
                new Thread(() => Serve(c)) { IsBackground = true, Name = "healer-client" }.Start();
            }
        }

        private void Serve(TcpClient c)
        {
            var ns = c.GetStream();
            var reader = new StreamReader(ns, new UTF8Encoding(false));
            var writer = new StreamWriter(ns, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            lock (_clients) _clients.Add(writer);
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    var answer = new JObject();
                    var notify = new List<(int, string)>();
                    try
                    {
                        var req = HttpHosts.Json(line);
                        answer["id"] = req["id"];
                        JToken data;
                        lock (_lock) data = Handle((string)req["cmd"] ?? "", req["args"] as JObject ?? new JObject(), notify);
                        answer["result"] = "OK"; answer["data"] = data; answer["msg"] = "";
                    }
                    catch (Exception ex)   // 거절(RefusedException)과 잘못된 요청 모두 메시지로 답한다
                    {
                        answer["result"] = "ERR"; answer["data"] = null; answer["msg"] = ex.Message;
                    }
                    Write(writer, answer.ToString(Formatting.None));
                    foreach (var (gid, code) in notify.Distinct())
                        Push(writer, new JObject { ["push"] = "LINE_NOTIFY", ["groupid"] = gid, ["shcode"] = code }.ToString(Formatting.None));
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally { lock (_clients) _clients.Remove(writer); c.Close(); }
        }

        private static void Write(StreamWriter w, string line) { lock (w) w.WriteLine(line); }

        private void Push(StreamWriter except, string line)
        {
            List<StreamWriter> others;
            lock (_clients) others = _clients.Where(w => w != except).ToList();
            foreach (var w in others) try { Write(w, line); } catch { }
        }

        // ───── commands ─────
        private JToken Handle(string cmd, JObject a, List<(int, string)> notify)
        {
            switch (cmd)
            {
                case "LOGIN": return Login(Str(a, "loginId"));
                case "GET_THEMA":
                    return new JArray(_themes.Rows.Select(t => new JObject
                    {
                        ["id"] = int.Parse(t["id"]), ["themaName"] = t["themaName"], ["codes"] = new JArray(ThemaCodes(t).ToArray())
                    }));
                case "GET_THEMA_JM":
                    {
                        int id = Int(a, "themaid");
                        var t = _themes.Rows.FirstOrDefault(r => r["id"] == id.ToString()) ?? throw Refuse("알 수 없는 테마 id: " + id);
                        return new JArray(ThemaCodes(t).Select(code => new JObject
                        {
                            ["shcode"] = code, ["name"] = Stock(code).Name, ["rate"] = Math.Round(LastRate(code), 2)
                        }));
                    }
                case "GET_REASON":
                    {
                        string code = Str(a, "shcode");
                        var bars = MarketData.Daily(code);
                        return new JArray(_reasons.Rows.Where(r => r["shcode"] == code).Select(r => BarAt(bars, int.Parse(r["barsAgo"]), out double rate) is Bar b
                            ? new JObject { ["date"] = b.Date.ToString("yyyy-MM-dd"), ["rate"] = Math.Round(rate, 2), ["sayoo"] = r["sayoo"] } : null).Where(o => o != null));
                    }
                case "GET_REASON_REPORT":
                    {
                        var bars = MarketData.Daily("001");
                        return new JArray(_reports.Rows.Select(r => BarAt(bars, int.Parse(r["barsAgo"]), out _) is Bar b
                            ? new JObject { ["date"] = b.Date.ToString("yyyy-MM-dd"), ["report"] = r["report"] } : null).Where(o => o != null));
                    }
                case "GET_FINANCE":
                    {
                        string code = Str(a, "shcode");
                        return new JArray(_finance.Rows.Where(r => r["shcode"] == code).Select(r =>
                        {
                            var o = new JObject { ["period"] = r["period"], ["rptType"] = r["rptType"], ["term"] = r["term"], ["isEst"] = r["isEst"] == "true" };
                            foreach (string k in new[] { "sales", "op", "np", "roe", "debtRatio", "eps", "per", "dps" })
                                o[k] = r[k] == "" ? null : (JToken)double.Parse(r[k], CultureInfo.InvariantCulture);
                            return o;
                        }));
                    }
                case "GET_BOOKMARK":
                    {
                        string uid = User(Int(a, "useridint"));
                        return new JObject
                        {
                            ["parents"] = new JArray(_parents.Rows.Where(r => r["useridint"] == uid).OrderBy(r => int.Parse(r["soonsu"])).Select(ParentJson)),
                            ["children"] = new JArray(_children.Rows.Where(r => r["useridint"] == uid).OrderBy(r => int.Parse(r["soonsu"])).Select(ChildJson))
                        };
                    }
                case "SAVE_BOOKMARK_PARENT":
                    {
                        string uid = User(Int(a, "useridint"));
                        string name = Str(a, "groupName").Trim();
                        if (name.Length == 0) throw Refuse("그룹명이 비어 있습니다");
                        if (_parents.Rows.Any(r => r["useridint"] == uid && r["groupName"] == name)) throw Refuse("이미 있는 그룹명: " + name);
                        var row = new Dictionary<string, string>
                        {
                            ["ID"] = _parents.NextId("ID").ToString(), ["useridint"] = uid, ["groupName"] = name,
                            ["soonsu"] = Soonsu(Int(a, "soonsu"), _parents.Rows.Where(r => r["useridint"] == uid))
                        };
                        _parents.Rows.Add(row); _parents.Save();
                        return ParentJson(row);
                    }
                case "UPDATE_BOOKMARK_PARENT":
                    {
                        var row = Parent(Int(a, "ID"));
                        string name = Str(a, "groupName").Trim();
                        if (name.Length == 0) throw Refuse("그룹명이 비어 있습니다");
                        if (_parents.Rows.Any(r => r != row && r["useridint"] == row["useridint"] && r["groupName"] == name)) throw Refuse("이미 있는 그룹명: " + name);
                        row["groupName"] = name;
                        if (a["soonsu"] != null && Int(a, "soonsu") >= 0) row["soonsu"] = Int(a, "soonsu").ToString();
                        _parents.Save();
                        return ParentJson(row);
                    }
                case "DELETE_BOOKMARK_PARENT":
                    {
                        var row = Parent(Int(a, "ID"));
                        _parents.Rows.Remove(row);
                        _children.Rows.RemoveAll(r => r["bookmarkPid"] == row["ID"]);
                        _parents.Save(); _children.Save();
                        return null;
                    }
                case "SAVE_BOOKMARK_CHILD":
                    {
                        string uid = User(Int(a, "useridint"));
                        var p = Parent(Int(a, "bookmarkPid"));
                        if (p["useridint"] != uid) throw Refuse($"북마크 그룹 {p["ID"]} 은(는) 사용자 {uid} 의 그룹이 아닙니다");
                        string code = Str(a, "shcode");
                        if (code.Length == 0) throw Refuse("종목코드가 비어 있습니다");
                        if (_children.Rows.Any(r => r["bookmarkPid"] == p["ID"] && r["shcode"] == code)) throw Refuse($"이미 그룹 {p["groupName"]} 에 있는 종목: {code}");
                        var row = new Dictionary<string, string>
                        {
                            ["ID"] = _children.NextId("ID").ToString(), ["useridint"] = uid, ["bookmarkPid"] = p["ID"], ["shcode"] = code,
                            ["soonsu"] = Soonsu(Int(a, "soonsu"), _children.Rows.Where(r => r["bookmarkPid"] == p["ID"]))
                        };
                        _children.Rows.Add(row); _children.Save();
                        return ChildJson(row);
                    }
                case "DELETE_BOOKMARK_CHILD":
                    {
                        int id = a["id"] != null ? Int(a, "id") : Int(a, "ID");
                        var row = _children.Rows.FirstOrDefault(r => r["ID"] == id.ToString()) ?? throw Refuse("알 수 없는 북마크 종목 id: " + id);
                        _children.Rows.Remove(row); _children.Save();
                        return null;
                    }
                case "SAVE_BOOKMARK":
                    return SaveBookmarkAll(JArray.Parse(Str(a, "parents")), JArray.Parse(Str(a, "children")));
                case "GET_LINES":
                    {
                        string gid = Group(Int(a, "groupid")), code = Str(a, "shcode");
                        return new JArray(_lines.Rows.Where(r => r["groupid"] == gid && r["shcode"] == code).Select(LineJson));
                    }
                case "SAVE_LINES":
                    {
                        var added = (a["added"] as JArray ?? new JArray()).Cast<JObject>().ToList();
                        var deleted = (a["deleted"] as JArray ?? new JArray()).Cast<JObject>().ToList();
                        foreach (var l in added.Concat(deleted)) { Group(Int(l, "groupid")); Int(l, "value"); }
                        foreach (var l in deleted)
                        {
                            var row = _lines.Rows.FirstOrDefault(r => LineJson(r).ToString() == LineJson(LineRow(l)).ToString());
                            if (row != null) _lines.Rows.Remove(row);
                        }
                        foreach (var l in added) _lines.Rows.Add(LineRow(l));
                        _lines.Save();
                        foreach (var l in added.Concat(deleted)) notify.Add((Int(l, "groupid"), Str(l, "shcode")));
                        return null;
                    }
                case "DELETE_ALL_LINES":
                case "DELETE_ALL_DIAGONALS":
                    {
                        int gid = Int(a, "groupid"); string code = Str(a, "shcode");
                        Group(gid);
                        bool lines = cmd == "DELETE_ALL_LINES";
                        var t = lines ? _lines : _diagonals;
                        int n = t.Rows.RemoveAll(r => r[lines ? "groupid" : "GroupId"] == gid.ToString() && r[lines ? "shcode" : "Shcode"] == code);
                        t.Save();
                        notify.Add((gid, code));
                        return n;
                    }
                case "GET_DIAGONALS":
                    {
                        string gid = Group(Int(a, "groupid")), code = Str(a, "shcode"), joogi = Str(a, "joogi");
                        return new JArray(_diagonals.Rows.Where(r => r["GroupId"] == gid && r["Shcode"] == code && r["Joogi"] == joogi).Select(DiagonalJson));
                    }
                case "INSERT_DIAGONAL":
                case "UPDATE_DIAGONAL":
                    {
                        Group(Int(a, "GroupId"));
                        var row = cmd == "INSERT_DIAGONAL" ? new Dictionary<string, string> { ["Id"] = _diagonals.NextId("Id").ToString() } : Diagonal(Int(a, "Id"));
                        var values = new[] { "GroupId", "Shcode", "Joogi", "Date1", "Price1", "Date2", "Price2", "Color", "Thickness" }.ToDictionary(k => k, k => Str(a, k));
                        foreach (string k in new[] { "Date1", "Date2" }) DateTime.ParseExact(values[k], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        foreach (string k in new[] { "Price1", "Price2" }) double.Parse(values[k], CultureInfo.InvariantCulture);
                        foreach (string k in new[] { "Color", "Thickness" }) int.Parse(values[k]);
                        foreach (var kv in values) row[kv.Key] = kv.Value;
                        if (!_diagonals.Rows.Contains(row)) _diagonals.Rows.Add(row);
                        _diagonals.Save();
                        notify.Add((int.Parse(row["GroupId"]), row["Shcode"]));
                        return int.Parse(row["Id"]);
                    }
                case "DELETE_DIAGONAL":
                    {
                        var row = Diagonal(Int(a, "id"));
                        if (row["GroupId"] != Group(Int(a, "groupid")) || row["Shcode"] != Str(a, "shcode"))
                            throw Refuse($"사선 {row["Id"]} 은(는) 그룹 {Int(a, "groupid")} 종목 {Str(a, "shcode")} 의 사선이 아닙니다");
                        _diagonals.Rows.Remove(row); _diagonals.Save();
                        notify.Add((int.Parse(row["GroupId"]), row["Shcode"]));
                        return null;
                    }
                case "GET_DAYBONG_ALL":
                    return new JObject(MarketData.Stocks.Select(s => new JProperty(s.Code, new JArray(MarketData.Daily(s.Code).Select(b =>
                        new JArray(b.Date.ToString("yyyyMMdd"), b.Open, b.High, b.Low, b.Close, b.Volume, b.Value))))));
                case "GET_MINBAR_ALL":   // 원장의 분봉: 지난 거래일 하루 + 오늘 지금까지
                    return new JObject(MarketData.Stocks.Select(s =>
                    {
                        var days = MarketData.Daily(s.Code);
                        return new JProperty(s.Code, new JArray(MarketData.Minute(s.Code, days[days.Count - 2].Date).Concat(MarketData.Minute(s.Code)).Select(b =>
                            new JArray(b.Date.ToString("yyyyMMddHHmm"), b.Open, b.High, b.Low, b.Close, b.Volume))));
                    }));
                case "GET_LISTED_SHARES":
                    return new JObject(_shares.Rows.Select(r => new JProperty(r["shcode"], long.Parse(r["shares"]))));
                default:
                    throw Refuse("알 수 없는 명령: " + cmd);
            }
        }

        private JToken Login(string loginId)
        {
            if (string.IsNullOrWhiteSpace(loginId)) throw Refuse("로그인 id가 비어 있습니다");
            var u = _users.Rows.FirstOrDefault(r => r["loginId"] == loginId);
            if (u == null)
            {
                // 처음 보는 LS id 는 새 사용자(자기 그룹)로 등록한다
                string id = _users.NextId("useridint").ToString();
                string gid = (_users.Rows.Count == 0 ? 1 : _users.Rows.Max(r => int.Parse(r["groupid"])) + 1).ToString();
                u = new Dictionary<string, string> { ["loginId"] = loginId, ["useridint"] = id, ["groupid"] = gid };
                _users.Rows.Add(u); _users.Save();
            }
            return new JObject { ["useridint"] = int.Parse(u["useridint"]), ["groupid"] = int.Parse(u["groupid"]) };
        }

        /// <summary>Bulk save: the given users' groups and stocks are replaced by the lists sent.</summary>
        private JToken SaveBookmarkAll(JArray parents, JArray children)
        {
            var uids = parents.Concat(children).Select(o => User(Int((JObject)o, "useridint"))).Distinct().ToList();
            foreach (JObject c in children)
                if (!parents.Any(p => Int((JObject)p, "ID") == Int(c, "bookmarkPid"))) throw Refuse("알 수 없는 북마크 그룹 id: " + Int(c, "bookmarkPid"));
            var idMap = new Dictionary<int, string>();
            _parents.Rows.RemoveAll(r => uids.Contains(r["useridint"]));
            foreach (JObject p in parents)
            {
                int asked = Int(p, "ID");
                string id = asked > 0 && !_parents.Rows.Any(r => r["ID"] == asked.ToString()) ? asked.ToString() : _parents.NextId("ID").ToString();
                idMap[asked] = id;
                _parents.Rows.Add(new Dictionary<string, string> { ["ID"] = id, ["useridint"] = Int(p, "useridint").ToString(), ["groupName"] = Str(p, "groupName"), ["soonsu"] = Int(p, "soonsu").ToString() });
            }
            _children.Rows.RemoveAll(r => uids.Contains(r["useridint"]));
            foreach (JObject c in children)
                _children.Rows.Add(new Dictionary<string, string>
                {
                    ["ID"] = _children.NextId("ID").ToString(), ["useridint"] = Int(c, "useridint").ToString(), ["bookmarkPid"] = idMap[Int(c, "bookmarkPid")],
                    ["shcode"] = Str(c, "shcode"), ["soonsu"] = Int(c, "soonsu").ToString()
                });
            _parents.Save(); _children.Save();
            return null;
        }

        // ───── helpers ─────
        private static RefusedException Refuse(string msg) => new RefusedException(msg);

        private static string Str(JObject a, string k) => a[k] == null || a[k].Type == JTokenType.Null ? "" : (string)a[k];

        private static int Int(JObject a, string k)
        {
            if (a[k] == null || a[k].Type == JTokenType.Null) throw Refuse("인자 없음: " + k);
            return (int)a[k];
        }

        private string User(int useridint) =>
            _users.Rows.Any(r => r["useridint"] == useridint.ToString()) ? useridint.ToString() : throw Refuse("알 수 없는 사용자 id: " + useridint);

        private string Group(int groupid) =>
            _users.Rows.Any(r => r["groupid"] == groupid.ToString()) ? groupid.ToString() : throw Refuse("알 수 없는 그룹 id: " + groupid);

        private Dictionary<string, string> Parent(int id) =>
            _parents.Rows.FirstOrDefault(r => r["ID"] == id.ToString()) ?? throw Refuse("알 수 없는 북마크 그룹 id: " + id);

        private Dictionary<string, string> Diagonal(int id) =>
            _diagonals.Rows.FirstOrDefault(r => r["Id"] == id.ToString()) ?? throw Refuse("알 수 없는 사선 id: " + id);

        /// <summary>soonsu -1 (또는 음수) = 맨 뒤 순서.</summary>
        private static string Soonsu(int asked, IEnumerable<Dictionary<string, string>> siblings) =>
            (asked >= 0 ? asked : siblings.Select(r => int.Parse(r["soonsu"])).DefaultIfEmpty(0).Max() + 1).ToString();

        private static IEnumerable<string> ThemaCodes(Dictionary<string, string> t) =>
            t["codes"].Split(',').Select(c => c.Trim()).Where(c => MarketData.Stocks.Any(s => s.Code == c));

        private static StockInfo Stock(string code) => MarketData.Stocks.First(s => s.Code == code);

        /// <summary>The bar barsAgo before the last one, with its rate against the close before it.</summary>
        private static Bar BarAt(List<Bar> bars, int barsAgo, out double rate)
        {
            rate = 0;
            int i = bars.Count - 1 - barsAgo;
            if (i < 0) return null;
            if (i > 0 && bars[i - 1].Close > 0) rate = (bars[i].Close / bars[i - 1].Close - 1) * 100;
            return bars[i];
        }

        private static double LastRate(string code)
        {
            BarAt(MarketData.Daily(code), 0, out double rate);
            return rate;
        }

        private static JObject ParentJson(Dictionary<string, string> r) => new JObject
        { ["ID"] = int.Parse(r["ID"]), ["useridint"] = int.Parse(r["useridint"]), ["groupName"] = r["groupName"], ["soonsu"] = int.Parse(r["soonsu"]) };

        private static JObject ChildJson(Dictionary<string, string> r) => new JObject
        { ["ID"] = int.Parse(r["ID"]), ["useridint"] = int.Parse(r["useridint"]), ["bookmarkPid"] = int.Parse(r["bookmarkPid"]), ["shcode"] = r["shcode"], ["soonsu"] = int.Parse(r["soonsu"]) };

        private static JObject LineJson(Dictionary<string, string> r) => new JObject
        { ["groupid"] = int.Parse(r["groupid"]), ["shcode"] = r["shcode"], ["value"] = int.Parse(r["value"]), ["joogi"] = r["joogi"] };

        private static Dictionary<string, string> LineRow(JObject l) => new Dictionary<string, string>
        { ["groupid"] = Int(l, "groupid").ToString(), ["shcode"] = Str(l, "shcode"), ["value"] = Int(l, "value").ToString(), ["joogi"] = Str(l, "joogi") };

        private static JObject DiagonalJson(Dictionary<string, string> r) => new JObject
        {
            ["Id"] = int.Parse(r["Id"]), ["GroupId"] = int.Parse(r["GroupId"]), ["Shcode"] = r["Shcode"], ["Joogi"] = r["Joogi"],
            ["Date1"] = r["Date1"], ["Price1"] = double.Parse(r["Price1"], CultureInfo.InvariantCulture),
            ["Date2"] = r["Date2"], ["Price2"] = double.Parse(r["Price2"], CultureInfo.InvariantCulture),
            ["Color"] = int.Parse(r["Color"]), ["Thickness"] = int.Parse(r["Thickness"])
        };
    }
}
