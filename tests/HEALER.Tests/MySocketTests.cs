using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using HEALER;
using StandInServer;
using XingApiLib.StandIn;
using Xunit;

namespace HEALER.Tests
{
    /// <summary>MySocket against the stand-in server, started here on a free port over a copy of stubs/data/server.</summary>
    [Collection("MySocket")]
    public class MySocketTests : IDisposable
    {
        private string _dir;
        private StandIn _server;

        public MySocketTests()
        {
            GlobalValue.LoginId = "devaccount";
            StartServerAndClient();
        }

        private void StartServerAndClient()
        {
            _server = TestKit.StartStandIn(out _, _dir);
            _dir = Path.GetDirectoryName(_server.TelegramLog);
            GlobalSetting.ServerHost = "127.0.0.1";
            GlobalSetting.ServerPort = _server.Healer.Port;
            Assert.True(MySocket.Start());
        }

        public void Dispose()
        {
            _server.Stop();
            try { Directory.Delete(_dir, true); } catch { }
        }

        [Fact]
        public void Themes_and_a_themes_stocks()
        {
            Assert.True(GlobalCurrent.초기로딩완료);
            int semi = MySocket.ServerThema.Single(t => t.themaName == "반도체").id;
            var jm = MySocket.GetThemaJmFromServer(semi);
            Assert.Equal(new[] { "005930", "000660" }, jm.Select(j => j.shcode));
            Assert.Equal("삼성전자", jm[0].jmname);
            Assert.Empty(MySocket.GetThemaJmFromServer(999));

            var sam = GlobalValue.AddJm("005930", "삼성전자", "1", "0", 70000, 91000, 49000) ?? GlobalValue.jmDic["005930"];
            sam.현재가 = 70000;
            Assert.True(MySocket.Start());
            Assert.Equal(5969782550, sam.상장주식수);
            Assert.Equal(5969782550 * 70000.0, sam.시가총액);
        }

        [Fact]
        public void Bookmark_groups_and_stocks_persist_across_a_reconnect()
        {
            int uid = MySocket.GetUseridInt();
            var js = new JavaScriptSerializer();
            var added = js.Deserialize<SBookmarkParent>(js.Serialize(MySocket.Server.SendRequest("SAVE_BOOKMARK_PARENT",
                new Dictionary<string, object> { { "useridint", uid }, { "groupName", "새그룹" }, { "soonsu", -1 } }).data));
            Assert.True(added.ID > 0);
            Assert.Equal("OK", MySocket.Server.SendRequest("UPDATE_BOOKMARK_PARENT",
                new Dictionary<string, object> { { "ID", added.ID }, { "groupName", "바뀐그룹" }, { "soonsu", added.soonsu } }).result);
            var child = js.Deserialize<SBookmarkChild>(js.Serialize(MySocket.Server.SendRequest("SAVE_BOOKMARK_CHILD",
                new Dictionary<string, object> { { "useridint", uid }, { "bookmarkPid", added.ID }, { "shcode", "086520" }, { "soonsu", -1 } }).data));
            int oldGroup = MySocket.ServerBookmarkParents.Single(p => p.groupName == "단기").ID;
            MySocket.Server.SendRequest("DELETE_BOOKMARK_PARENT", new Dictionary<string, object> { { "ID", oldGroup } });
            int oldChild = MySocket.ServerBookmarkChildren.Single(c => c.shcode == "247540").ID;
            MySocket.Server.SendRequest("DELETE_BOOKMARK_CHILD", new Dictionary<string, object> { { "id", oldChild } });

            _server.Stop();
            StartServerAndClient();

            Assert.Equal(new[] { "관심1", "바뀐그룹" }, MySocket.ServerBookmarkParents.Select(p => p.groupName));
            Assert.Equal(new[] { "005930", "086520" }, MySocket.ServerBookmarkChildren.Select(c => c.shcode).OrderBy(c => c));
            Assert.Equal(added.ID, MySocket.ServerBookmarkChildren.Single(c => c.ID == child.ID).bookmarkPid);
        }

