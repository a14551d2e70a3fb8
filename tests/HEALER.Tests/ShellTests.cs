using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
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
                // ClassEbest 가 띄운 실패 상자(Mono MessageBoxForm)를 읽고 닫는다
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(x => x.GetType().Name == "MessageBoxForm").ToList())
                {
                    boxes.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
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
        Assert.Contains("아이디 또는 비밀번호를 입력하십시오.", boxes[0]);
        Assert.Equal(DialogResult.OK, r);
        Assert.Equal("tester", GlobalValue.LoginId);
    }
}
