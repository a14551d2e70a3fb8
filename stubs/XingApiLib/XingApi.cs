// Stand-in for XingApiLib, the wrapper over LS Securities' native xingAPI (client session, TR queries,
// .res layouts, realtime). The LS server behind it is simulated in process by XingApiLib.StandIn.LsServer;
// no network is used. Written from the callers in src/ (ClassEbest, LsBroker, FrmRoleBookTest).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using XingApiLib.StandIn;

namespace XingApiLib
{
    public class LoginEventArgs : EventArgs { public string Code; public string Message; }
    public class LINKDATA_RECV_MSG { public string sLinkName; public string sLinkData; }
    public class MessageArgs : EventArgs { public int RequestID; public string MsgCode; public string Message; public bool IsError; }
    public class ReceiveDataArgs : EventArgs { public ReceivePacket Packet; public byte[] RawData; }
    public class RealDataArgs : EventArgs { public string TrCode; public string Key; public byte[] RawData; }

    /// <summary>TR 응답 패킷 머리 — 블록별 (이름, 건수, 시작, 길이, 압축) 과 연속 여부.</summary>
    public class ReceivePacket
    {
        public int RequestID;
        public string TrCode;
        public byte Cont = (byte)'N';
        public List<(string Block, int Count, int Offset, int Length, bool Compressed)> Blocks = new List<(string, int, int, int, bool)>();
    }

    public class XingApiClient : IDisposable
    {
        internal SynchronizationContext Context;   // 응답은 연결한 스레드(UI)로 되돌린다 — xingAPI 창 메시지처럼
        internal LsServer.Session Session;
        bool _connected;
        string _lastError = "";

        public event EventHandler<ReceiveDataArgs> OnReceiveData;
        public event EventHandler<int> OnReleaseData;
        public event EventHandler<MessageArgs> OnMessage;
        public event EventHandler<LINKDATA_RECV_MSG> OnReceiveLinkData;
        public event EventHandler OnDisconnected;
        public event EventHandler<LoginEventArgs> OnLogin;
        public event EventHandler<int> OnTimeout;
        public event EventHandler<RealDataArgs> OnReceiveRealData;

        /// <summary>
        /// Connect ignores port and timeoutMs and opens no connection; it succeeds only for the two
        /// host names below, whereas the real client connects to the given server over the network.
        /// </summary>
        public bool Connect(string host, int port, int timeoutMs)
        {
            Context = SynchronizationContext.Current;
            _connected = host == "api.ls-sec.co.kr" || host == "demo.ls-sec.co.kr";
            _lastError = _connected ? "" : "접속할 수 없는 서버입니다: " + host;
            return _connected;
        }
        public bool IsConnected() => _connected;
        public void Disconnect() { _connected = false; LsServer.Logout(Session); Session = null; }
        public void Dispose() { if (_connected) Disconnect(); }
        public string GetLastErrorMessage() => _lastError;

        /// <summary>
        /// certPw, type and showCertErrDlg are ignored, so no certificate is checked; the real
        /// login to the live server checks the certificate password.
        /// </summary>
        public bool Login(string id, string pw, string certPw, int type, bool showCertErrDlg)
        {
            if (!_connected) { _lastError = "서버에 연결되어 있지 않습니다."; return false; }
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(pw))
            {
                // 서버 거부는 XM_LOGIN 으로 온다
                Post(() => OnLogin?.Invoke(this, new LoginEventArgs { Code = "8004", Message = "아이디 또는 비밀번호를 입력하십시오." }));
                return true;
            }
            Session = LsServer.Login(this, id, pw);
            if (Session == null) Post(() => OnLogin?.Invoke(this, new LoginEventArgs { Code = "8003", Message = "비밀번호가 맞지 않습니다." }));
            else Post(() => OnLogin?.Invoke(this, new LoginEventArgs { Code = "0000", Message = "로그인 성공" }));
            return true;
        }

        public IEnumerable<string> GetAccountList() => Session?.Accounts.Select(a => a.No) ?? Enumerable.Empty<string>();
        public string GetAccountName(string acct) => Session?.Accounts.FirstOrDefault(a => a.No == acct)?.Name ?? "";
        public void AdviseReal(string trCode, string key) { Session?.Advise(trCode, key); }
        public void UnadviseReal(string trCode, string key) { Session?.Unadvise(trCode, key); }

        /// <summary>서버 세션이 끊긴 것처럼 만든다 (XM_DISCONNECT).</summary>
        public void SimulateSessionLost() { _connected = false; LsServer.Logout(Session); Session = null; Post(() => OnDisconnected?.Invoke(this, EventArgs.Empty)); }

