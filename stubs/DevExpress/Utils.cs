// Stand-in for DevExpress WinForms (DevExpress.Utils, .Utils.Menu, .Utils.Svg, .Data, .LookAndFeel, .Skins, .UserSkins).
// Maps: AppearanceObject -> font/colours applied to the owning WinForms control; ToolTipController -> System.Windows.Forms.ToolTip;
// DXPopupMenu/DXSubMenuItem/DXMenuItem -> ContextMenuStrip items; SvgImage -> no SVG renderer: Render draws a plain placeholder
// (a disc in the first fill colour of the SVG text); skins/look-and-feel -> do nothing (renderer only).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DevExpress.Utils
{
    public enum DefaultBoolean { True, False, Default }
    public enum HorzAlignment { Default, Near, Center, Far }
    /// <summary>
    /// Unlike DevExpress, whose VertAlignment also has Top, this stub has no Top member.
    /// </summary>
    public enum VertAlignment { Default, Center, Bottom }
    public enum FormatType { None, Numeric, DateTime, Custom }
    public enum EditorShowMode { Default, Click }
    /// <summary>
    /// DevExpress's ToolTipAnchor also has Object and Cursor; only Default exists in this stub.
    /// </summary>
    public enum ToolTipAnchor { Default }

    public partial class KeyShortcut
    {
        public KeyShortcut(Keys key) { Key = key; }
        public Keys Key { get; }
    }

    /// <summary>표시 형식: FormatString 은 "{0:#,0}" 꼴 또는 "#,0" 꼴 모두 받음.</summary>
    public partial class FormatInfo
    {
        public FormatType FormatType { get; set; }
        public string FormatString { get; set; } = "";
        public string Format(object v)
        {
            if (v == null || v is DBNull) return "";
            if (FormatType == FormatType.None || string.IsNullOrEmpty(FormatString)) return v.ToString();
            try
            {
                if (FormatString.Contains("{0")) return string.Format(FormatString, v);
                return v is IFormattable f ? f.ToString(FormatString, null) : v.ToString();
            }
            catch (FormatException) { return v.ToString(); }
        }
    }

    public partial class TextOptions
    {
        public HorzAlignment HAlignment { get; set; }
        public VertAlignment VAlignment { get; set; }
    }

    public partial class AppearanceOptions
    {
        public bool UseFont { get; set; }
        public bool UseForeColor { get; set; }
        public bool UseTextOptions { get; set; }
    }

    /// <summary>글꼴/색. 값이 바뀌면 Changed 로 알려 주인 컨트롤이 반영함.</summary>
    public partial class AppearanceObject
    {
        Font font; Color fore, back;
        public event EventHandler Changed;
        void Raise() => Changed?.Invoke(this, EventArgs.Empty);
        public Font Font { get => font; set { font = value; Options.UseFont = value != null; Raise(); } }
        public Color ForeColor { get => fore; set { fore = value; Raise(); } }
        public Color BackColor { get => back; set { back = value; Raise(); } }
        public AppearanceOptions Options { get; } = new AppearanceOptions();
        public TextOptions TextOptions { get; } = new TextOptions();

        /// <summary>설정된 값만 WinForms 컨트롤에 반영.</summary>
        internal void ApplyTo(Control c)
        {
            if (font != null) c.Font = font;
            if (!fore.IsEmpty) c.ForeColor = fore;
            if (!back.IsEmpty) c.BackColor = back;
        }
        internal static ContentAlignment Align(HorzAlignment h) =>
            h == HorzAlignment.Center ? ContentAlignment.MiddleCenter : h == HorzAlignment.Far ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft;
    }
    public partial class SerializableAppearanceObject : AppearanceObject { }

    /// <summary>컨트롤 단순 툴팁(ToolTip 속성)에 쓰는 공용 ToolTip.</summary>
    internal static class SimpleTips
    {
        static readonly ToolTip tip = new ToolTip();
        public static void Set(Control c, string text) => tip.SetToolTip(c, text);
    }

    public partial class ToolTipControlInfo
    {
        public ToolTipControlInfo(object obj, string text) { Object = obj; Text = text; }
        public ToolTipControlInfo(object obj, string text, string title) : this(obj, text) { Title = title; }
        public object Object { get; set; }
        public string Text { get; set; }
        public string Title { get; set; }
    }

    public partial class ToolTipControllerGetActiveObjectInfoEventArgs : EventArgs
    {
        public ToolTipControllerGetActiveObjectInfoEventArgs(Control control, Point pt) { SelectedControl = control; ControlMousePosition = pt; }
        public Control SelectedControl { get; }
        public Point ControlMousePosition { get; }
        public ToolTipControlInfo Info { get; set; }
    }
    public delegate void ToolTipControllerGetActiveObjectInfoEventHandler(object sender, ToolTipControllerGetActiveObjectInfoEventArgs e);

    /// <summary>
    /// 붙은 컨트롤 위에서 마우스가 움직이면 GetActiveObjectInfo 를 올리고, 처리기가 Info 를 채우면
    /// 그 내용(Object 가 제목, Text 가 본문)을 ToolTip 으로 띄움. 같은 Object 면 다시 띄우지 않음.
    /// </summary>
    public partial class ToolTipController : Component
    {
        readonly ToolTip tip = new ToolTip();
        readonly Dictionary<Control, object> shown = new Dictionary<Control, object>();
        public ToolTipController() { }
        public ToolTipController(IContainer container) { container?.Add(this); }
        public event ToolTipControllerGetActiveObjectInfoEventHandler GetActiveObjectInfo;
        public int AutoPopDelay { get => tip.AutoPopDelay; set => tip.AutoPopDelay = value; }

        /// <summary>control 위 마우스 이동을 감시(보고 대상=owner, 좌표=owner 기준).</summary>
        internal void Attach(Control owner, Control surface)
        {
            surface.MouseMove += (s, e) =>
            {
                var a = new ToolTipControllerGetActiveObjectInfoEventArgs(owner, owner.PointToClient(surface.PointToScreen(e.Location)));
                GetActiveObjectInfo?.Invoke(this, a);
                shown.TryGetValue(surface, out object last);
                if (a.Info == null) { if (last != null) { tip.Hide(surface); shown[surface] = null; } return; }
                if (Equals(last, a.Info.Object)) return;
                shown[surface] = a.Info.Object;
                tip.ToolTipTitle = a.Info.Title ?? a.Info.Object?.ToString() ?? "";
                tip.Show(a.Info.Text ?? "", surface, e.X + 12, e.Y + 18, tip.AutoPopDelay > 0 ? tip.AutoPopDelay : 5000);
            };
            surface.MouseLeave += (s, e) => { tip.Hide(surface); shown[surface] = null; };
        }
        protected override void Dispose(bool disposing) { if (disposing) tip.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>폼 기본 툴팁 관리자(DefaultToolTipController): 속성만 보관.</summary>
    public partial class DefaultToolTipController : Component
    {
        public DefaultToolTipController() { }
        public DefaultToolTipController(IContainer container) { container?.Add(this); }
    }
}

namespace DevExpress.Utils.Menu
{
    public partial class DXMenuItemCollection : List<DXMenuItem> { }

    public partial class DXMenuItem
    {
        public DXMenuItem() { }
        public DXMenuItem(string caption) { Caption = caption; }
        public DXMenuItem(string caption, EventHandler click) : this(caption) { if (click != null) Click += click; }
        public string Caption { get; set; }
        public object Tag { get; set; }
        public Image Image { get; set; }
        public bool BeginGroup { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public event EventHandler Click;

        /// <summary>ContextMenuStrip 항목으로 바꿈(클릭 시 sender 는 이 DXMenuItem).</summary>
        internal virtual ToolStripItem ToToolStrip()
        {
            var t = new ToolStripMenuItem(Caption, Image) { Enabled = Enabled };
            t.Click += (s, e) => Click?.Invoke(this, e);
            return t;
        }
    }

    public partial class DXSubMenuItem : DXMenuItem
    {
        public DXSubMenuItem() { }
        public DXSubMenuItem(string caption) : base(caption) { }
        public DXMenuItemCollection Items { get; } = new DXMenuItemCollection();
        internal override ToolStripItem ToToolStrip()
        {
            var t = new ToolStripMenuItem(Caption, Image) { Enabled = Enabled };
            AddItems(t.DropDownItems, Items);
            return t;
        }
        internal static void AddItems(ToolStripItemCollection dst, IEnumerable<DXMenuItem> src)
        {
            foreach (var it in src)
            {
                if (!it.Visible) continue;
                if (it.BeginGroup && dst.Count > 0) dst.Add(new ToolStripSeparator());
                dst.Add(it.ToToolStrip());
            }
        }
    }

    /// <summary>팝업 메뉴: ShowPopup(control, pt) 로 ContextMenuStrip 을 띄움.</summary>
    public partial class DXPopupMenu : DXSubMenuItem
    {
        public DXPopupMenu() { }
        public void ShowPopup(Control control, Point pt)
        {
            if (control == null || Items.Count == 0) return;
            var cms = new ContextMenuStrip();
            AddItems(cms.Items, Items);
            cms.Closed += (s, e) => control.BeginInvoke(new MethodInvoker(cms.Dispose));
            cms.Show(control, pt);
        }
    }
}

namespace DevExpress.Utils.Svg
{
    /// <summary>SVG 원문만 보관. 이 stand-in 에는 SVG 렌더러가 없음.</summary>
    public partial class SvgImage
    {
        internal string Xml;
        public static SvgImage FromStream(Stream stream)
        {
            using (var r = new StreamReader(stream)) return new SvgImage { Xml = r.ReadToEnd() };
        }
    }

    public static partial class SvgImageExtension
    {
        /// <summary>SVG 를 그리지 않고 자리표시 그림(첫 fill 색의 원)을 만듦.</summary>
        public static Image Render(this SvgImage svg, Size size)
        {
            var bmp = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height));
            var m = Regex.Match(svg?.Xml ?? "", @"fill\s*:\s*(#[0-9A-Fa-f]{6})");
            Color c = m.Success ? ColorTranslator.FromHtml(m.Groups[1].Value) : Color.Gray;
            using (var g = Graphics.FromImage(bmp))
            using (var b = new SolidBrush(c))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.FillEllipse(b, 1, 1, bmp.Width - 3, bmp.Height - 3);
            }
            return bmp;
        }
    }
}

