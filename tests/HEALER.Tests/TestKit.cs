using System;
using System.IO;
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
    public static StandInServer.StandIn StartStandIn(out string httpBase, string dir = null)
    {
        if (dir == null)
        {
            dir = Path.Combine(Path.GetTempPath(), "healer-standin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string f in Directory.GetFiles(RepoDir(Path.Combine("stubs", "data", "server")))) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        }
        int http = FreePort();
        httpBase = "http://127.0.0.1:" + http;
        return StandInServer.StandIn.Start(dir, FreePort(), http);
    }
}