        internal void Post(Action a)
        {
            if (Context != null) Context.Post(_ => a(), null);
            else ThreadPool.QueueUserWorkItem(_ => a());
        }
        // 실시간은 받은 순서대로 스레드풀 한 줄로 (접수 → 체결 순서 보존)
        readonly ConcurrentQueue<Action> _real = new ConcurrentQueue<Action>();
        int _draining;
        internal void PostReal(Action a)
        {
            _real.Enqueue(a);
            if (Interlocked.CompareExchange(ref _draining, 1, 0) != 0) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                do { while (_real.TryDequeue(out var x)) { try { x(); } catch { } } Interlocked.Exchange(ref _draining, 0); }
                while (!_real.IsEmpty && Interlocked.CompareExchange(ref _draining, 1, 0) == 0);
            });
        }
        internal void RaiseData(ReceivePacket p, byte[] raw) => OnReceiveData?.Invoke(this, new ReceiveDataArgs { Packet = p, RawData = raw });
        internal void RaiseMessage(int reqId, string code, string msg, bool isError) => OnMessage?.Invoke(this, new MessageArgs { RequestID = reqId, MsgCode = code, Message = msg, IsError = isError });
        internal void RaiseRelease(int reqId) => OnReleaseData?.Invoke(this, reqId);
        internal void RaiseReal(string tr, string key, byte[] raw) => OnReceiveRealData?.Invoke(this, new RealDataArgs { TrCode = tr, Key = key, RawData = raw });
    }

    public class RawQuery
    {
        static readonly ConcurrentDictionary<int, RawQuery> _pending = new ConcurrentDictionary<int, RawQuery>();
        static int _lastReqId;

        readonly XingApiClient _client;
        readonly Dictionary<string, Dictionary<string, string>> _in = new Dictionary<string, Dictionary<string, string>>();
        ResLayout _layout;
        string _resFileName;
        int _latestReqId = -1;
        ReceivePacket _packet;
        byte[] _raw;

        public event Action<string> ReceiveData;
        public event Action<string, string, bool> ReceiveMessage;   // (code, msg, isError)

        public bool DropSupersededResponses { get; set; }
        /// <summary>마지막 응답의 연속 여부('Y'/'N').</summary>
        public byte ContFlag => _packet?.Cont ?? (byte)'N';

        public RawQuery(XingApiClient client) { _client = client; }

        public string ResFileName
        {
            get => _resFileName;
            set { _resFileName = value; _layout = ResParser.Load(value); }
        }

        /// <summary>
        /// occurs is ignored, so each field keeps one value per block, the last one set; in xingAPI
        /// the occurs index selects which record of an occurs input block gets the value.
        /// </summary>
        public void SetFieldData(string block, string field, int occurs, string value)
        {
            lock (_in)
            {
                if (!_in.TryGetValue(block, out var b)) _in[block] = b = new Dictionary<string, string>();
                b[field] = value ?? "";
            }
        }

        /// <summary>
        /// isNext is ignored, so every call is sent as a first request, unlike xingAPI, where a
        /// next request asks the server for the continuation of the previous reply.
        /// </summary>
        public int Request(bool isNext) => RequestService(_layout?.TrCode, null);

        /// <summary>서비스 요청(조건검색 등). data 는 쓰지 않는다 — 입력은 SetFieldData 로 채운 블록.</summary>
        public int RequestService(string tr, string data)
        {
            if (_layout == null || _client == null || !_client.IsConnected() || _client.Session == null) return -1;
            int reqId = Interlocked.Increment(ref _lastReqId);
            Dictionary<string, Dictionary<string, string>> input;
            lock (_in) input = _in.ToDictionary(k => k.Key, k => new Dictionary<string, string>(k.Value));
            _latestReqId = reqId;
            _pending[reqId] = this;
            LsServer.Request(_client, _resFileName, _layout, reqId, input);
            return reqId;
        }

        public static void DispatchResponse(ReceivePacket packet, byte[] raw)
        {
            if (packet == null || !_pending.TryGetValue(packet.RequestID, out var q)) return;
            if (q.DropSupersededResponses && packet.RequestID != q._latestReqId) return;
            q._packet = packet; q._raw = raw;
            q.ReceiveData?.Invoke(packet.TrCode);
        }
        public static void DispatchRelease(int reqId) { _pending.TryRemove(reqId, out _); }
        public static void DispatchMessage(int reqId, string code, string msg, bool isError)
        {
            if (_pending.TryGetValue(reqId, out var q)) q.ReceiveMessage?.Invoke(code, msg, isError);
        }

        public void Decompress(string block)
        {
            var p = _packet; if (p == null) return;
            int i = p.Blocks.FindIndex(b => b.Block == block);
            if (i < 0 || !p.Blocks[i].Compressed) return;
            var seg = p.Blocks[i];
            byte[] plain;
            using (var src = new MemoryStream(_raw, seg.Offset, seg.Length))
            using (var z = new DeflateStream(src, CompressionMode.Decompress))
            using (var dst = new MemoryStream()) { z.CopyTo(dst); plain = dst.ToArray(); }
            // 풀린 블록을 끝에 붙이고 그 자리를 가리키게 한다
            var raw = new byte[_raw.Length + plain.Length];
            Buffer.BlockCopy(_raw, 0, raw, 0, _raw.Length);
            Buffer.BlockCopy(plain, 0, raw, _raw.Length, plain.Length);
            p.Blocks[i] = (seg.Block, seg.Count, _raw.Length, plain.Length, false);
            _raw = raw;
        }

        public int GetBlockCount(string block)
        {
            var p = _packet; if (p == null) return 0;
            var seg = p.Blocks.FirstOrDefault(b => b.Block == block);
            return seg.Block == null || seg.Compressed ? 0 : seg.Count;
        }

        public string GetFieldData(string block, string field, int index)
        {
            var p = _packet; var def = _layout?.Blocks.FirstOrDefault(b => b.Name == block);
            if (p == null || def == null || !def.FieldMap.TryGetValue(field, out var f)) return "";
            var seg = p.Blocks.FirstOrDefault(b => b.Block == block);
            if (seg.Block == null || seg.Compressed || index < 0 || index >= seg.Count) return "";
            return RealDataHelper.Rs(_raw, seg.Offset + index * def.RecordSize + f.Offset, f.ByteSize);
        }
    }

    public class ResFieldDef { public string Name; public int ByteSize; public int Offset; }

    public class ResBlockDef
    {
        public string Name;
        public bool IsInput;
        public bool Occurs;
        public IList<ResFieldDef> Fields = new List<ResFieldDef>();
        public IDictionary<string, ResFieldDef> FieldMap = new Dictionary<string, ResFieldDef>();
        public int RecordSize;
    }

    public class ResLayout
    {
        public string TrCode;
        public List<ResBlockDef> Blocks = new List<ResBlockDef>();
        public IEnumerable<ResBlockDef> OutputBlocks => Blocks.Where(b => !b.IsInput);
    }

    /// <summary>
    /// .res 레이아웃 읽기. 형식(한 줄 하나): "TR 코드", "BLOCK 이름 input|output [occurs]", "필드이름 바이트수".
    /// '#' 이후는 주석.
    /// </summary>
    public static class ResParser
    {
        static readonly ConcurrentDictionary<string, ResLayout> _cache = new ConcurrentDictionary<string, ResLayout>();

        public static ResLayout Load(string resPath)
        {
            if (string.IsNullOrEmpty(resPath) || !File.Exists(resPath)) return null;
            return _cache.GetOrAdd(Path.GetFullPath(resPath), _ => Parse(File.ReadAllLines(resPath)));
        }

        static ResLayout Parse(string[] lines)
        {
            var layout = new ResLayout();
            ResBlockDef cur = null;
            foreach (string line in lines)
            {
                string[] w = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                if (w[0] == "TR") layout.TrCode = w[1];
                else if (w[0] == "BLOCK")
                {
                    cur = new ResBlockDef { Name = w[1], IsInput = w[2] == "input", Occurs = w.Length > 3 && w[3] == "occurs" };
                    layout.Blocks.Add(cur);
                }
                else if (cur != null)
                {
                    var f = new ResFieldDef { Name = w[0], ByteSize = int.Parse(w[1], CultureInfo.InvariantCulture), Offset = cur.RecordSize };
                    cur.Fields.Add(f); cur.FieldMap[f.Name] = f; cur.RecordSize += f.ByteSize;
                }
            }
            return layout;
        }
    }

    public static class RealDataHelper
    {
        /// <summary>고정길이 필드 문자열(UTF-8) — 뒤 공백/NUL 제거.</summary>
        public static string Rs(byte[] data, int offset, int length)
        {
            if (data == null || offset < 0 || offset >= data.Length) return "";
            length = Math.Min(length, data.Length - offset);
            return Encoding.UTF8.GetString(data, offset, length).TrimEnd(' ', '\0');
        }

        /// <summary>레코드 하나를 레이아웃대로 고정길이 바이트로 (withAttr: 필드마다 속성 바이트 1개 덧붙임 — 실시간 형식).</summary>
        public static byte[] Encode(ResBlockDef block, IDictionary<string, string> values, bool withAttr)
        {
            var buf = new byte[block.RecordSize + (withAttr ? block.Fields.Count : 0)];
            for (int i = 0; i < buf.Length; i++) buf[i] = (byte)' ';
            int pos = 0;
            foreach (var f in block.Fields)
            {
                if (values.TryGetValue(f.Name, out string v) && v != null)
                {
                    byte[] b = Encoding.UTF8.GetBytes(v);
                    Buffer.BlockCopy(b, 0, buf, pos, Math.Min(b.Length, f.ByteSize));
                }
                pos += f.ByteSize;
                if (withAttr) buf[pos++] = 0;
            }
            return buf;
        }
    }
}