        [Fact]
        public void Lines_and_diagonals_are_saved_and_pushed_to_the_other_client()
        {
            using (var other = new TcpClient("127.0.0.1", _server.Healer.Port))
            {
                var otherIn = new StreamReader(other.GetStream(), Encoding.UTF8);
                var otherOut = new StreamWriter(other.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
                otherOut.Write("{\"id\":1,\"cmd\":\"GET_THEMA\"}\n");
                otherIn.ReadLine();   // 서버가 이 연결을 받았다
                int gid = MySocket.GetUserGroupid();
                var lines = MySocket.GetLineGroupShcode(gid, "005930");
                Assert.Equal(2, lines.Rows.Count);
                lines.Rows.Add(gid, "005930", 80000, "일");
                lines.Rows[0].Delete();
                Assert.True(MySocket.SaveLines(lines));
                Assert.Equal(new[] { 75000, 80000 }, MySocket.GetLineGroupShcode(gid, "005930").Rows.Cast<System.Data.DataRow>().Select(r => (int)r["value"]));

                var d = new DiagonalItem { GroupId = gid, Shcode = "005930", Joogi = "일", Date1 = new DateTime(2025, 1, 2), Price1 = 70000, Date2 = new DateTime(2025, 2, 3), Price2 = 72000, Color = -65536, Thickness = 2 };
                d.Id = MySocket.InsertDiagonal(d);
                d.Price2 = 73000;
                MySocket.UpdateDiagonal(d);
                Assert.Equal(73000, MySocket.GetDiagonals(gid, "005930", "일").Single().Price2);
                MySocket.DeleteDiagonal(d.Id, gid, "005930");
                Assert.Empty(MySocket.GetDiagonals(gid, "005930", "일"));
                for (int i = 0; i < 4; i++)
                    Assert.Contains("\"LINE_NOTIFY\"", otherIn.ReadLine());

                var seen = new ManualResetEventSlim();
                Action<int, string> h = (g, code) => { if (g == gid && code == "005930") seen.Set(); };
                MySocket.OnLineNotify += h;
                try
                {
                    otherOut.Write("{\"id\":2,\"cmd\":\"DELETE_ALL_LINES\",\"args\":{\"groupid\":" + gid + ",\"shcode\":\"005930\"}}\n");
                    Assert.True(seen.Wait(5000));
                }
                finally { MySocket.OnLineNotify -= h; }
                Assert.Equal(0, MySocket.GetLineGroupShcode(gid, "005930").Rows.Count);
            }
        }

        [Fact]
        public void Finance_and_reasons_for_a_code()
        {
            var fin = MySocket.GetFinanceByShcode("000660");
            var y2023 = fin.Single(f => f.period == "2023.12");
            Assert.True(y2023.op < 0 && double.IsNaN(y2023.per));
            var reasons = MySocket.GetReasonViewFromServer("005930");
            var daily = MarketData.Daily("005930");
            Assert.Equal(daily[daily.Count - 2].Date, reasons.Single(r => r.sayoo.StartsWith("HBM3E")).mydate);
        }

        [Fact]
        public void Server_daily_and_minute_bars_are_loaded_into_jmDic()
        {
            var jm = GlobalValue.AddJm("196170", "알테오젠", "2", "0", 160000, 208000, 112000) ?? GlobalValue.jmDic["196170"];
            int minutes = MarketData.Minute("196170").Count;
            ClassEbest.LoadServerDayAll();
            ClassEbest.LoadServerMinbarAll();
            Assert.Equal(MarketData.Daily("196170").Select(b => b.Close), jm.serverDayList.Select(b => b.종가));
            Assert.True(jm.Get분봉Snapshot().Count >= minutes);
        }

        [Fact]
        public void A_command_with_an_unknown_group_id_is_refused_with_its_message()
        {
            var resp = MySocket.Server.SendRequest("SAVE_BOOKMARK_CHILD", new Dictionary<string, object>
                { { "useridint", MySocket.GetUseridInt() }, { "bookmarkPid", 9999 }, { "shcode", "005930" }, { "soonsu", -1 } });
            Assert.Equal("ERR", resp.result);
            Assert.Null(resp.data);
            Assert.Equal("알 수 없는 북마크 그룹 id: 9999", resp.msg);
        }
    }
}
