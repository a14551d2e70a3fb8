/*
 * Serves JSON snapshots of engine data over HTTP on the loopback interface, one request per TCP
 * connection. Start opens the listener once, and a background accept loop hands each connection to
 * the thread pool, where Handle reads the request, dispatches it through Route and writes a single
 * response. GET endpoints resolve a stock through GlobalValue.jmDic and format its fields into
 * JSON by hand with N and J. /myungbun, /pending and POST /review forward to delegates that other
 * code must assign before use; until then they answer 404. The extraction snapshot is a string
 * reference that PublishExtraction replaces and request threads read without locking.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace HEALER

{
    /// <summary>
    /// 힐러 엔진 로컬 스냅샷 서버 — AI가 추출 산출물을 파일 대신 HTTP(loopback)로 받기 위한 수직 슬라이스.
    ///
    /// 규약:
    ///  - 1회 기동: Start() 중복 호출은 무시.
    ///  - 킬스위치: C:\Healer\snapshot_off.txt 존재 시 미기동.
    ///  - 스레드 경계(렌더·I/O 결합 금지): 본 서버는 엔진이 '이미 만든' 순수 불변 JSON 문자열만 서빙한다.
    ///    producer(추출)가 스냅샷 문자열을 구성·발행하고, 서버는 그 참조를 읽기만 한다(읽기 전용, lock 없음).
    ///  - AI 작업을 본 서버 때문에 블록하지 않도록 accept→스레드풀 단기 요청.
    /// </summary>
    internal static class SnapshotServer
    {
        /// <summary>
        /// Used when HEALER_SNAP_PORT is missing, not an integer, or outside 1..65535.
        /// </summary>
        private const int PORT_DEFAULT = 39181;
        private const string KILL_FILE = @"C:\Healer\snapshot_off.txt";
        private const string ENDPOINTS = "[\"/health\",\"/extraction\",\"/jm\",\"/bars\",\"/minbars\",\"/reasons\",\"/finance\",\"/themes\",\"/myungbun\",\"/pending\",\"POST /review\"]";

        /// <summary>
        /// Assigned once by a successful Start and then used only by the accept thread.
        /// </summary>
        private static TcpListener _listener;
        /// <summary>
        /// Start-once flag: 0 means not started, 1 means started or starting. It is read and
        /// written only through Interlocked.Exchange, so concurrent Start calls cannot both pass.
        /// </summary>
        private static int _started;

        /// <summary>최신 '완주된' 추출 스냅샷 JSON. 완주 회차 산출 끝에만 원자 교체(쓰기 락 없음, 읽기 전용).</summary>
        private static volatile string _extractionJson;

        /// <summary>
        /// /myungbun 조립 위임 — (종목코드, label)을 받아 줄바꿈 있는 명분 본문 문자열을 반환하며 실패·데이터 없음은 null.
        /// 호출측이 배선한다. 미배선 시 404.
        /// </summary>
        public static System.Func<string, string, string> MyungbunProvider;

        /// <summary>
        /// /pending 위임 — 검수 대기(미판정) 규칙들의 구조화 목록 JSON(text 문자열) 반환.
        /// 미배선 시 404. 조회전용·판정 없음.
        /// </summary>
        public static System.Func<string> PendingProvider;

        /// <summary>
        /// /review 위임 — POST 본문(JSON)을 받아 (HTTP 상태, 응답 JSON)을 반환. 호출측이 배선한다.
        /// 엔진(SnapshotServer)은 판정 의미를 모르는 전송층이다. 미배선 시 404(쓰기 없음).
        /// </summary>
        public static System.Func<string, System.ValueTuple<int, string>> ReviewSink;

        /// <summary>
        /// Read once per Start. For example "40000" gives 40000, while "0", "70000" or "abc" all
        /// fall back to PORT_DEFAULT.
        /// </summary>
        private static int Port
        {
            get
            {
                string v = Environment.GetEnvironmentVariable("HEALER_SNAP_PORT");
                int p;
                return (!string.IsNullOrEmpty(v) && int.TryParse(v, out p) && p > 0 && p < 65536) ? p : PORT_DEFAULT;
            }
        }

        /// <summary>1회 기동. 킬스위치가 있으면 기동하지 않는다. 실패해도 앱에 영향 없음.</summary>
        public static void Start()
        {
            // Exchange sets the flag and returns its old value in one atomic step, so only the
            // first caller continues.
            if (Interlocked.Exchange(ref _started, 1) != 0) return;
            try
            {
                // This early return leaves _started at 1, so later Start calls in the same process
                // also do nothing and the kill file is not checked again.
                if (File.Exists(KILL_FILE))
                {
                    MyLog.AddLogMM("[스냅샷서버] 킬스위치(snapshot_off.txt) 존재 — 미기동");
                    return;
                }
                // Binding to IPAddress.Loopback means only processes on the same machine can
                // connect.
                int port = Port;
                _listener = new TcpListener(IPAddress.Loopback, port);
                _listener.Start();
                // A background thread does not keep the process alive after the application's
                // foreground threads end.
                Thread th = new Thread(AcceptLoop) { IsBackground = true, Name = "SnapshotServer" };
                th.Start();
                MyLog.AddLogMM($"[스냅샷서버] 127.0.0.1:{port} 기동 (GET /health /extraction /jm /bars /minbars /reasons /finance /themes /myungbun /pending + POST /review)");
            }
            catch (Exception ex)
            {
                MyLog.AddLogMM("[스냅샷서버] 기동 실패(무시): " + ex.Message);
                Interlocked.Exchange(ref _started, 0);   // 실패한 기동은 다시 시도할 수 있게
            }
        }

        /// <summary>
        /// producer 측 발행점 — 추출 산출이 '완주'된 시점에만 호출. 참조를 원자 교체(읽기 즉시일치).
        /// </summary>
        public static void PublishExtraction(string json)
        {
            // A single reference write to a volatile field, so a reader sees either the previous
            // string or the new one and never a partial value. Passing null makes /extraction
            // answer 404 again.
            _extractionJson = json;
        }

        /// <summary>
        /// Runs on the dedicated thread for the life of the listener. Any exception from
        /// AcceptTcpClient ends the loop and the thread, and no further connections are accepted.
        /// </summary>
        private static void AcceptLoop()
        {
            while (true)
            {
                TcpClient c;
                try { c = _listener.AcceptTcpClient(); }
                catch { break; } // Stop()/종료 시 예외로 빠짐
                // The closure captures c. The lambda's scope is the loop body, so each work item
                // gets its own client.
                ThreadPool.QueueUserWorkItem(_ => Handle(c));
            }
        }

        // ---------------------------------------------------------------- HTTP 1요청-1응답

        private sealed class HttpReq
        {
            /// <summary>
            /// Parsed form of one request. Body and Origin are filled only for POST; GET requests
            /// leave both null.
            /// </summary>
            public string Method;
            public string Target;
            public string Body;
            public string Origin;   // 브라우저가 붙이는 Origin 헤더(POST 만 읽는다)
        }

        /// <summary>
        /// Handles one connection end to end. The using blocks close the stream and the client
        /// whether the request succeeds, is rejected or fails, because the server always sends
        /// Connection: close.
        /// </summary>
        private static void Handle(TcpClient c)
        {
            try
            {
                using (c)
                using (NetworkStream st = c.GetStream())
                {
                    // A read that waits more than 3 seconds throws inside ReadRequest. The outer
                    // catch then drops the connection without sending any response.
                    c.ReceiveTimeout = 3000;
                    c.SendTimeout = 15000;
                    // Null covers a closed connection, oversized headers or body, a malformed
                    // request line, and methods other than GET or POST. None of these get a reply.
                    HttpReq req = ReadRequest(st);
                    if (req == null) return;

                    string path = req.Target;
                    var q = new Dictionary<string, string>();
                    // Only the first '?' splits the target. For "/bars?code=A&days=10", path
                    // becomes "/bars" and q holds code and days.
                    int qi = req.Target.IndexOf('?');
                    if (qi >= 0)
                    {
                        path = req.Target.Substring(0, qi);
                        ParseQuery(req.Target.Substring(qi + 1), q);
                    }

                    // Only POST requests can carry Origin, so this 403 check never rejects a GET.
                    // WriteResponse sends 403 with the reason phrase "Error", since that phrase is
                    // chosen only for 200, 400, 404 and 500.
                    int status; string body;
                    // Exceptions from an endpoint become a 500 with the type and message in the
                    // JSON. Socket errors are handled by the outer catch instead.
                    // 브라우저 페이지의 교차 출처 POST(Origin 헤더 있음)는 받지 않는다 — 이 서버를 부르는 로컬 도구는 Origin 을 보내지 않는다
                    if (req.Origin != null) { status = 403; body = "{\"error\":\"Origin 있는 요청(브라우저) 거부\"}"; }
                    else try { Route(req.Method, path, q, req.Body, out status, out body); }
                    catch (Exception rex) { status = 500; body = "{\"error\":\"" + J(rex.GetType().Name + ": " + rex.Message) + "\"}"; }
                    // Runs after both the normal path and the 500 path, so each request that
                    // parsed gets exactly one response.
                    WriteResponse(st, status, body);
                }
            }
            catch { /* 소켓 오류는 요청 단위 격리 — 서버 생존 */ }
        }

        /// <summary>
        /// Sets status and body for every method and path. status starts at 200, and each branch
        /// that fails overwrites it. The endpoint helpers assign both out values on every return
        /// path.
        /// </summary>
        private static void Route(string method, string path, Dictionary<string, string> q, string postBody, out int status, out string body)
        {
            status = 200;
            // Only GET or POST reach this point. A GET to /review falls through to the switch and
            // gets the unknown-path 404.
            if (method == "POST")
            {
                // The delegate is copied to a local first, so the null check and the call use the
                // same value even if another thread reassigns ReviewSink.
                if (path == "/review")
                {
                    Func<string, (int status, string body)> sink = ReviewSink;
                    if (sink == null) { status = 404; body = "{\"error\":\"검수 수신 미배선 — 추출 화면(ucChoochool) 생성 전\"}"; return; }
                    // A POST with no Content-Length leaves Body null. The sink then receives an
                    // empty string, never null.
                    var r = sink(postBody ?? "");
                    // Whatever status the sink returns is sent as-is to WriteResponse, which puts
                    // it on the status line with the sink's JSON body.
                    status = r.status; body = r.body;
                    return;
                }
                // Every POST path other than /review is answered here, before the GET switch is
                // reached.
                status = 404; body = "{\"error\":\"POST 는 /review 만 지원\",\"endpoints\":[\"/health\",\"/extraction\",\"/jm\",\"/bars\",\"/minbars\",\"/reasons\",\"/finance\",\"/themes\",\"/myungbun\",\"/pending\",\"POST /review\"]}"; return;
            }
            switch (path)
            {
                // has_extraction shows whether a snapshot has been published. The time uses the
                // server's local clock.
                case "/health":
                    body = "{\"ok\":true,\"time\":\"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\",\"has_extraction\":" + (_extractionJson != null ? "true" : "false")
                         + ",\"endpoints\":[\"/health\",\"/extraction\",\"/jm\",\"/bars\",\"/minbars\",\"/reasons\",\"/finance\",\"/themes\",\"/myungbun\",\"/pending\",\"POST /review\"]}";
                    break;
                // The volatile field is read once into body, so the null check and the bytes sent
                // come from the same snapshot.
                case "/extraction":
                {
                    // producer가 완주 시 발행한 불변 문자열을 그대로 읽어 보냄(가공·재읽기 없음)
                    body = _extractionJson; // 지역변수 일관 필요 없음: 참조 단일 대입으로 즉시일치
                    // Null until the first PublishExtraction call, or after a call that passed
                    // null.
                    if (body == null)
                    {
                        status = 404;
                        body = "{\"error\":\"아직 완주 추출 회차 없음 — 힐러에서 추출 1회 완주 시 채워짐\"}";
                    }
                    break;
                }
                case "/jm":
                    JmEndpoint(q, out status, out body);
                    break;
                case "/bars":
                    BarsEndpoint(q, out status, out body);
                    break;
                case "/minbars":
                    MinbarsEndpoint(q, out status, out body);
                    break;
                case "/reasons":
                    ReasonsEndpoint(q, out status, out body);
                    break;
                case "/finance":
                    FinanceEndpoint(q, out status, out body);
                    break;
                case "/themes":
                    ThemesEndpoint(q, out status, out body);
                    break;
                case "/myungbun":
                    MyungbunEndpoint(q, out status, out body);
                    break;
                case "/pending":
                {
                    // The provider runs on a thread-pool thread for each request. If it returns
                    // null, WriteResponse sends an empty body with status 200.
                    Func<string> pend = PendingProvider;
                    if (pend == null) { status = 404; body = "{\"error\":\"검수 목록 미배선 — 추출 화면(ucChoochool) 생성 전\"}"; break; }
                    body = pend();
                    break;
                }
                // Also reached by a GET with an empty path or an unknown path.
                default:
                    status = 404;
                    body = "{\"error\":\"unknown path\",\"endpoints\":[\"/health\",\"/extraction\",\"/jm\",\"/bars\",\"/minbars\",\"/reasons\",\"/finance\",\"/themes\",\"/myungbun\",\"/pending\",\"POST /review\"]}";
                    break;
            }
        }

        // ------------------------------------------------------------ 식별자 해석(code/name)

        /// <summary>code(6자리 등) 또는 종목명 → JM. 공백 차이 허용. 없으면 null.</summary>
        private static JM Resolve(string codeOrName)
        {
            // Null, empty or whitespace-only input returns null, which TryResolve turns into a
            // 404.
            if (string.IsNullOrWhiteSpace(codeOrName)) return null;
            string key = codeOrName.Trim();
            // jmDic may be null or empty before the stock master is loaded. Both cases return null
            // rather than throwing.
            var dic = GlobalValue.jmDic;
            if (dic == null || dic.Count == 0) return null;

            JM jm;
            // First tries the trimmed input as a dictionary key, which covers lookup by code.
            if (dic.TryGetValue(key, out jm) && jm != null) return jm;

            // 종목명 정확일치 우선, 없으면 공백제거 정확일치(첫 일치)
            string keyNoSpace = key.Replace(" ", "");
            // Remembers only the first entry whose name matches once spaces are removed. Which
            // entry that is depends on the dictionary's enumeration order.
            JM noSpaceHit = null;
            foreach (var kv in dic)
            {
                JM j = kv.Value;
                if (j == null) continue;
                string nm = j.종목명 ?? "";
                // An exact name match wins as soon as it is seen, even if a no-space match was
                // found earlier in the scan. For example, "A B" returns an entry named "A B" over
                // an earlier one named "AB".
                if (nm == key) return j;
                if (noSpaceHit == null && nm.Replace(" ", "") == keyNoSpace) noSpaceHit = j;
            }
            // Null when neither the key nor any name matched.
            return noSpaceHit;
        }

        /// <summary>
        /// Shared first step for the stock endpoints. On false, status and body already hold a 404
        /// JSON, and the caller returns them unchanged.
        /// </summary>
        private static bool TryResolve(Dictionary<string, string> q, out JM jm, out int status, out string body)
        {
            string code;
            // A missing code leaves code null. Resolve then fails, and J(null) writes an empty
            // "code" field.
            q.TryGetValue("code", out code);
            jm = Resolve(code);
            if (jm == null)
            {
                // The hint separates a stock master that is not loaded yet from a name that simply
                // did not match.
                status = 404;
                body = "{\"error\":\"종목을 찾지 못함(code=6자리 코드 또는 정확한 종목명)\",\"code\":\"" + J(code) + "\",\"hint\":\"" +
                       (GlobalValue.jmDic == null || GlobalValue.jmDic.Count == 0 ? "종목마스터 미로딩(로그인 전) — 힐러 로그인 후 재시도" : "우선주·공백 표기 확인") + "\"}";
                return false;
            }
            status = 200; body = null; return true;
        }

        /// <summary>공용 수치 쿼리파라미터 — 미지정/파싱실패 시 기본값, 범위[min,max] 클램프.</summary>
        private static int QInt(Dictionary<string, string> q, string name, int def, int min, int max)
        {
            string s; int v;
            // Missing or non-integer values fall back to def. Out-of-range integers are clamped
            // instead of rejected.
            if (!q.TryGetValue(name, out s) || !int.TryParse(s, out v)) return def;
            // For example, with min 1 and max 500, days=0 gives 1, days=9999 gives 500 and days=42
            // stays 42.
            return v < min ? min : (v > max ? max : v);
        }

        // ------------------------------------------------------------ 종목현황 팩트 엔드포인트

        /// <summary>
        /// /jm?code= (코드 또는 종목명) — 종목 1건의 실시간 체결 스냅(현재가·등락률·시고저·거래량·기준가·상장주식수·시가총액).
        /// 현재가는 현재가U가 있으면 그것, 없으면 현재가.
        /// </summary>
        private static void JmEndpoint(Dictionary<string, string> q, out int status, out string body)
        {
            JM jm;
            // TryResolve has already set status to 200, so success only needs to fill body.
            if (!TryResolve(q, out jm, out status, out body)) return;
            // The U price is used only when it is positive. A value of 0 or less falls back to
            // 현재가, and if both are 0 the output shows 0.
            double cur = (jm.현재가U > 0) ? jm.현재가U : jm.현재가;
            var sb = new StringBuilder(512);
            // Market cap is divided by 100,000,000 and rounded to one decimal. For example,
            // 123,456,789,012 becomes 1234.6.
            sb.Append("{\"code\":\"").Append(J(jm.종목코드)).Append('"')
              .Append(",\"name\":\"").Append(J(jm.종목명)).Append('"')
              .Append(",\"market\":\"").Append(J(jm.시장구분)).Append('"')
              .Append(",\"현재가\":").Append(N(cur))
              .Append(",\"등락률\":").Append(N(jm.등락률))
              .Append(",\"시가\":").Append(N(jm.시가))
              .Append(",\"고가\":").Append(N(jm.고가))
              .Append(",\"저가\":").Append(N(jm.저가))
              .Append(",\"거래량\":").Append(N(jm.거래량))
              .Append(",\"기준가\":").Append(N(jm.기준가))
              .Append(",\"상장주식수_주\":").Append(N(jm.상장주식수))
              .Append(",\"시가총액_억\":").Append(N(Math.Round(jm.시가총액 / 100000000.0, 1)))
              .Append(",\"price_source\":\"실시간 체결 스냅(원주가) — 0=미수신\"}");
            body = sb.ToString();
        }

        /// <summary>
        /// /bars?code=&amp;days= — 서버 수신 일봉(serverDayList)의 최근 days개.
        /// days 기본 320, 범위 1~500. 응답 bars = 과거→최신 순.
        /// </summary>
        private static void BarsEndpoint(Dictionary<string, string> q, out int status, out string body)
        {
            JM jm;
            if (!TryResolve(q, out jm, out status, out body)) return;
            // Default is 320 bars. The range 1..500 keeps the JSON bounded.
            int days = QInt(q, "days", 320, 1, 500);

            List<BongDay> list = null;
            // The copy is made under chartLock, so JSON formatting afterwards does not hold the
            // lock or read bars that another thread may be changing.
            lock (jm.chartLock)
            {
                List<BongDay> src = jm.serverDayList; // null 가능
                if (src != null && src.Count > 0)
                {
                    // For example, 1000 stored bars with days=320 copies indices 680 through 999,
                    // keeping the stored order.
                    int take = Math.Min(days, src.Count);
                    list = new List<BongDay>(take);
                    // If fewer bars exist than requested, take equals src.Count and the loop
                    // starts at 0.
                    for (int i = src.Count - take; i < src.Count; i++)
                        list.Add(src[i].CloneBong()); // 원본 보호 복사
                }
            }
            if (list == null)
            {
                status = 404;
                body = "{\"error\":\"일봉 미보유 — 서버 일봉 수신 전이거나 미커버 종목\",\"code\":\"" + J(jm.종목코드) + "\"}";
                return;
            }
            var sb = new StringBuilder(list.Count * 64 + 256);
            sb.Append("{\"code\":\"").Append(J(jm.종목코드)).Append('"')
              .Append(",\"name\":\"").Append(J(jm.종목명)).Append('"')
              .Append(",\"count\":").Append(list.Count)
              .Append(",\"order\":\"과거→최신\"")
              .Append(",\"price_source\":\"서버 수정주가 일봉 + 마지막(오늘)봉은 클라 정규화·실시간 갱신 — 원주가 현재가와 혼합 계산 금지\"")
              .Append(",\"bars\":[");
            for (int i = 0; i < list.Count; i++)
            {
                BongDay b = list[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"date\":\"").Append(b.날자.ToString("yyyy-MM-dd")).Append('"')
                  .Append(",\"open\":").Append(N(b.시가))
                  .Append(",\"high\":").Append(N(b.고가))
                  .Append(",\"low\":").Append(N(b.저가))
                  .Append(",\"close\":").Append(N(b.종가))
                  .Append(",\"vol\":").Append(N(b.거래량)).Append('}');
            }
            sb.Append("]}");
            body = sb.ToString();
        }

        /// <summary>
        /// /minbars?code=&amp;count= — 실시간 합성 분봉의 최근 count개(진행 중 부분봉 포함).
        /// count 기본 330, 범위 1~800.
        /// </summary>
        private static void MinbarsEndpoint(Dictionary<string, string> q, out int status, out string body)
        {
            JM jm;
            if (!TryResolve(q, out jm, out status, out body)) return;
            int count = QInt(q, "count", 330, 1, 800);

            // The true argument asks for the bar still in progress. Its values can change between
            // two requests.
            List<JM.MinBar> src = jm.Get분봉Snapshot(true); // 진행 중 부분봉 포함
            if (src == null || src.Count == 0)
            {
                status = 404;
                body = "{\"error\":\"분봉 캐시 없음 — 장중 체결 수신 전이거나 무체결 종목\",\"code\":\"" + J(jm.종목코드) + "\"}";
                return;
            }
            // Keeps the newest count bars. For example, 500 bars with count=330 gives skip=170 and
            // outputs indices 170..499, so the count field is 330.
            int skip = src.Count > count ? src.Count - count : 0;
            var sb = new StringBuilder((src.Count - skip) * 56 + 256);
            sb.Append("{\"code\":\"").Append(J(jm.종목코드)).Append('"')
              .Append(",\"name\":\"").Append(J(jm.종목명)).Append('"')
              .Append(",\"count\":").Append(src.Count - skip)
              .Append(",\"order\":\"과거→최신\"")
              .Append(",\"price_source\":\"실시간 체결 합성 분봉(원주가) — 마지막 봉은 진행 중 부분봉\"")
              .Append(",\"bars\":[");
            // The comma check compares with skip, not 0, because the loop does not start at 0.
            for (int i = skip; i < src.Count; i++)
            {
                JM.MinBar m = src[i];
                if (i > skip) sb.Append(',');
                sb.Append("{\"t\":\"").Append(m.시각.ToString("yyyy-MM-dd HH:mm")).Append('"')
                  .Append(",\"o\":").Append(N(m.시가))
                  .Append(",\"h\":").Append(N(m.고가))
                  .Append(",\"l\":").Append(N(m.저가))
                  .Append(",\"c\":").Append(N(m.종가))
                  .Append(",\"v\":").Append(N(m.거래량)).Append('}');
            }
            sb.Append("]}");
            body = sb.ToString();
        }

        /// <summary>
        /// /reasons?code=&amp;days= — 종목 상승/하락 사유: date·rate(소수 2자리)·sayoo, 최신순.
        /// days 기본 400, 범위 1~3650 (오늘-days 이전 항목 제외).
        /// </summary>
        private static void ReasonsEndpoint(Dictionary<string, string> q, out int status, out string body)
        {
            JM jm;
            if (!TryResolve(q, out jm, out status, out body)) return;
            int days = QInt(q, "days", 400, 1, 3650);

            // A null result becomes an empty list, so a stock with no reasons returns 200 with an
            // empty array instead of 404.
            List<SReasonInfo> src = MySocket.GetReasonViewFromServer(jm.종목코드)
                                    ?? new List<SReasonInfo>();
            // Uses the local date at midnight. With days=400, entries dated more than 400 days
            // before today are dropped.
            DateTime cutoff = DateTime.Today.AddDays(-days);

            var sb = new StringBuilder(2048);
            sb.Append("{\"code\":\"").Append(J(jm.종목코드)).Append('"')
              .Append(",\"name\":\"").Append(J(jm.종목명)).Append('"')
              .Append(",\"note\":\"당일(D0) 사유는 장 마감 후 작성 — 없는 게 정상. 우선주는 미커버(보통주 프록시 권장)\"")
              .Append(",\"reasons\":[");
            bool first = true;
            // Sorts the returned list in place, newest first, before filtering by date.
            src.Sort((a, b) => b.mydate.CompareTo(a.mydate)); // 최신순
            foreach (SReasonInfo r in src)
            {
                // Uses continue rather than break. Old entries sit at the end after the sort, so
                // the result is the same, but the whole list is still scanned.
                if (r.mydate < cutoff) continue;
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"date\":\"").Append(r.mydate.ToString("yyyy-MM-dd")).Append('"')
                  .Append(",\"rate\":").Append(N(Math.Round(r.rate, 2)))
                  .Append(",\"sayoo\":\"").Append(J((r.sayoo ?? "").Trim())).Append("\"}");
            }
            sb.Append("]}");
            body = sb.ToString();
        }

        /// <summary>
        /// /finance?code= — 서버 적재 재무 행 전부: period·rptType·term·isEst와
        /// sales/op/np/roe/debtRatio/eps/per/dps. 값은 서버가 준 그대로 공급한다.
        /// </summary>
        private static void FinanceEndpoint(Dictionary<string, string> q, out int status, out string body)
        {
            JM jm;
            if (!TryResolve(q, out jm, out status, out body)) return;

            // A null result becomes an empty rows array with status 200.
            List<SFinanceInfo> src = MySocket.GetFinanceByShcode(jm.종목코드) ?? new List<SFinanceInfo>();
            var sb = new StringBuilder(2048);
            sb.Append("{\"code\":\"").Append(J(jm.종목코드)).Append('"')
              .Append(",\"name\":\"").Append(J(jm.종목명)).Append('"')
              .Append(",\"note\":\"rptType D=연결 B=별도 · term A=연간 Q=분기 · isEst true=전망 · null=DB NULL\"")
              .Append(",\"rows\":[");
            // Rows are written in the order received, with no sorting or filtering.
            for (int i = 0; i < src.Count; i++)
            {
                SFinanceInfo r = src[i];
                if (i > 0) sb.Append(',');
                // Numeric fields go through N, so NaN or infinite values are written as JSON null.
                // Text fields go through J, so null text becomes an empty string.
                sb.Append("{\"period\":\"").Append(J(r.period)).Append('"')
                  .Append(",\"rptType\":\"").Append(J(r.rptType)).Append('"')
                  .Append(",\"term\":\"").Append(J(r.term)).Append('"')
                  .Append(",\"isEst\":").Append(r.isEst ? "true" : "false")
                  .Append(",\"sales\":").Append(N(r.sales))
                  .Append(",\"op\":").Append(N(r.op))
                  .Append(",\"np\":").Append(N(r.np))
                  .Append(",\"roe\":").Append(N(r.roe))
                  .Append(",\"debtRatio\":").Append(N(r.debtRatio))
                  .Append(",\"eps\":").Append(N(r.eps))
                  .Append(",\"per\":").Append(N(r.per))
                  .Append(",\"dps\":").Append(N(r.dps))
                  .Append('}');
            }
            sb.Append("]}");
            body = sb.ToString();
        }

        /// <summary>
        /// /themes?code=&amp;top= — 종목이 속한 테마(최대 8개) + 동테마 멤버(시가총액 내림차순, top 기본 60, 범위 1~200).
        /// 멤버 현재가/등락률은 원주가 실시간 체결 스냅(0=미수신).
        /// </summary>
        private static void ThemesEndpoint(Dictionary<string, string> q, out int status, out string body)
        {
            JM jm;
            if (!TryResolve(q, out jm, out status, out body)) return;
            int top = QInt(q, "top", 60, 1, 200);

            // 서버 수신 전까지 null 가능 — 빈 목록으로 폴백
            List<int> ids = MySocket.GetThemaIdsByShcode(jm.종목코드) ?? new List<int>();
            // Used only to look up theme names by id. It falls back to an empty list, so names
            // then come from the id fallback.
            List<SThemaInfo> allThemes = MySocket.ServerThema ?? new List<SThemaInfo>();

            var sb = new StringBuilder(8192);
            sb.Append("{\"code\":\"").Append(J(jm.종목코드)).Append('"')
              .Append(",\"name\":\"").Append(J(jm.종목명)).Append('"')
              .Append(",\"price_source\":\"멤버 현재가=실시간 체결 스냅(원주가) · 0=미수신\"")
              .Append(",\"themes\":[");
            bool firstTheme = true;
            int taken = 0;
            foreach (int id in ids)
            {
                // The post-increment checks before counting, so ids at positions 0..7 are
                // processed and the ninth one stops the loop.
                if (taken++ >= 8) break; // 종목당 테마 상위 8개 — 과대 페이로드 방지
                string tname = null;
                // Linear scan per theme. If no entry has this id, tname stays null and the name
                // becomes the literal prefix plus the id.
                foreach (SThemaInfo t in allThemes) { if (t.id == id) { tname = t.themaName; break; } }

                // A null member list produces a theme entry with members_total 0 and an empty
                // members array.
                List<SThemaJmInfo> mem = MySocket.GetThemaJmFromServer(id) ?? new List<SThemaJmInfo>();
                var rows = new List<(double cap, string json)>(mem.Count);
                foreach (SThemaJmInfo m in mem)
                {
                    string mc = (m.shcode ?? "").Trim();
                    if (mc.Length == 0) continue;
                    // The null-conditional call is skipped when jmDic is null, so part stays null.
                    // Members not in jmDic get cap, price and change rate 0.
                    JM part = null; GlobalValue.jmDic?.TryGetValue(mc, out part);
                    // Uses the same scaling to 100,000,000 units, rounded to one decimal, as /jm,
                    // so caps here match that endpoint.
                    double cap = part != null ? Math.Round(part.시가총액 / 100000000.0, 1) : 0;
                    double cur = part != null ? ((part.현재가U > 0) ? part.현재가U : part.현재가) : 0;
                    var row = new StringBuilder(160);
                    row.Append("{\"code\":\"").Append(J(mc)).Append('"')
                       .Append(",\"name\":\"").Append(J((part != null ? part.종목명 : null) ?? m.jmname ?? m.name ?? mc)).Append('"')
                       .Append(",\"현재가\":").Append(N(cur))
                       .Append(",\"등락률\":").Append(N(part != null ? part.등락률 : 0))
                       .Append(",\"시가총액_억\":").Append(N(cap))
                       .Append(",\"본인\":").Append(mc == jm.종목코드 ? "true" : "false")
                       .Append('}');
                    // Each member row is built as JSON before sorting, paired with its cap as the
                    // sort key.
                    rows.Add((cap, row.ToString()));
                }
                // Sorts by cap in descending order. Members with unknown caps (0) end up last.
                rows.Sort((a, b) => b.cap.CompareTo(a.cap));
                if (!firstTheme) sb.Append(',');
                firstTheme = false;
                // members_total counts all members with a non-blank code before the top cut. For
                // example, 75 members with top=60 gives members_total 75 and 60 entries.
                sb.Append("{\"id\":").Append(id).Append(",\"name\":\"").Append(J(tname ?? ("테마" + id))).Append('"')
                  .Append(",\"members_total\":").Append(rows.Count).Append(",\"members\":[");
                // top applies separately to each theme, not to all themes combined.
                int take = Math.Min(top, rows.Count);
                for (int i = 0; i < take; i++) { if (i > 0) sb.Append(','); sb.Append(rows[i].json); }
                sb.Append("]}");
            }
            sb.Append("]}");
            body = sb.ToString();
        }

        /// <summary>
        /// /myungbun?code=&amp;label= — 명분 본문(줄바꿈 있는 일반 텍스트) 조회 전용. 조립은 MyungbunProvider에 위임하며
        /// label은 그대로 전달한다.
        /// </summary>
        private static void MyungbunEndpoint(Dictionary<string, string> q, out int status, out string body)
        {
            // The provider is checked before the stock is resolved, so an unassigned provider
            // returns 404 even for a valid code.
            Func<string, string, string> prov = MyungbunProvider;
            if (prov == null)
            {
                status = 404;
                body = "{\"error\":\"명분 조립 미배선 — 추출 화면(ucChoochool) 생성 전\"}";
                return;
            }
            JM jm;
            if (!TryResolve(q, out jm, out status, out body)) return;
            string label;
            q.TryGetValue("label", out label);
            // The resolved code is passed, not the raw query value. A missing label is passed as
            // an empty string.
            string myungbun = prov(jm.종목코드, label ?? "");
            if (myungbun == null)
            {
                status = 404;
                body = "{\"error\":\"명분 조립 실패\",\"code\":\"" + J(jm.종목코드) + "\"}";
                return;
            }
            // The provider's multi-line text is escaped by J, so line breaks arrive as \n inside
            // the JSON string.
            body = "{\"code\":\"" + J(jm.종목코드) + "\",\"name\":\"" + J(jm.종목명) +
                   "\",\"label\":\"" + J(label ?? "") + "\",\"myungbun\":\"" + J(myungbun) + "\"}";
        }

        // ------------------------------------------------------------------ HTTP 파싱/응답

        /// <summary>요청라인+헤더를 CRLFCRLF 까지 읽어 파싱하고, POST면 본문을 Content-Length만큼 더 읽는다. GET/POST 외는 null.</summary>
        private static HttpReq ReadRequest(NetworkStream st)
        {
            // Headers are read in 8 KiB chunks into acc. Bytes after the header end may already be
            // in acc and are reused as the start of the body.
            byte[] tmp = new byte[8192];
            MemoryStream acc = new MemoryStream();
            int hdrEnd = -1;
            // The loop ends only when the blank line after the headers is found, the peer closes,
            // or the size cap is exceeded.
            while (hdrEnd < 0)
            {
                int n = st.Read(tmp, 0, tmp.Length);
                if (n <= 0) return null;
                acc.Write(tmp, 0, n);
                // Checked after each chunk, so headers larger than 64 KiB return null instead of
                // growing acc without limit.
                if (acc.Length > 65536) return null; // 과대 헤더 방어
                // GetBuffer exposes the internal array, which can be longer than the data. The
                // length argument limits the search to bytes actually written.
                hdrEnd = FindHeaderEnd(acc.GetBuffer(), (int)acc.Length);
            }
            byte[] buf = acc.GetBuffer();
            // Only bytes before the blank line are decoded as headers. lines[0] is the request
            // line.
            string[] lines = Encoding.UTF8.GetString(buf, 0, hdrEnd).Split(new[] { "\r\n" }, StringSplitOptions.None);
            // Splits on single spaces. For "GET /bars?code=A HTTP/1.1", parts[1] is the full
            // target including the query.
            string[] parts = lines[0].Split(' ');
            if (parts.Length < 2) return null;
            string method = parts[0];
            // Any other method returns null, and Handle closes the connection without replying.
            if (method != "GET" && method != "POST") return null;

            var req = new HttpReq { Method = method, Target = parts[1] };
            // GET requests return here, so their headers, including Origin and Content-Length, are
            // never examined.
            if (method == "GET") return req;

            // POST: Content-Length 만큼 본문 수집(acc 에 이미 헤더 뒤로 읽힌 바이트 선반영)
            int clen = 0;
            // Header names are compared case-insensitively. A missing or unparseable
            // Content-Length leaves clen at 0, which means an empty body.
            foreach (string ln in lines)
            {
                int colon = ln.IndexOf(':');
                if (colon > 0 && ln.Substring(0, colon).Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(ln.Substring(colon + 1).Trim(), out clen);
                else if (colon > 0 && ln.Substring(0, colon).Trim().Equals("Origin", StringComparison.OrdinalIgnoreCase))
                    req.Origin = ln.Substring(colon + 1).Trim();
            }
            // Rejects negative lengths and bodies over 512 KiB before any body bytes are read.
            if (clen < 0 || clen > 512 * 1024) return null; // 과대 본문 거부

            // The body starts after the four bytes of CRLFCRLF at hdrEnd.
            int bodyStart = hdrEnd + 4;
            int already = (int)acc.Length - bodyStart;
            MemoryStream bodyAcc = new MemoryStream();
            // At most clen bytes are taken from data already read, so extra bytes past the
            // declared length are ignored.
            if (already > 0) bodyAcc.Write(buf, bodyStart, Math.Min(already, clen));
            // Each read asks only for the bytes still missing. A closed connection before clen
            // bytes arrive returns null.
            while (bodyAcc.Length < clen)
            {
                int n = st.Read(tmp, 0, (int)Math.Min(tmp.Length, clen - bodyAcc.Length));
                if (n <= 0) return null;
                bodyAcc.Write(tmp, 0, n);
            }
            // The body is decoded as UTF-8 only after all clen bytes have arrived, so a multi-byte
            // character split across reads decodes correctly.
            req.Body = Encoding.UTF8.GetString(bodyAcc.ToArray());
            return req;
        }

        /// <summary>바이트열에서 CRLFCRLF(헤더 종료) 오프셋을 찾는다. 없으면 -1.</summary>
        private static int FindHeaderEnd(byte[] b, int len)
        {
            // Returns the offset of the first CR in the first CRLFCRLF, scanning from 0 on every
            // call. For example, in "GET / HTTP/1.1\r\n\r\n" it returns 14.
            for (int i = 0; i + 3 < len; i++)
                if (b[i] == 13 && b[i + 1] == 10 && b[i + 2] == 13 && b[i + 3] == 10) return i;
            return -1;
        }

        /// <summary>
        /// 쿼리스트링 파싱(키=값 &amp; 구분, URL 디코딩). 중복 키는 마지막 우선.
        /// 디코드에 실패한 값은 원문 그대로 둔다.
        /// </summary>
        private static void ParseQuery(string qs, Dictionary<string, string> into)
        {
            // Empty pairs, as in "a=1&&b=2", are skipped. A pair without '=' becomes a key with an
            // empty value.
            foreach (string pair in qs.Split('&'))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                // Keys are not URL-decoded. Only values are decoded.
                string k = eq >= 0 ? pair.Substring(0, eq) : pair;
                string v = eq >= 0 ? pair.Substring(eq + 1) : "";
                // '+' becomes a space before decoding, so a literal plus must be sent as %2B. If
                // decoding throws, v keeps its raw text, without the '+' replacement.
                try { v = Uri.UnescapeDataString(v.Replace('+', ' ')); }
                catch { }
                into[k] = v;
            }
        }

        /// <summary>
        /// Writes the complete response and then flushes. Handle closes the connection afterwards,
        /// as the Connection: close header announces.
        /// </summary>
        private static void WriteResponse(NetworkStream st, int status, string body)
        {
            // Content-Length counts UTF-8 bytes, not characters. For example, one Hangul syllable
            // counts as 3 bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
            // The status line carries the code given (e.g. 400 from the review sink).
            string statusText = status + " " + (status == 200 ? "OK" : status == 400 ? "Bad Request" : status == 404 ? "Not Found" : status == 500 ? "Internal Server Error" : "Error");
            // The header block ends with a blank line, and its text is pure ASCII, so ASCII
            // encoding below is exact.
            string head = "HTTP/1.1 " + statusText + "\r\nContent-Type: application/json; charset=utf-8\r\n"
                        + "Content-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n";
            byte[] hb = Encoding.ASCII.GetBytes(head);
            st.Write(hb, 0, hb.Length);
            st.Write(bytes, 0, bytes.Length);
            st.Flush();
        }

        // -------------------------------------------------------------------- JSON 보조(소형, 의존 0)

        /// <summary>소형 JSON 숫자(InvariantCulture). NaN/∞는 null 로 보내 클라 파싱 안전화.</summary>
        public static string N(double v)
        {
            // The "0.####" format keeps up to four decimals without trailing zeros and never uses
            // an exponent. InvariantCulture always uses '.' as the decimal point. For example,
            // 1234.56789 becomes "1234.5679" and 2.0 becomes "2".
            return (double.IsNaN(v) || double.IsInfinity(v)) ? "null" : v.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>JSON 문자열 이스케이프(소형, 의존 0).</summary>
        public static string J(string s)
        {
            // Null and empty both return an empty string, so callers can wrap the result in quotes
            // without checking for null.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 16);
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
