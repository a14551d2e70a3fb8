// Stand-in for DevExpress WinForms bars (DevExpress.XtraBars.ToastNotifications, DevExpress.XtraBars.Navigation).
// Maps: ToastNotificationsManager → a small borderless topmost window at the bottom-right of the screen that shows the
// notification's header/body without taking focus and closes itself after a few seconds; TabPane → TabControl,
// TabNavigationPage → TabPage (Caption = tab text).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DevExpress.XtraBars.ToastNotifications
{
    public enum ToastNotificationTemplate { Text01 }

    public interface IToastNotificationProperties
    {
        object ID { get; set; }
        string Header { get; set; }
        string Body { get; set; }
        string Body2 { get; set; }
        Image Image { get; set; }
        ToastNotificationTemplate Template { get; set; }
    }

    public partial class ToastNotification : IToastNotificationProperties
    {
        public ToastNotification() { }
        public ToastNotification(object id, Image image, string header, string body, string body2, ToastNotificationTemplate template)
        { ID = id; Image = image; Header = header; Body = body; Body2 = body2; Template = template; }
        public object ID { get; set; }
        public string Header { get; set; }
        public string Body { get; set; }
        public string Body2 { get; set; }
        public Image Image { get; set; }
        public ToastNotificationTemplate Template { get; set; }
    }

    public partial class ToastNotificationCollection : List<IToastNotificationProperties> { }

    public partial class ToastNotificationsManager : Component
    {
        public ToastNotificationsManager() { }
        public ToastNotificationsManager(IContainer container) { container?.Add(this); }
        public ToastNotificationCollection Notifications { get; } = new ToastNotificationCollection();
        /// <summary>
        /// ApplicationId is only stored and the popup window never reads it, whereas DevExpress
        /// uses it to raise native Windows toast notifications.
        /// </summary>
        public string ApplicationId { get; set; }
        /// <summary>표시 시간(ms).</summary>
        public int Duration { get; set; } = 3000;

        public void ShowNotification(IToastNotificationProperties n)
        {
            if (n == null) return;
            new ToastWindow(n, Duration).Show();
        }
        public void ShowNotification(object id)
        {
            foreach (var n in Notifications) if (Equals(n.ID, id)) { ShowNotification(n); return; }
        }

        sealed class ToastWindow : Form
        {
            public ToastWindow(IToastNotificationProperties n, int ms)
            {
                FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
                StartPosition = FormStartPosition.Manual; BackColor = Color.FromArgb(45, 45, 48); ForeColor = Color.White;
                Size = new Size(320, 80); Padding = new Padding(10);
                var lbl = new Label { Dock = DockStyle.Fill, Font = new Font(Font.FontFamily, 9.5f), Text = string.Join(Environment.NewLine, new[] { n.Header, n.Body, n.Body2 }.Where(x => !string.IsNullOrEmpty(x))) };
                var head = new Label { Dock = DockStyle.Top, Height = 20, Font = new Font(Font.FontFamily, 10f, FontStyle.Bold), Text = n.Header ?? "" };
                if (!string.IsNullOrEmpty(n.Header)) lbl.Text = string.Join(Environment.NewLine, new[] { n.Body, n.Body2 }.Where(x => !string.IsNullOrEmpty(x)));
                Controls.Add(lbl); Controls.Add(head);
                var wa = Screen.PrimaryScreen.WorkingArea;
                Location = new Point(wa.Right - Width - 12, wa.Bottom - Height - 12);
                var t = new Timer { Interval = Math.Max(500, ms) };
                t.Tick += (s, e) => { t.Dispose(); Close(); };
                t.Start();
                lbl.Click += (s, e) => Close(); head.Click += (s, e) => Close();
            }
            protected override bool ShowWithoutActivation => true;
            protected override void OnFormClosed(FormClosedEventArgs e) { base.OnFormClosed(e); Dispose(); }
        }
    }
}

namespace DevExpress.XtraBars.Navigation
{
    public partial class NavigationPageBase : TabPage
    {
        public string Caption { get => Text; set => Text = value; }
    }
    public partial class TabNavigationPage : NavigationPageBase { }

    public partial class NavigationPageCollection
    {
        readonly TabPane owner;
        internal NavigationPageCollection(TabPane owner) { this.owner = owner; }
        public void Add(NavigationPageBase page) { if (!owner.TabPages.Contains(page)) owner.TabPages.Add(page); }
    }

    public partial class TabPane : TabControl
    {
        public TabPane() { Pages = new NavigationPageCollection(this); }
        public NavigationPageCollection Pages { get; }
        public NavigationPageBase SelectedPage { get => SelectedTab as NavigationPageBase; set { if (value != null && TabPages.Contains(value)) SelectedTab = value; } }
    }
}
