/*
 * Keeps one line-delimited JSON connection to the HEALER server and wraps each server command in a
 * typed method. MySocket.Start must run first: it connects, logs in, and caches user ids, themes,
 * reason reports and bookmarks into lists that keep the same instances, then raises
 * ServerDataLoaded. Every later call goes through HealerConnection.SendRequest, which runs one
 * request at a time under a lock and matches answers by id. A background read thread queues those
 * answers and forwards LINE_NOTIFY pushes through RaiseLineNotify. Ok and Data turn a failed
 * response into false or null and write it to the net log.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace HEALER
{
    /// <summary>
    /// HEALER 서버 클라이언트(static). GlobalSetting.ServerHost:ServerPort 에 TCP 로 붙어 JSON 한 줄 요청 → 한 줄 응답
    /// (HealerResponse 모양: result/data/msg). 서버가 미는 {"push":"LINE_NOTIFY"} 는 OnLineNotify 로 알린다.
    /// 테마·사유리포트·북마크·사용자 번호·상장주식수는 Start() 에서 받아 두고, 나머지는 부를 때마다 서버에 묻는다.
    /// </summary>
    public static class MySocket
    {
        /// <summary>다른 클라이언트가 라인/사선을 바꿨다(그룹 id, 종목코드).</summary>
        public static event Action<int, string> OnLineNotify;
        /// <summary>테마·북마크 등 초기 자료 수신 완료.</summary>
        public static event Action ServerDataLoaded;

        /// <summary>
        /// One connection shared by every call; its lock means a slow request, such as the
        /// 60-second bar downloads, holds up all other callers until it finishes.
        /// </summary>
        public static readonly HealerConnection Server = new HealerConnection();

        // 목록은 null 이 되지 않는다(Start 전에는 빈 목록). 다시 받을 때도 같은 인스턴스를 채운다(화면이 참조를 들고 있다).
        public static List<SThemaInfo> ServerThema { get; } = new List<SThemaInfo>();
        public static List<SReasonReportInfo> ServerReasonReport { get; } = new List<SReasonReportInfo>();
        public static List<SBookmarkParent> ServerBookmarkParents { get; } = new List<SBookmarkParent>();
        public static List<SBookmarkChild> ServerBookmarkChildren { get; } = new List<SBookmarkChild>();

        /// <summary>
        /// Set from the LOGIN response in Start and 0 until then; LoadBookmarks sends _useridint to
        /// the server.
        /// </summary>
        private static int _useridint, _groupid;
        /// <summary>
        /// Replaced as a whole in Start rather than edited in place, so a lookup on another thread
        /// sees either the old map or the new one, never a half-filled one.
        /// </summary>
        private static Dictionary<int, List<string>> _themaCodes = new Dictionary<int, List<string>>();   // 테마 id → 소속 종목
        /// <summary>
        /// The single table handed out by GetLineTable; GetLineGroupShcode refills this same
        /// instance and locks on it while doing so.
        /// </summary>
        private static readonly DataTable _lineTable = CreateLineTable();
        /// <summary>
        /// Null when Start runs on a thread without a synchronization context; GetLineGroupShcode
        /// then fills the table on whatever thread called it.
        /// </summary>
        private static SynchronizationContext _ui;   // Start 한 (UI) 스레드 — 화면 그리드가 묶인 라인 테이블은 그 스레드에서 바꾼다

        /// <summary>
        /// Format used when sending diagonal dates, and the first format ToDate tries.
        /// </summary>
        private const string DateFmt = "yyyy-MM-dd HH:mm:ss";

        /// <summary>서버 접속 → 사용자 번호/그룹 → 테마, 사유 리포트, 북마크, 상장주식수 → 초기로딩완료 → ServerDataLoaded.</summary>
        public static bool Start()
        {
            // Captured before any network call so later line-table refills can be sent back to the
            // thread that called Start.
            _ui = SynchronizationContext.Current;
            try
            {
                // Connect throws on failure; the catch below logs it and Start returns false
                // before any cached list has been touched.
                Server.Connect(GlobalSetting.ServerHost, GlobalSetting.ServerPort);
                // A failed LOGIN makes Data return null, so the cast gives null and Start returns
                // false with nothing cached; a missing useridint or groupid key throws and is
                // caught below.
                var user = Data(Server.SendRequest("LOGIN", Args("loginId", GlobalValue.LoginId)), "LOGIN") as Dictionary<string, object>;
                if (user == null) return false;
                _useridint = ToInt(user["useridint"]);
                _groupid = ToInt(user["groupid"]);

                // A failed GET_THEMA gives an empty array, so the themes are cleared and stay
                // empty; each row needs id, themaName and a codes array, otherwise a cast throws
                // and Start fails.
                var themas = Data(Server.SendRequest("GET_THEMA", null), "GET_THEMA") as object[] ?? new object[0];
                var codes = new Dictionary<int, List<string>>();
                ServerThema.Clear();
                foreach (Dictionary<string, object> t in themas)
                {
                    int id = ToInt(t["id"]);
                    ServerThema.Add(new SThemaInfo { id = id, themaName = (string)t["themaName"] });
                    // A repeated id overwrites its earlier code list, while ServerThema keeps both
                    // entries.
                    codes[id] = ((object[])t["codes"]).Cast<string>().ToList();
                }
                _themaCodes = codes;

                var reports = Data(Server.SendRequest("GET_REASON_REPORT", null), "GET_REASON_REPORT") as object[] ?? new object[0];
                ServerReasonReport.Clear();
                foreach (Dictionary<string, object> r in reports)
                    ServerReasonReport.Add(new SReasonReportInfo { myDate = ToDate(r["date"]), report = (string)r["report"] });

                // Must come after login because the request sends _useridint; a failed response
                // leaves both bookmark lists as they were.
                LoadBookmarks();

                // 상장주식수(서버 종목 자료) → 시가총액은 다음 체결 전에도 맞게
                if (Data(Server.SendRequest("GET_LISTED_SHARES", null), "GET_LISTED_SHARES") is Dictionary<string, object> shares)
                    foreach (var kv in shares)
                        if (GlobalValue.jmDic.TryGetValue(kv.Key, out JM jm)) { jm.상장주식수 = ToDouble(kv.Value); jm.시가총액 = jm.상장주식수 * jm.현재가; }

                // Reached only when every load above finished without an exception; any earlier
                // throw skips both this flag and the event.
                GlobalCurrent.초기로딩완료 = true;
                ServerDataLoaded?.Invoke();
                return true;
            }
            catch (Exception ex)
            {
                MyLog.WriteNetLog("[MySocket] 서버 시작 실패: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Clear plus AddRange keeps the list instances screens already hold; JavaScriptSerializer
        /// fills each bookmark object by matching dictionary keys to member names.
        /// </summary>
        private static void LoadBookmarks()
        {
            var bm = Data(Server.SendRequest("GET_BOOKMARK", Args("useridint", _useridint)), "GET_BOOKMARK") as Dictionary<string, object>;
            if (bm == null) return;
            var js = new JavaScriptSerializer();
            ServerBookmarkParents.Clear();
            ServerBookmarkParents.AddRange(((object[])bm["parents"]).Select(o => js.ConvertToType<SBookmarkParent>(o)));
            ServerBookmarkChildren.Clear();
            ServerBookmarkChildren.AddRange(((object[])bm["children"]).Select(o => js.ConvertToType<SBookmarkChild>(o)));
        }

        public static int GetUseridInt() => _useridint;
        public static int GetUserGroupid() => _groupid;

        // ───── 테마 ─────
        /// <summary>테마 소속 종목(등락률은 서버의 마지막 일봉 기준). 실패하면 빈 목록.</summary>
        public static List<SThemaJmInfo> GetThemaJmFromServer(int themaid)
        {
            // Empty both when the theme has no stocks and when the request fails, so callers
            // cannot tell the two apart.
            var list = new List<SThemaJmInfo>();
            if (Data(Server.SendRequest("GET_THEMA_JM", Args("themaid", themaid)), "GET_THEMA_JM") is object[] rows)
                foreach (Dictionary<string, object> r in rows)
                    list.Add(new SThemaJmInfo { shcode = (string)r["shcode"], name = (string)r["name"], jmname = (string)r["name"], rate = ToDouble(r["rate"]) });
            return list;
        }

        /// <summary>
        /// Linear scan of every cached theme: a code found in several themes gives several ids, and
        /// an unknown code, or a call before Start, gives an empty list.
        /// </summary>
        public static List<int> GetThemaIdsByShcode(string shcode) =>
            _themaCodes.Where(kv => kv.Value.Contains(shcode)).Select(kv => kv.Key).ToList();

        /// <summary>테마 소속 종목 수(Start 에서 받은 것). 모르는 테마는 0.</summary>
        public static int GetThemaJmCountCached(int themaId) =>
            _themaCodes.TryGetValue(themaId, out var codes) ? codes.Count : 0;

        // ───── 사유, 재무 ─────
        /// <summary>종목의 등락 사유(호출자가 정렬해도 되는 새 목록). 실패하면 null.</summary>
        public static List<SReasonInfo> GetReasonViewFromServer(string shcode)
        {
            if (!(Data(Server.SendRequest("GET_REASON", Args("shcode", shcode)), "GET_REASON") is object[] rows)) return null;
            return rows.Cast<Dictionary<string, object>>()
                .Select(r => new SReasonInfo { mydate = ToDate(r["date"]), rate = ToDouble(r["rate"]), sayoo = (string)r["sayoo"] }).ToList();
        }

        /// <summary>종목의 재무 행(서버의 NULL 은 NaN). 실패하면 null.</summary>
        public static List<SFinanceInfo> GetFinanceByShcode(string shcode)
        {
            if (!(Data(Server.SendRequest("GET_FINANCE", Args("shcode", shcode)), "GET_FINANCE") is object[] rows)) return null;
            return rows.Cast<Dictionary<string, object>>().Select(r => new SFinanceInfo
            {
                period = (string)r["period"], rptType = (string)r["rptType"], term = (string)r["term"], isEst = (bool)r["isEst"],
                sales = ToDouble(r["sales"]), op = ToDouble(r["op"]), np = ToDouble(r["np"]), roe = ToDouble(r["roe"]),
                debtRatio = ToDouble(r["debtRatio"]), eps = ToDouble(r["eps"]), per = ToDouble(r["per"]), dps = ToDouble(r["dps"])
            }).ToList();
        }

        // ───── 수평 라인 ─────
        private static DataTable CreateLineTable()
        {
            // Column order matters because GetLineGroupShcode adds rows by position as groupid,
            // shcode, value, joogi.
            var t = new DataTable("line");
            t.Columns.Add("groupid", typeof(int));
            t.Columns.Add("shcode", typeof(string));
            t.Columns.Add("value", typeof(int));
            t.Columns.Add("joogi", typeof(string));
            return t;
        }

        /// <summary>차트가 함께 쓰는 라인 테이블(GetLineGroupShcode 가 채운다).</summary>
        public static DataTable GetLineTable() => _lineTable;

        /// <summary>그룹·종목의 라인을 서버에서 받아 공유 라인 테이블을 그것으로 바꾼다(백그라운드에서 불러도 바꾸기는 UI 스레드에서).</summary>
        public static DataTable GetLineGroupShcode(int groupId, string shcode)
        {
            // On failure the shared table is returned unchanged rather than cleared, so the chart
            // keeps the lines it already shows.
            if (!(Data(Server.SendRequest("GET_LINES", Args("groupid", groupId, "shcode", shcode)), "GET_LINES") is object[] rows)) return _lineTable;
            SendOrPostCallback fill = _ =>
            {
                lock (_lineTable)
                {
                    // Clear, add, then AcceptChanges leaves every row Unchanged, so a following
                    // SaveLines sends nothing until the user edits a line.
                    _lineTable.Clear();
                    foreach (Dictionary<string, object> r in rows)
                        _lineTable.Rows.Add(ToInt(r["groupid"]), (string)r["shcode"], ToInt(r["value"]), (string)r["joogi"]);
                    _lineTable.AcceptChanges();
                }
            };
            // Send waits until the UI thread has run fill, so the table is complete by the time it
            // is returned.
            if (_ui != null) _ui.Send(fill, null); else fill(null);
            return _lineTable;
        }

        /// <summary>라인 테이블의 추가/삭제(수정은 삭제+추가) 행을 서버에 저장하고 변경을 확정한다 (ucChartNew.MySave 용).</summary>
        public static bool SaveLines(DataTable lineTable)
        {
            // A modified row goes into both lists, its Original values as a delete and its Current
            // values as an add: a line moved from value 100 to 110 sends deleted {value 100} and
            // added {value 110}.
            var added = new List<object>();
            var deleted = new List<object>();
            foreach (DataRow r in lineTable.Rows)
            {
                // A Deleted row has no Current version, so its values can only be read from
                // Original.
                if (r.RowState == DataRowState.Deleted || r.RowState == DataRowState.Modified) deleted.Add(LineArgs(r, DataRowVersion.Original));
                if (r.RowState == DataRowState.Added || r.RowState == DataRowState.Modified) added.Add(LineArgs(r, DataRowVersion.Current));
            }
            // With no pending changes no request is sent at all.
            if (added.Count == 0 && deleted.Count == 0) return true;
            if (!Ok(Server.SendRequest("SAVE_LINES", Args("added", added, "deleted", deleted)), "SAVE_LINES")) return false;
            // Changes are accepted only after the server answers OK; on failure the row states
            // stay, so a later call resends the same set.
            lineTable.AcceptChanges();
            return true;
        }

        /// <summary>
        /// Reading by row version lets one helper build both the old and the new form of a row.
        /// </summary>
        private static Dictionary<string, object> LineArgs(DataRow r, DataRowVersion v) =>
            Args("groupid", Convert.ToInt32(r["groupid", v]), "shcode", r["shcode", v].ToString(), "value", Convert.ToInt32(r["value", v]), "joogi", r["joogi", v].ToString());

        /// <summary>
        /// The result is discarded; a failure shows up only in the net log.
        /// </summary>
        public static void DeleteAllLines(int groupId, string shcode) =>
            Ok(Server.SendRequest("DELETE_ALL_LINES", Args("groupid", groupId, "shcode", shcode)), "DELETE_ALL_LINES");

        // ───── 사선 ─────
        public static List<DiagonalItem> GetDiagonals(int groupId, string shcode, string joogi)
        {
            // Empty on failure, the same as a group with no diagonals.
            var list = new List<DiagonalItem>();
            if (Data(Server.SendRequest("GET_DIAGONALS", Args("groupid", groupId, "shcode", shcode, "joogi", joogi)), "GET_DIAGONALS") is object[] rows)
                foreach (Dictionary<string, object> r in rows)
                    list.Add(new DiagonalItem
                    {
                        Id = ToInt(r["Id"]), GroupId = ToInt(r["GroupId"]), Shcode = (string)r["Shcode"], Joogi = (string)r["Joogi"],
                        Date1 = ToDate(r["Date1"]), Price1 = ToDouble(r["Price1"]), Date2 = ToDate(r["Date2"]), Price2 = ToDouble(r["Price2"]),
                        Color = ToInt(r["Color"]), Thickness = ToInt(r["Thickness"])
                    });
            return list;
        }

        /// <summary>새 사선 저장 → 서버가 준 Id (실패 0).</summary>
        public static int InsertDiagonal(DiagonalItem d)
        {
            // Data is null on any failure, so 0 means not saved; otherwise the server's id is
            // converted from whatever numeric JSON type it arrived as.
            object id = Data(Server.SendRequest("INSERT_DIAGONAL", DiagonalArgs(d)), "INSERT_DIAGONAL");
            return id == null ? 0 : ToInt(id);
        }

        /// <summary>
        /// Like the delete helpers below, the outcome is dropped and only logged on failure.
        /// </summary>
        public static void UpdateDiagonal(DiagonalItem d) =>
            Ok(Server.SendRequest("UPDATE_DIAGONAL", DiagonalArgs(d)), "UPDATE_DIAGONAL");

        public static void DeleteDiagonal(int id, int groupId, string shcode) =>
            Ok(Server.SendRequest("DELETE_DIAGONAL", Args("id", id, "groupid", groupId, "shcode", shcode)), "DELETE_DIAGONAL");

        public static void DeleteAllDiagonals(int groupId, string shcode) =>
            Ok(Server.SendRequest("DELETE_ALL_DIAGONALS", Args("groupid", groupId, "shcode", shcode)), "DELETE_ALL_DIAGONALS");

        /// <summary>
        /// Dates are sent in DateFmt with the invariant culture, the same form ToDate parses when
        /// reading diagonals back.
        /// </summary>
        private static Dictionary<string, object> DiagonalArgs(DiagonalItem d) => Args(
            "Id", d.Id, "GroupId", d.GroupId, "Shcode", d.Shcode, "Joogi", d.Joogi,
            "Date1", d.Date1.ToString(DateFmt, CultureInfo.InvariantCulture), "Price1", d.Price1,
            "Date2", d.Date2.ToString(DateFmt, CultureInfo.InvariantCulture), "Price2", d.Price2,
            "Color", d.Color, "Thickness", d.Thickness);

        // ───── 봉 ─────
        /// <summary>전 종목 일봉(오래된 것부터). 실패하면 빈 사전.</summary>
        public static Dictionary<string, List<BongDay>> GetDayBongAll()
        {
            // Waits up to 60 seconds instead of the default 15 because every stock arrives in one
            // response, and the send lock blocks all other requests meanwhile.
            var all = new Dictionary<string, List<BongDay>>();
            if (!(Data(Server.SendRequest("GET_DAYBONG_ALL", null, 60000), "GET_DAYBONG_ALL") is Dictionary<string, object> d)) return all;
            foreach (var kv in d)
            {
                var list = new List<BongDay>();
                // Reset for each stock, so each stock's first bar compares against 0 and gets sign
                // 3.
                double prev = 0;
                foreach (object[] b in (object[])kv.Value)
                {
                    double c = ToDouble(b[4]);
                    // 부호: 전일 종가 대비 2 상승 / 3 보합 / 5 하락
                    string sign = prev == 0 || c == prev ? "3" : c > prev ? "2" : "5";
                    // Index 0 is a yyyyMMdd date string and index 4 the close used for the sign;
                    // indexes 1 to 6 go to BongDay in order with a 0 after index 5. A malformed
                    // bar throws out of this method, while only a failed response gives the empty
                    // dictionary.
                    list.Add(new BongDay(DateTime.ParseExact((string)b[0], "yyyyMMdd", CultureInfo.InvariantCulture),
                        ToDouble(b[1]), ToDouble(b[2]), ToDouble(b[3]), c, ToDouble(b[5]), 0, ToDouble(b[6]), _부호: sign));
                    prev = c;
                }
                all[kv.Key] = list;
            }
            return all;
        }

        /// <summary>전 종목 오늘 1분봉(시각 = 봉 끝 분). 실패하면 빈 사전.</summary>
        public static IDictionary<string, List<JM.MinBar>> GetMinbarAll()
        {
            var all = new Dictionary<string, List<JM.MinBar>>();
            // As with the day bars, a failed response gives an empty dictionary but a malformed
            // bar or date string throws to the caller.
            if (!(Data(Server.SendRequest("GET_MINBAR_ALL", null, 60000), "GET_MINBAR_ALL") is Dictionary<string, object> d)) return all;
            foreach (var kv in d)
                all[kv.Key] = ((object[])kv.Value).Cast<object[]>().Select(b => new JM.MinBar
                {
                    시각 = DateTime.ParseExact((string)b[0], "yyyyMMddHHmm", CultureInfo.InvariantCulture),
                    시가 = ToDouble(b[1]), 고가 = ToDouble(b[2]), 저가 = ToDouble(b[3]), 종가 = ToDouble(b[4]), 거래량 = ToDouble(b[5])
                }).ToList();
            return all;
        }

        // ───── 공통 ─────
        internal static void RaiseLineNotify(int groupId, string shcode) => OnLineNotify?.Invoke(groupId, shcode);

        /// <summary>
        /// Takes alternating key and value items: a trailing odd item is ignored, a repeated key
        /// keeps its last value, and a non-string key throws.
        /// </summary>
        private static Dictionary<string, object> Args(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        /// <summary>
        /// Any result other than OK, including a null response, is logged with the server's msg and
        /// reported as false.
        /// </summary>
        private static bool Ok(HealerResponse r, string what)
        {
            if (r != null && r.result == "OK") return true;
            MyLog.WriteNetLog($"[MySocket] {what} 실패: {r?.msg}");
            return false;
        }

        private static object Data(HealerResponse r, string what) => Ok(r, what) ? r.data : null;

        private static int ToInt(object o) => Convert.ToInt32(o, CultureInfo.InvariantCulture);
        /// <summary>
        /// A JSON null becomes NaN, so a missing value stays distinguishable from a real zero.
        /// </summary>
        private static double ToDouble(object o) => o == null ? double.NaN : Convert.ToDouble(o, CultureInfo.InvariantCulture);

        /// <summary>
        /// Accepts a full timestamp or a date-only string; anything else throws, and the callers
        /// let that exception propagate.
        /// </summary>
        private static DateTime ToDate(object o) =>
            DateTime.ParseExact((string)o, new[] { DateFmt, "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
    }

    /// <summary>서버 연결 하나: 요청은 한 번에 하나씩(잠금), 답은 id 로 맞추고, 알림(push)은 읽기 스레드가 넘긴다.</summary>
    public sealed class HealerConnection
    {
        /// <summary>
        /// Guards both connecting and each request-answer round trip; SendRequest can call Connect
        /// while holding it because Monitor locks are reentrant.
        /// </summary>
        private readonly object _sendLock = new object();
        /// <summary>
        /// Length limit raised so the large all-stock bar responses are not rejected for size.
        /// </summary>
        private readonly JavaScriptSerializer _js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private TcpClient _tcp;
        private StreamWriter _writer;
        /// <summary>
        /// Filled only by the read thread and replaced on every Connect, so each read thread
        /// completes the collection it captured, never a newer one.
        /// </summary>
        private BlockingCollection<Dictionary<string, object>> _answers;
        private string _host;
        /// <summary>
        /// _seq is never reset, so request ids keep rising across reconnects.
        /// </summary>
        private int _port, _seq;

        /// <summary>(다시) 접속한다. 앞의 연결은 닫는다.</summary>
        public void Connect(string host, int port)
        {
            lock (_sendLock)
            {
                // Closing the old socket makes the old read thread's ReadLine fail, which ends
                // that thread and completes only the collection it was given.
                Close();
                _host = host; _port = port;
                _tcp = new TcpClient();
                _tcp.Connect(host, port);
                var ns = _tcp.GetStream();
                // UTF-8 without a BOM and a bare newline ending, so each request is exactly one
                // JSON line; AutoFlush puts it on the wire at once.
                _writer = new StreamWriter(ns, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                var answers = _answers = new BlockingCollection<Dictionary<string, object>>();
                var reader = new StreamReader(ns, new UTF8Encoding(false));
                // A background thread, so it does not keep the process alive on exit.
                new Thread(() => ReadLoop(reader, answers)) { IsBackground = true, Name = "MySocket-read" }.Start();
            }
        }

        private void Close()
        {
            try { _tcp?.Close(); } catch { }
            _tcp = null; _writer = null;
        }

        private void ReadLoop(StreamReader reader, BlockingCollection<Dictionary<string, object>> answers)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Lines that parse to something other than a JSON object are skipped, but text
                    // that is not valid JSON throws and ends the loop.
                    if (!(_js.DeserializeObject(line) is Dictionary<string, object> msg)) continue;
                    if (msg.TryGetValue("push", out object kind))
                    {
                        // Pushes of any other kind are dropped and never reach the answer queue.
                        if ((kind as string) == "LINE_NOTIFY")
                        {
                            int gid = Convert.ToInt32(msg["groupid"]); string code = msg["shcode"] as string;
                            // 알림 처리기가 다시 요청해도 이 읽기 스레드를 막지 않도록 풀에서 부른다
                            ThreadPool.QueueUserWorkItem(_ => MySocket.RaiseLineNotify(gid, code));
                        }
                        continue;
                    }
                    // Every message without a push key counts as an answer, and SendRequest
                    // matches it by id.
                    answers.Add(msg);
                }
            }
            catch (Exception ex) { MyLog.WriteNetLog("[MySocket] 수신 종료: " + ex.Message); }
            // Marks the queue finished, so a waiting SendRequest stops with the connection-lost
            // message and the next request reconnects.
            answers.CompleteAdding();
        }

        /// <summary>명령 하나 → 응답 하나. 연결이 없으면 한 번 다시 붙어 보고, 안 되면 result "ERR" 과 그 이유.</summary>
        public HealerResponse SendRequest(string command, Dictionary<string, object> args) => SendRequest(command, args, 15000);

        /// <summary>
        /// The send lock is held for the whole wait, so requests never overlap on the wire and at
        /// most one caller reads the answer queue.
        /// </summary>
        internal HealerResponse SendRequest(string command, Dictionary<string, object> args, int timeoutMs)
        {
            lock (_sendLock)
            {
                try
                {
                    // Reconnects when never connected, after an error closed the socket, or when
                    // the read thread has ended.
                    if (_tcp == null || _answers == null || _answers.IsAddingCompleted)
                    {
                        if (_host == null) return Fail("서버에 접속하지 않았습니다");
                        Connect(_host, _port);
                    }
                    int id = ++_seq;
                    _writer.WriteLine(_js.Serialize(new Dictionary<string, object> { { "id", id }, { "cmd", command }, { "args", args ?? new Dictionary<string, object>() } }));
                    // The deadline is fixed once, so skipped stale answers use up the same timeout
                    // instead of restarting it.
                    var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                    while (true)
                    {
                        int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                        // IsCompleted is true only when adding has ended and the queue is empty,
                        // which separates a dropped connection from a slow server.
                        if (left <= 0 || !_answers.TryTake(out var a, left)) return Fail(_answers.IsCompleted ? "서버 연결이 끊겼습니다" : "서버 응답 시간 초과");
                        // 시간 초과로 버린 앞 요청의 늦은 답은 건너뛴다
                        if (!a.TryGetValue("id", out object aid) || Convert.ToInt32(aid) != id) continue;
                        // A missing result or msg key throws and lands in the catch below, which
                        // closes the connection.
                        return new HealerResponse { result = a["result"] as string, data = a.TryGetValue("data", out object d) ? d : null, msg = a["msg"] as string };
                    }
                }
                catch (Exception ex)
                {
                    // Nulling the socket makes the next request reconnect through the check at the
                    // top.
                    Close();
                    return Fail(ex.Message);
                }
            }
        }

        private static HealerResponse Fail(string msg) => new HealerResponse { result = "ERR", msg = msg };
    }
}
