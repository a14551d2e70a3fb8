using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;

// 여러 시험 클래스가 같이 쓰는 준비: 빈 포트, 저장소 폴더, 자료 복사본 위의 대역 서버(HEALER 서버 + 텔레그램/딥시크 HTTP)
static class TestKit
{
    public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

    /// <summary>저장소 안의 폴더(예: stubs/res) — 빌드 출력에서 위로 찾아 올라간다.</summary>
    public static string RepoDir(string sub)
    {
        var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(d.FullName, sub))) d = d.Parent;
        return Path.Combine(d.FullName, sub);
    }

    /// <summary>stubs/data/server 의 임시 복사본 위에서 대역 서버를 빈 포트로 띄운다. httpBase = 텔레그램/딥시크 주소.</summary>
    public static StandInServer.StandIn StartStandIn(out string httpBase)
    {
        string dir = Path.Combine(Path.GetTempPath(), "healer-standin-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        foreach (string f in Directory.GetFiles(RepoDir(Path.Combine("stubs", "data", "server")))) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        int http = FreePort(), healer;
        do healer = FreePort(); while (healer == http);   // 놓은 포트를 다시 받을 수 있다
        httpBase = "http://127.0.0.1:" + http;
        return StandInServer.StandIn.Start(dir, healer, http);
    }
}

// 컨트롤을 사용자가 하듯 움직인다: 창 메시지를 컨트롤의 WndProc 로 보내 그 컨트롤의 이벤트(디자이너가 건 처리기)가 돈다
static class Input
{
    public const int Down = 0x201, Up = 0x202, Dbl = 0x203, RDown = 0x204, Move = 0x200, Wheel = 0x20A, Key = 0x100;
    public static void Send(Control c, int msg, int x = 0, int y = 0, int w = 0)
    {
        if (msg == Wheel) { var s = c.PointToScreen(new System.Drawing.Point(x, y)); (x, y) = (s.X, s.Y); }
        var m = Message.Create(c.Handle, msg, (IntPtr)w, (IntPtr)((y << 16) | (x & 0xffff)));
        c.WindowTarget.OnMessage(ref m);
    }
    public static void Click(Control c, int x, int y, bool right = false) { Send(c, right ? RDown : Down, x, y, right ? 2 : 1); if (!right) Send(c, Up, x, y); }
    public static void Drag(Control c, int x0, int y0, int x1, int y1) { Send(c, Down, x0, y0, 1); Send(c, Move, x1, y1, 1); Send(c, Up, x1, y1); }
    public static void Wheel120(Control c, int x = 100, int y = 100) => Send(c, Wheel, x, y, 120 << 16);
    public static void Enter(Control c) => Send(c, Key, w: 13);
    public static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
    public static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true)[0];

    // 이 스레드에서 메시지를 받은 컨트롤들(Controls 에 드러나지 않는 팝업 메뉴·내부 영역까지)
    class Watch : IMessageFilter
    {
        public readonly List<Control> Seen = new List<Control>();
        readonly HashSet<Control> _set = new HashSet<Control>();
        public bool PreFilterMessage(ref Message m) { var c = Control.FromHandle(m.HWnd); if (c != null && _set.Add(c)) Seen.Add(c); return false; }
    }
    [ThreadStatic] static Watch _watch;
    public static void WatchMenus() { if (_watch == null) Application.AddMessageFilter(_watch = new Watch()); }
    /// <summary>방금 뜬 팝업 메뉴(마지막으로 보이는 것)</summary>
    public static ContextMenuStrip OpenMenu()
    {
        for (int i = 0; i < 50 && !_watch.Seen.OfType<ContextMenuStrip>().Any(s => s.Visible); i++) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
        return _watch.Seen.OfType<ContextMenuStrip>().Last(s => s.Visible);
    }
    /// <summary>컨트롤 안에서 마우스를 받는 가장 큰 내부 영역(예: Mono ListView 의 항목 영역)</summary>
    public static Control Inner(Control c) => _watch.Seen.Where(x => x.Parent == c).OrderBy(x => -x.Height).First();
}
