using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using HEALER;
using Xunit;

// LS 대역 세션을 쓰는 시험들과 같은 UI 스레드·모음에서 돈다 (로그인 창의 로그인 = 재로그인)
[Collection("LS")]
public class ShellTests
{
    readonly LsFixture fx;
    public ShellTests(LsFixture fx) { this.fx = fx; }

    // 로그인 창 → ClassEbest → XingApiLib 대역: 빈 비밀번호는 대역의 문구로 거부되고 창은 남으며, 다음 올바른 로그인은 OK 로 닫는다
    [Fact]
    public void Login_EmptyPasswordRefusedThenGoodLoginClosesOk()
    {
        DialogResult r = DialogResult.None;
        var boxes = new List<string>();
        bool refusedStayedOpen = false;
        fx.Ui(() =>
        {
            var f = new FrmLSLogin();
            Control C(string name) => f.Controls.Find(name, true)[0];
            int ticks = 0;
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // ClassEbest 가 띄운 실패 상자(Mono MessageBoxForm)의 제목을 적고 닫는다
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(x => x.GetType().Name == "MessageBoxForm").ToList())
                {
                    boxes.Add(box.Text);
                    box.Close();
                }
                if (!refusedStayedOpen && boxes.Count > 0 && C("btnLogin").Enabled && f.Visible)
                {
                    refusedStayedOpen = true;
                    C("txtPw").Text = "pw";
                    ((Button)C("btnLogin")).PerformClick();
                }
                if (++ticks > 300) f.Close();
            };
            f.Shown += (s, e) =>
            {
                C("txtId").Text = "tester";
                timer.Start();
                ((Button)C("btnLogin")).PerformClick();
            };
            r = f.ShowDialog();
            timer.Stop();
        });

        Assert.True(refusedStayedOpen);
        Assert.Equal("LS증권 로그인", boxes[0]);
        Assert.Equal(DialogResult.OK, r);
        Assert.Equal("tester", GlobalValue.LoginId);
    }

    // 로그인 뒤 메인 창(Program.Main 처럼 new FrmMain()): 패널들이 서고, 모달 계좌 선택 창에 비밀번호를 넣고 확인하면
    // 그 계좌의 예수금·잔고·미체결이 Boyoo 에 들어오고 장부 게이트(장부준비완료)가 열린다
    [Fact]
    public void MainWindow_AccountSelectFillsLedger()
    {
        var server = TestKit.StartStandIn(out _);
        GlobalSetting.ServerHost = "127.0.0.1"; GlobalSetting.ServerPort = server.Healer.Port;
        GlobalValue.LoginId = "healer2";   // 대역 서버 사용자 (devaccount 는 룰북 창까지 연다)
        JM jm = GlobalValue.jmDic["005380"];   // 체결되지 않을 지정가 매수 하나 = 미체결
        fx.Ui(() => MaemaeTime.주문전송해야함("", "KRX", jm, 신정취.신규주문, 1, (long)jm.하한가, "2", "00", ""));
        LsFixture.Wait(() => Boyoo.ArrayNone.Take(Boyoo.CntNone).Any(n => n.종목코드 == "005380"));
        string no = Boyoo.ArrayNone.Take(Boyoo.CntNone).First(n => n.종목코드 == "005380").주문번호;
        Boyoo.Cash = 0;
        TradingOperation.장부준비완료 = false;
        FrmMain main = null; bool ready = false;
        fx.Ui(() =>
        {
            main = new FrmMain();
            main.thisReady += r => ready = r;
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var dlg = Application.OpenForms.OfType<FrmAccountSelect>().FirstOrDefault(d => d.Visible);
                if (dlg == null) return;
                timer.Dispose();
                dlg.Controls.OfType<TextBox>().Single().Text = "0000";
                dlg.Controls.OfType<Button>().Single(b => b.Text == "확인").PerformClick();
            };
            timer.Start();
            main.Show();   // Shown → thisReady, TradingOperation.Init, FrmAccountSelect(모달)
        });
        LsFixture.Wait(() => TradingOperation.장부준비완료);
        fx.Ui(() => main.Hide());   // 닫으면(FormClosed) LS 세션을 끊는다 — 같은 모음의 시험들을 위해 숨기기만
        server.Stop();

        IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
        var kinds = All(main).Select(c => c.GetType()).ToList();
        Assert.True(ready);
        Assert.Contains(typeof(ucChartNew), kinds); Assert.Contains(typeof(ucChoochool), kinds);
        Assert.Contains(typeof(ucThema), kinds); Assert.Contains(typeof(ucBookmark), kinds);
        Assert.Equal(fx.Acct, TradingOperation.매매설정로드계좌);
        Assert.True(Boyoo.Cash > 0);
        Assert.True(Boyoo.보유찾기(fx.Acct, "005930").보유수량 >= 10);
        Assert.NotNull(Boyoo.미체결찾기(fx.Acct, no));
    }

    // 프로그램 시작(Program.Main, 런타임이 하듯 어셈블리 실행): 로그인 창의 메시지 루프에서 난 미처리 예외는 크래시 로그
    // (C:\Healer\crash_log.txt, 작업 폴더 기준)에 남고 오류 상자가 뜬다 (Mono 에서는 ShowDialog 밖으로 나와 Main 의 catch 가 받는다)
    [Fact]
    public void Main_logs_an_unhandled_UI_exception()
    {
        string tag = "시험 예외 " + Guid.NewGuid().ToString("N");
        string box = null;
        var main = new Thread(() => AppDomain.CurrentDomain.ExecuteAssembly(typeof(Program).Assembly.Location));
        main.SetApartmentState(ApartmentState.STA);
        main.Start();
        Form Open(string type) => Application.OpenForms.Cast<Form>().ToList().FirstOrDefault(f => f.GetType().Name == type && f.Visible);
        LsFixture.Wait(() => Open("FrmLSLogin") != null);
        Open("FrmLSLogin").BeginInvoke(new Action(() =>   // 그 창의 메시지 루프에서 도는 타이머 처리기가 던진다
        {
            var t = new Timer { Interval = 10 };
            t.Tick += (s, e) => { t.Dispose(); throw new InvalidOperationException(tag); };
            t.Start();
        }));
        LsFixture.Wait(() => Open("MessageBoxForm") != null);
        var b = Open("MessageBoxForm");
        b.BeginInvoke(new Action(() => { box = b.Text; b.Close(); }));
        Assert.True(main.Join(15000));
        Assert.Contains("InvalidOperationException: " + tag, File.ReadAllText(@"C:\Healer\crash_log.txt"));
        Assert.StartsWith("HEALER ", box);
    }

    // 메인 창 제 크기(1600×900, devaccount): 차트 도구줄과 레이더 조작줄(오늘·분봉·TEST)의 컨트롤이 모두 제 패널 안에 들고,
    // 북마크의 그룹 종목·잔고·미체결 표는 머리줄 아래 몇 줄이 보일 높이다
    [Fact]
    public void MainWindow_OwnSize_PanelControlsInside()
    {
        var server = TestKit.StartStandIn(out _);
        GlobalSetting.ServerHost = "127.0.0.1"; GlobalSetting.ServerPort = server.Healer.Port;
        GlobalValue.LoginId = "devaccount";
        var clipped = new List<string>();
        LsFixture.Wait(() => GlobalValue.jmDic["005930"].거래대금 > 0);   // 로그인 뒤 t8407 이 정보 줄의 거래량·대금을 채운다
        fx.Ui(() =>
        {
            var main = new FrmMain();
            Control F(string name) => main.Controls.Find(name, true)[0];
            // 컨트롤과 그 위 부모들이 저마다 제 부모의 안쪽에 다 들면 화면에 다 보인다
            bool Inside(Control c) => c.Parent == main || c.Parent.ClientRectangle.Contains(c.Bounds) && Inside(c.Parent);
            var tabs = (TabControl)F("tabPane1");
            _ = tabs.Handle; tabs.SelectedTab = (TabPage)F("panelTopMin").Parent;   // 분봉 탭은 만들어 골라야 배치된다
            foreach (string panel in new[] { "pnlTop1", "panelTop", "panelTopMin", "panelTopTest" })
                clipped.AddRange(F(panel).Controls.Cast<Control>().Where(c => !Inside(c)).Select(c => c.Name));
            clipped.AddRange(new[] { "gridControlChild", "gridControlHaveMini", "gridControlNoneMini" }.Where(n => !Inside(F(n)) || F(n).Height < 60));
            GlobalCurrent.종목선정("005930");                  // 차트 위 종목 정보 줄: 줄마다 제 폭 안에
            var info = F("pnlTop2").Controls.OfType<ucJmInfor>().Single().Controls[0];
            Assert.Contains("증거금 ", info.Text);
            clipped.AddRange(Regex.Split(info.Text, "<br>").Where(l => TextRenderer.MeasureText(Regex.Replace(l, "<[^>]*>", ""), info.Font).Width > info.Width));
            main.Dispose();
        });
        server.Stop();
        Assert.Empty(clipped);
    }
}