namespace DevExpress.Data
{
    public enum ColumnSortOrder { None, Ascending, Descending }
}

namespace DevExpress.Data.Filtering
{
    public enum FilterCondition { Default, Contains }
    /// <summary>필터 식의 바탕 형(using static 대상). 이 stand-in 은 식을 만들지 않음.</summary>
    public abstract partial class CriteriaOperator { }
}

namespace DevExpress.LookAndFeel
{
    /// <summary>스킨은 그리기 전용: 아무 것도 하지 않음.</summary>
    public partial class UserLookAndFeel
    {
        public static UserLookAndFeel Default { get; } = new UserLookAndFeel();
        public string SkinName { get; private set; }
        /// <summary>
        /// DevExpress applies the named skin to controls using the default look-and-feel. This stub
        /// only records the name, so nothing is repainted.
        /// </summary>
        public void SetSkinStyle(string skinName) { SkinName = skinName; }
    }
}

namespace DevExpress.Skins
{
    public static partial class SkinManager
    {
        /// <summary>
        /// Empty here; in DevExpress this lets forms draw skinned title bars and borders.
        /// </summary>
        public static void EnableFormSkins() { }
        public static void EnableMdiFormSkins() { }
    }
}

namespace DevExpress.UserSkins
{
    public static partial class BonusSkins
    {
        /// <summary>
        /// Empty here; in DevExpress this registers the bonus skins so their names can be passed to
        /// SetSkinStyle.
        /// </summary>
        public static void Register() { }
    }
}
