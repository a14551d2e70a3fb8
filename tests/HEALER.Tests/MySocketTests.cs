/*
 * Runs MySocket's client calls against a StandIn server that TestKit starts for each test, and
 * checks the finance rows, reasons and server daily and minute bars it returns against MarketData.
 * The constructor points GlobalSetting at the server's Healer port, and MySocket.Start must
 * succeed before any fact runs. Dispose stops the server and deletes its folder.
 */
using System;
using System.IO;
using System.Linq;
using HEALER;
using XingApiLib.StandIn;
using Xunit;

namespace HEALER.Tests
{
    /// <summary>MySocket against the stand-in server, started here on a free port over a copy of stubs/data/server.</summary>
    [Collection("MySocket")]
    public class MySocketTests : IDisposable
    {
        private readonly string _dir;
        private readonly StandInServer.StandIn _server;

        public MySocketTests()
        {
            GlobalValue.LoginId = "devaccount";
            _server = TestKit.StartStandIn(out _);
            // The folder holding the telegram log is the one Dispose later deletes recursively; a
            // failed delete is ignored.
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
        public void Finance_and_reasons_for_a_code()
        {
            var fin = MySocket.GetFinanceByShcode("000660");
            var y2023 = fin.Single(f => f.period == "2023.12");
            // The 2023.12 row is expected to have an operating value below zero and per as NaN
            // rather than a number.
            Assert.True(y2023.op < 0 && double.IsNaN(y2023.per));
            var reasons = MySocket.GetReasonViewFromServer("005930");
            var daily = MarketData.Daily("005930");
            // The HBM3E reason must be dated on the second-to-last daily bar: with 10 bars that is
            // index 8.
            Assert.Equal(daily[daily.Count - 2].Date, reasons.Single(r => r.sayoo.StartsWith("HBM3E")).mydate);
        }

        [Fact]
        public void Server_daily_and_minute_bars_are_loaded_into_jmDic()
        {
            // When AddJm yields null, the entry already in jmDic is used instead, so the test
            // works whether or not 196170 is already loaded.
            var jm = GlobalValue.AddJm("196170", "알테오젠", "2", "0", 160000, 208000, 112000) ?? GlobalValue.jmDic["196170"];
            ClassEbest.LoadServerDayAll();
            ClassEbest.LoadServerMinbarAll();
            // The server daily closes must equal MarketData's daily closes in the same order.
            Assert.Equal(MarketData.Daily("196170").Select(b => b.Close), jm.serverDayList.Select(b => b.종가));
            var bars = jm.Get분봉Snapshot();   // 원장은 지난 거래일 분봉도 보낸다: 시각과 무관하게 비지 않는다
            Assert.NotEmpty(bars);
            Assert.All(bars, b => Assert.Equal(MarketData.Minute("196170", b.시각.Date).Single(m => m.Date == b.시각).Close, b.종가));
        }
    }
}
