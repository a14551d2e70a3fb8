// Stand-in for DevExpress WinForms editors (DevExpress.XtraEditors, .XtraEditors.Controls, .XtraEditors.Repository).
// Each editor is the nearest plain WinForms control: XtraForm→Form, XtraUserControl→UserControl, SimpleButton→Button,
// CheckButton→CheckBox with button look, CheckEdit→CheckBox, TextEdit→TextBox, MemoEdit→multiline TextBox,
// SpinEdit→NumericUpDown, ComboBoxEdit→ComboBox, DateEdit→DateTimePicker, ToggleSwitch→CheckBox (IsOn), ColorEdit→button
// that opens a ColorDialog, LabelControl→Label (simple <color=..> markup when AllowHtmlString), PanelControl→Panel, SidePanel→Panel with a drag edge,
// GroupControl→GroupBox, SplitContainerControl→SplitContainer, ListBoxControl→ListBox, HScrollBar→HScrollBar,
// XtraMessageBox→MessageBox. Properties (RepositoryItem*) hold the editor settings and push them onto the control.
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors
{
    public partial class XtraForm : Form { }
    public partial class XtraUserControl : UserControl { }

    public static partial class XtraMessageBox
    {
        public static DialogResult Show(string text) => MessageBox.Show(text);
        public static DialogResult Show(string text, string caption) => MessageBox.Show(text, caption);
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons) => MessageBox.Show(text, caption, buttons);
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) => MessageBox.Show(text, caption, buttons, icon);
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton def) => MessageBox.Show(text, caption, buttons, icon, def);
        public static DialogResult Show(IWin32Window owner, string text) => MessageBox.Show(owner, text);
        public static DialogResult Show(IWin32Window owner, string text, string caption) => MessageBox.Show(owner, text, caption);
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons) => MessageBox.Show(owner, text, caption, buttons);
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) => MessageBox.Show(owner, text, caption, buttons, icon);
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton def) => MessageBox.Show(owner, text, caption, buttons, icon, def);
    }

    public enum ImageLocation { Default, MiddleLeft }
    public enum LabelAutoSizeMode { Default, None, Horizontal }
    public enum SplitFixedPanel { None, Panel1, Panel2 }

    public partial class SimpleButtonImageOptions
    {
        internal Action Changed;
        Image image; ImageLocation location;
        public Image Image { get => image; set { image = value; Changed?.Invoke(); } }
        public ImageLocation Location { get => location; set { location = value; Changed?.Invoke(); } }
    }

    public partial class SimpleButton : Button, ISupportInitialize
    {
        string toolTip;
        public SimpleButton()
        {
            Appearance.Changed += (s, e) => { Appearance.ApplyTo(this); if (Appearance.Options.UseTextOptions) TextAlign = AppearanceObject.Align(Appearance.TextOptions.HAlignment); };
            ImageOptions.Changed = () =>
            {
                Image = ImageOptions.Image;
                ImageAlign = ContentAlignment.MiddleLeft;
                TextImageRelation = TextImageRelation.ImageBeforeText;
            };
            UseVisualStyleBackColor = true;
        }
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        public SimpleButtonImageOptions ImageOptions { get; } = new SimpleButtonImageOptions();
        /// <summary>
        /// PaintStyle and ShowFocusRectangle are only stored and never change how this button
        /// draws, unlike DevExpress, where PaintStyles.Light gives a flat button and
        /// ShowFocusRectangle controls the focus frame.
        /// </summary>
        public PaintStyles PaintStyle { get; set; }
        public DefaultBoolean ShowFocusRectangle { get; set; }
        public string ToolTip { get => toolTip; set { toolTip = value; SimpleTips.Set(this, value); } }
        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }
    }

    /// <summary>눌림 상태(Checked)를 갖는 버튼: 버튼 모양 CheckBox.</summary>
    public partial class CheckButton : CheckBox, ISupportInitialize
    {
        string toolTip;
        public CheckButton()
        {
            base.Appearance = System.Windows.Forms.Appearance.Button;
            TextAlign = ContentAlignment.MiddleCenter;
            Appearance.Changed += (s, e) => Appearance.ApplyTo(this);
            ImageOptions.Changed = () => { Image = ImageOptions.Image; ImageAlign = ContentAlignment.MiddleLeft; TextImageRelation = TextImageRelation.ImageBeforeText; };
        }
        public new AppearanceObject Appearance { get; } = new AppearanceObject();
        public SimpleButtonImageOptions ImageOptions { get; } = new SimpleButtonImageOptions();
        public PaintStyles PaintStyle { get; set; }
        public DefaultBoolean ShowFocusRectangle { get; set; }
        public string ToolTip { get => toolTip; set { toolTip = value; SimpleTips.Set(this, value); } }
        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }
    }

    public partial class CheckEdit : CheckBox, ISupportInitialize
    {
        public CheckEdit()
        {
            Properties = new RepositoryItemCheckEdit { Owner = this };
            AutoSize = false;
        }
        public RepositoryItemCheckEdit Properties { get; }
        /// <summary>
        /// Any value other than boolean true unchecks the box here, whereas DevExpress compares
        /// EditValue against Properties.ValueChecked and ValueUnchecked.
        /// </summary>
        public object EditValue { get => Checked; set => Checked = value is bool b && b; }
        public event EventHandler EditValueChanged;
        protected override void OnCheckedChanged(EventArgs e) { base.OnCheckedChanged(e); EditValueChanged?.Invoke(this, e); }
        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }
    }

    public partial class TextEdit : TextBox, ISupportInitialize
    {
        public TextEdit() : this(new RepositoryItemTextEdit()) { }
        internal TextEdit(RepositoryItemTextEdit props) { Properties = props; props.Owner = this; }
        public RepositoryItemTextEdit Properties { get; }
        public object EditValue { get => Text; set => Text = value?.ToString() ?? ""; }
        public bool IsEditorActive => Focused;
        public event EventHandler EditValueChanged;
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); EditValueChanged?.Invoke(this, e); }
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (Properties.ReadOnly) e.Handled = true;
            base.OnKeyPress(e);
        }
        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }
    }

    public partial class MemoEdit : TextEdit
    {
        public MemoEdit() : base(new RepositoryItemMemoEdit())
        {
            Multiline = true; AcceptsReturn = true; ScrollBars = ScrollBars.Vertical; WordWrap = true;
        }
        public new RepositoryItemMemoEdit Properties => (RepositoryItemMemoEdit)base.Properties;
    }

    /// <summary>숫자 입력: NumericUpDown. Properties.MinValue/MaxValue 가 둘 다 0 이면 범위 제한 없음(DevExpress 와 같음).</summary>
    public partial class SpinEdit : NumericUpDown
    {
        public SpinEdit()
        {
            Properties = new RepositoryItemSpinEdit { Owner = this };
            Minimum = -1000000000000000m; Maximum = 1000000000000000m; DecimalPlaces = 0;
            foreach (Control c in Controls) c.Click += (s, e) => OnClick(e);
        }
        public RepositoryItemSpinEdit Properties { get; }
        /// <summary>범위 밖 값은 MinValue/MaxValue 로 맞춤(NumericUpDown 처럼 예외를 내지 않음).</summary>
        public new decimal Value { get => base.Value; set => base.Value = Math.Max(Minimum, Math.Min(Maximum, value)); }
        public object EditValue { get => Value; set => Value = value == null ? 0m : Convert.ToDecimal(value); }
        public event EventHandler EditValueChanged;
        protected override void OnValueChanged(EventArgs e) { base.OnValueChanged(e); EditValueChanged?.Invoke(this, e); }
        TextBox Box { get { foreach (Control c in Controls) if (c is TextBox t) return t; return null; } }
        public int SelectionStart { get => Box?.SelectionStart ?? 0; set { if (Box != null) Box.SelectionStart = value; } }
        public int SelectionLength { get => Box?.SelectionLength ?? 0; set { if (Box != null) Box.SelectionLength = value; } }
        public void SelectAll() => Select(0, Text.Length);
        public override void UpButton() { if (!Properties.ReadOnly) base.UpButton(); }
        public override void DownButton() { if (!Properties.ReadOnly) base.DownButton(); }
        internal void ApplyRange(decimal min, decimal max)
        {
            if (min == 0 && max == 0) { min = -1000000000000000m; max = 1000000000000000m; }
            decimal v = base.Value;
            Minimum = decimal.MinValue; Maximum = decimal.MaxValue;
            base.Value = Math.Max(min, Math.Min(Math.Max(min, max), v));
            Maximum = Math.Max(min, max); Minimum = min;
        }
    }

    public partial class ComboBoxEdit : ComboBox, ISupportInitialize
    {
        public ComboBoxEdit() { Properties = new RepositoryItemComboBox { Owner = this }; }
        public RepositoryItemComboBox Properties { get; }
        public object EditValue { get => SelectedItem ?? Text; set { SelectedItem = value; if (SelectedItem == null) Text = value?.ToString() ?? ""; } }
        public event EventHandler EditValueChanged;
        /// <summary>
        /// EditValueChanged is raised only when the selected index changes, so typing free text
        /// raises nothing, unlike DevExpress, where typed text also changes EditValue and raises
        /// the event.
        /// </summary>
        protected override void OnSelectedIndexChanged(EventArgs e) { base.OnSelectedIndexChanged(e); EditValueChanged?.Invoke(this, e); }
        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }
    }

    public partial class DateEdit : DateTimePicker, ISupportInitialize
    {
        public DateEdit() { Properties = new RepositoryItemDateEdit { Owner = this }; Format = DateTimePickerFormat.Short; }
        public RepositoryItemDateEdit Properties { get; }
        public DateTime DateTime { get => Value; set => Value = Clamp(value); }
        /// <summary>
        /// A null or non-DateTime value is ignored and the old date stays, unlike DevExpress, where
        /// setting EditValue to null clears the date.
        /// </summary>
        public object EditValue { get => Value; set { if (value is DateTime d) Value = Clamp(d); } }
        public event EventHandler EditValueChanged;
        protected override void OnValueChanged(EventArgs e) { base.OnValueChanged(e); EditValueChanged?.Invoke(this, e); }
        DateTime Clamp(DateTime d) => d < MinDate ? MinDate : d > MaxDate ? MaxDate : d;
        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }
    }

    /// <summary>켜짐/꺼짐 스위치(IsOn). 상태가 바뀌면 Properties.Toggled 와 Toggled 를 올림.</summary>
    public partial class ToggleSwitch : CheckBox, ISupportInitialize
    {
        string toolTip;
        public ToggleSwitch()
        {
            Properties = new RepositoryItemToggleSwitch { Owner = this };
            base.Appearance = System.Windows.Forms.Appearance.Button;
            TextAlign = ContentAlignment.MiddleCenter;
            ShowState();
        }
        public RepositoryItemToggleSwitch Properties { get; }
        public bool IsOn { get => Checked; set => Checked = value; }
        public object EditValue { get => Checked; set => Checked = value is bool b && b; }
        public event EventHandler Toggled;
        public string ToolTip { get => toolTip; set { toolTip = value; SimpleTips.Set(this, value); } }
        internal void ShowState() => Text = Checked ? Properties.OnText : Properties.OffText;
        protected override void OnCheckedChanged(EventArgs e)
        {
            base.OnCheckedChanged(e);
            ShowState();
            Properties.RaiseToggled(this, e);
            Toggled?.Invoke(this, e);
        }
        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }
    }

    /// <summary>색 선택: 색을 칠한 버튼, 누르면 ColorDialog.</summary>
    public partial class ColorEdit : Button, ISupportInitialize
    {
        Color color = Color.Black;
        public ColorEdit() { Properties = new RepositoryItemColorEdit { Owner = this }; FlatStyle = FlatStyle.Flat; Text = ""; }
        public RepositoryItemColorEdit Properties { get; }
        public Color Color
        {
            get => color;
            set { if (color == value) return; color = value; Invalidate(); ColorChanged?.Invoke(this, EventArgs.Empty); EditValueChanged?.Invoke(this, EventArgs.Empty); }
        }
        public object EditValue { get => Color; set { if (value is Color c) Color = c; } }
        public event EventHandler ColorChanged;
        public event EventHandler EditValueChanged;
        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            using (var dlg = new ColorDialog { Color = Color, FullOpen = true })
                if (dlg.ShowDialog(FindForm()) == DialogResult.OK) Color = dlg.Color;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var r = new Rectangle(3, 3, Width - 7, Height - 7);
            using (var b = new SolidBrush(color)) e.Graphics.FillRectangle(b, r);
            e.Graphics.DrawRectangle(Pens.Gray, r);
        }
        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }
    }

    /// <summary>
    /// Label. AllowHtmlString 이면 &lt;color=red&gt;…&lt;/color&gt;(이름 또는 #RRGGBB, 또는 R,G,B), &lt;b&gt;…&lt;/b&gt;, 줄바꿈 &lt;br&gt; 만 해석해 그림.
    /// AutoSizeMode 가 None 이 아니면 글자에 맞춰 크기를 정함.
    /// </summary>
    public partial class LabelControl : Label, ISupportInitialize
    {
        LabelAutoSizeMode sizeMode;
        bool html;
        public LabelControl()
        {
            AutoSize = true;
            Appearance.Changed += (s, e) => { Appearance.ApplyTo(this); if (Appearance.Options.UseTextOptions) TextAlign = AppearanceObject.Align(Appearance.TextOptions.HAlignment); };
        }
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        public new LabelAutoSizeMode AutoSizeMode { get => sizeMode; set { sizeMode = value; AutoSize = value != LabelAutoSizeMode.None; } }
        public bool AllowHtmlString { get => html; set { html = value; Invalidate(); } }
        /// <summary>
        /// BorderStyle is only stored and no border is drawn, unlike DevExpress, where this
        /// property sets the label's frame.
        /// </summary>
        public new BorderStyles BorderStyle { get; set; }
        public override Size GetPreferredSize(Size proposed) =>
            html ? TextRenderer.MeasureText(Regex.Replace(Text ?? "", "<[^>]*>", ""), Font) + new Size(Padding.Horizontal + 2, Padding.Vertical)
                 : base.GetPreferredSize(proposed);
        protected override void OnPaint(PaintEventArgs e)
        {
            if (!html) { base.OnPaint(e); return; }
            int x = Padding.Left, y = Padding.Top;
            Color cur = ForeColor; bool bold = false;
            foreach (Match m in Regex.Matches(Text ?? "", @"<(/?)(color|br|b)(?:=([^>]*))?>|[^<]+|<"))
            {
                if (m.Groups[2].Success)
                {
                    bool close = m.Groups[1].Value == "/";
                    if (m.Groups[2].Value == "br") { x = Padding.Left; y += Font.Height; }
                    else if (m.Groups[2].Value == "b") bold = !close;
                    else cur = close ? ForeColor : ParseColor(m.Groups[3].Value);
                    continue;
                }
                using (var f = bold ? new Font(Font, FontStyle.Bold) : (Font)Font.Clone())
                {
                    var flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix;
                    TextRenderer.DrawText(e.Graphics, m.Value, f, new Point(x, y), cur, flags);
                    x += TextRenderer.MeasureText(e.Graphics, m.Value + "|", f, Size.Empty, flags).Width - TextRenderer.MeasureText(e.Graphics, "|", f, Size.Empty, flags).Width;   // 끝 공백도 폭에 넣는다
                }
            }
        }
        Color ParseColor(string s)
        {
            s = (s ?? "").Trim();
            try
            {
                var p = s.Split(',');
                if (p.Length == 3) return Color.FromArgb(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]));
                return ColorTranslator.FromHtml(s);
            }
            catch { return ForeColor; }
        }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); if (html) { if (AutoSize) Size = GetPreferredSize(Size.Empty); Invalidate(); } }
        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }
    }

    public partial class PanelControl : Panel, ISupportInitialize
    {
        BorderStyles border = BorderStyles.Default;
        public PanelControl() { Appearance.Changed += (s, e) => Appearance.ApplyTo(this); base.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle; }
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        public new BorderStyles BorderStyle
        {
            get => border;
            set { border = value; base.BorderStyle = value == BorderStyles.NoBorder ? System.Windows.Forms.BorderStyle.None : System.Windows.Forms.BorderStyle.FixedSingle; }
        }
        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }
    }

    /// <summary>실물처럼 도킹한 쪽의 안쪽 가장자리(Edge px, 자식이 덮지 않게 Padding 으로 비움)를 끌어 크기를 바꾼다.</summary>
    public partial class SidePanel : Panel, ISupportInitialize
    {
        const int Edge = 4;
        int grab = -1;
        public SidePanel() { Appearance.Changed += (s, e) => Appearance.ApplyTo(this); }
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        bool Vertical => Dock == DockStyle.Top || Dock == DockStyle.Bottom;
        // 끌 가장자리까지의 거리: Top→아래 변, Bottom→위 변, Left→오른 변, Right→왼 변 (Fill·None 은 없음)
        int FromEdge(Point p) => Dock == DockStyle.Top ? Height - p.Y : Dock == DockStyle.Bottom ? p.Y : Dock == DockStyle.Left ? Width - p.X : Dock == DockStyle.Right ? p.X : int.MaxValue;
        protected override void OnDockChanged(EventArgs e)
        {
            base.OnDockChanged(e);
            Padding = new Padding(Dock == DockStyle.Right ? Edge : 0, Dock == DockStyle.Bottom ? Edge : 0, Dock == DockStyle.Left ? Edge : 0, Dock == DockStyle.Top ? Edge : 0);
        }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); int d = FromEdge(e.Location); grab = d <= Edge ? d : -1; Capture = grab >= 0; }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); grab = -1; Capture = false; }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int d = FromEdge(e.Location), room = (Vertical ? Parent?.ClientSize.Height : Parent?.ClientSize.Width) ?? 0;
            if (grab >= 0)
            {
                if (Vertical) Height = Math.Max(Edge, Math.Min(room - 8 * Edge, Height + grab - d));
                else Width = Math.Max(Edge, Math.Min(room - 8 * Edge, Width + grab - d));
            }
            Cursor = grab >= 0 || d <= Edge ? (Vertical ? Cursors.HSplit : Cursors.VSplit) : Cursors.Default;
        }
        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }
    }

    public partial class GroupControl : GroupBox, ISupportInitialize
    {
        public GroupControl()
        {
            Appearance.Changed += (s, e) => Appearance.ApplyTo(this);
            // The caption font and colour are set on the whole GroupBox, so child controls that
            // inherit them change too, whereas DevExpress applies AppearanceCaption only to the
            // caption.
            AppearanceCaption.Changed += (s, e) => { if (AppearanceCaption.Font != null) Font = AppearanceCaption.Font; if (!AppearanceCaption.ForeColor.IsEmpty) ForeColor = AppearanceCaption.ForeColor; };
        }
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        public AppearanceObject AppearanceCaption { get; } = new AppearanceObject();
        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }
    }

    /// <summary>
    /// 두 패널 분할: SplitContainer. Horizontal=true(기본) 이면 좌우 배치. SplitterPosition 은 FixedPanel 쪽(없으면 Panel1) 크기이며
    /// 크기가 정해질 때마다 범위 안으로 맞춰 다시 적용함.
    /// </summary>
    public partial class SplitContainerControl : SplitContainer
    {
        int pos = -1;
        SplitFixedPanel fixedPanel = SplitFixedPanel.Panel1;
        bool applying;
        public SplitContainerControl()
        {
            Horizontal = true;
            SplitterMoved += (s, e) => { if (!applying && pos >= 0) pos = fixedPanel == SplitFixedPanel.Panel2 ? Extent - SplitterDistance - SplitterWidth : SplitterDistance; };
        }
        public bool Horizontal { get => Orientation == Orientation.Vertical; set => Orientation = value ? Orientation.Vertical : Orientation.Horizontal; }
        public new SplitFixedPanel FixedPanel
        {
            get => fixedPanel;
            set { fixedPanel = value; base.FixedPanel = value == SplitFixedPanel.Panel2 ? System.Windows.Forms.FixedPanel.Panel2 : value == SplitFixedPanel.Panel1 ? System.Windows.Forms.FixedPanel.Panel1 : System.Windows.Forms.FixedPanel.None; ApplyPosition(); }
        }
        public int SplitterPosition
        {
            get => fixedPanel == SplitFixedPanel.Panel2 ? Extent - SplitterDistance - SplitterWidth : SplitterDistance;
            set { pos = value; ApplyPosition(); }
        }
        public bool Collapsed { get => Panel1Collapsed || Panel2Collapsed; set { if (fixedPanel == SplitFixedPanel.Panel2) Panel2Collapsed = value; else Panel1Collapsed = value; } }
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        int Extent => Orientation == Orientation.Vertical ? Width : Height;
        void ApplyPosition()
        {
            if (pos < 0 || applying) return;
            int d = fixedPanel == SplitFixedPanel.Panel2 ? Extent - pos - SplitterWidth : pos;
            d = Math.Max(Panel1MinSize, Math.Min(d, Extent - SplitterWidth - Panel2MinSize));
            if (d < Panel1MinSize || d == SplitterDistance) return;
            applying = true;
            try { SplitterDistance = d; } catch (Exception) { } finally { applying = false; }
        }
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); if (fixedPanel != SplitFixedPanel.None) ApplyPosition(); }
    }

    public partial class ListBoxControl : ListBox, ISupportInitialize
    {
        public ListBoxControl() { IntegralHeight = false; Appearance.Changed += (s, e) => Appearance.ApplyTo(this); }
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }
    }

    public partial class HScrollBar : System.Windows.Forms.HScrollBar { }
}

namespace DevExpress.XtraEditors.Controls
{
    public enum TextEditStyles { Standard, DisableTextEditor }
    public enum BorderStyles { Default, NoBorder }
    public enum PaintStyles { Default, Light }
    public enum ButtonPredefines { Combo }

    public partial class EditorButtonImageOptions
    {
        public Image Image { get; set; }
    }

    /// <summary>편집기 옆 버튼 정의(콤보 화살표 등). WinForms 대응 컨트롤이 버튼을 스스로 그리므로 값만 보관.</summary>
    public partial class EditorButton
    {
        public EditorButton() { }
        public EditorButton(ButtonPredefines kind) { Kind = kind; }
        public EditorButton(ButtonPredefines kind, string caption, int width, bool enabled, bool visible, bool isLeft,
            EditorButtonImageOptions imageOptions, KeyShortcut shortcut, AppearanceObject appearance, AppearanceObject appearanceHovered,
            AppearanceObject appearancePressed, AppearanceObject appearanceDisabled, string toolTip, object tag,
            DevExpress.Utils.SuperToolTip superTip, ToolTipAnchor toolTipAnchor)
        { Kind = kind; Caption = caption; Width = width; Enabled = enabled; Visible = visible; IsLeft = isLeft; }
        public ButtonPredefines Kind { get; set; }
        public string Caption { get; set; }
        public int Width { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public bool IsLeft { get; set; }
    }

    public partial class EditorButtonCollection : System.Collections.Generic.List<EditorButton> { }

    /// <summary>ComboBoxEdit 의 항목 목록: 주인 ComboBox.Items 로 그대로 전달(주인 없으면 자체 목록).</summary>
    public partial class ComboBoxItemCollection : IEnumerable
    {
        readonly ArrayList own = new ArrayList();
        internal ComboBox Owner;
        IList L => Owner != null ? (IList)Owner.Items : own;
        public int Count => L.Count;
        public object this[int i] { get => L[i]; set => L[i] = value; }
        public int Add(object item) => L.Add(item);
        public void AddRange(object[] items) { foreach (var o in items) L.Add(o); }
        public void Clear() => L.Clear();
        public int IndexOf(object item) => L.IndexOf(item);
        public IEnumerator GetEnumerator() => L.GetEnumerator();
    }
}

namespace DevExpress.Utils
{
    public partial class SuperToolTip { }
}

namespace DevExpress.XtraEditors.Repository
{
    /// <summary>편집기 설정 묶음. Owner(편집기 컨트롤)가 있으면 바뀐 값을 곧바로 반영.</summary>
    public partial class RepositoryItem : Component, ISupportInitialize
    {
        Control owner;
        bool readOnly;
        public RepositoryItem() { Appearance.Changed += (s, e) => Apply(); }
        internal Control Owner { get => owner; set { owner = value; Apply(); } }
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        public bool ReadOnly { get => readOnly; set { readOnly = value; Apply(); } }
        public bool AutoHeight { get; set; } = true;
        public string Name { get; set; }
        /// <summary>
        /// AutoHeight and BorderStyle are only stored and never pushed onto the owner control,
        /// unlike DevExpress, where NoBorder removes the editor's frame.
        /// </summary>
        public BorderStyles BorderStyle { get; set; }
        /// <summary>설정을 Owner 에 반영(하위형이 덧붙임).</summary>
        internal virtual void Apply()
        {
            if (owner == null) return;
            Appearance.ApplyTo(owner);
            if (owner is TextBoxBase t) t.ReadOnly = readOnly;
            else if (owner is NumericUpDown n) n.ReadOnly = readOnly;
        }
        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }
    }

    public partial class MaskProperties
    {
        public string EditMask { get; set; } = "";
    }

    public partial class RepositoryItemTextEdit : RepositoryItem
    {
        int maxLength; Padding padding;
        public int MaxLength { get => maxLength; set { maxLength = value; Apply(); } }
        public Padding Padding { get => padding; set { padding = value; Apply(); } }
        public FormatInfo DisplayFormat { get; } = new FormatInfo();
        public FormatInfo EditFormat { get; } = new FormatInfo();
        public MaskProperties Mask { get; } = new MaskProperties();
        /// <summary>
        /// PasswordChar is only stored and never reaches the TextBox, so typed text stays readable,
        /// unlike DevExpress, which masks it. Mask.EditMask is likewise not enforced on input.
        /// </summary>
        public char PasswordChar { get; set; }
        internal override void Apply()
        {
            base.Apply();
            // A MaxLength of 0 becomes the TextBox default limit of 32767 characters, whereas in
            // DevExpress 0 means no limit.
            if (Owner is TextBox t) t.MaxLength = maxLength > 0 ? maxLength : 32767;
        }
    }

    public partial class RepositoryItemMemoEdit : RepositoryItemTextEdit { }

    public partial class RepositoryItemButtonEdit : RepositoryItemTextEdit
    {
        public EditorButtonCollection Buttons { get; } = new EditorButtonCollection();
    }

    public partial class RepositoryItemSpinEdit : RepositoryItemButtonEdit
    {
        decimal min, max, inc = 1; bool isFloat = true;
        public RepositoryItemSpinEdit() { Mask.EditMask = ""; }
        public decimal MinValue { get => min; set { min = value; Apply(); } }
        public decimal MaxValue { get => max; set { max = value; Apply(); } }
        public decimal Increment { get => inc; set { inc = value; Apply(); } }
        public bool IsFloatValue { get => isFloat; set { isFloat = value; Apply(); } }
        internal override void Apply()
        {
            base.Apply();
            if (!(Owner is SpinEdit s)) return;
            s.ApplyRange(min, max);
            s.Increment = inc;
            var m = Regex.Match((Mask.EditMask ?? "") + " " + (DisplayFormat.FormatString ?? ""), @"[nNfF](\d)|0\.(0+)");
            s.DecimalPlaces = !isFloat ? 0 : m.Success ? (m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : m.Groups[2].Value.Length) : (inc % 1 != 0 ? 2 : 0);
            s.ThousandsSeparator = (Mask.EditMask ?? "").StartsWith("n") || (DisplayFormat.FormatString ?? "").Contains(",");
        }
    }

    public partial class RepositoryItemCheckEdit : RepositoryItem
    {
        string caption;
        public string Caption { get => caption; set { caption = value; if (Owner != null) Owner.Text = value; } }
    }

    public partial class RepositoryItemComboBox : RepositoryItemButtonEdit
    {
        TextEditStyles style;
        public ComboBoxItemCollection Items { get; } = new ComboBoxItemCollection();
        public TextEditStyles TextEditStyle { get => style; set { style = value; Apply(); } }
        internal override void Apply()
        {
            base.Apply();
            if (!(Owner is ComboBox c)) return;
            Items.Owner = c;
            c.DropDownStyle = style == TextEditStyles.Standard ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
        }
    }

    public partial class RepositoryItemDateEdit : RepositoryItemButtonEdit
    {
        DateTime min = DateTime.MinValue, max = DateTime.MinValue;
        public DateTime MinValue { get => min; set { min = value; Apply(); } }
        public DateTime MaxValue { get => max; set { max = value; Apply(); } }
        internal override void Apply()
        {
            base.Apply();
            if (!(Owner is DateTimePicker d)) return;
            d.MinDate = min > DateTimePicker.MinimumDateTime ? min : DateTimePicker.MinimumDateTime;
            d.MaxDate = max > DateTimePicker.MinimumDateTime ? max : DateTimePicker.MaximumDateTime;
            if (!string.IsNullOrEmpty(DisplayFormat.FormatString)) { d.Format = DateTimePickerFormat.Custom; d.CustomFormat = DisplayFormat.FormatString; }
        }
    }

    public partial class RepositoryItemToggleSwitch : RepositoryItem
    {
        string on = "On", off = "Off";
        public string OnText { get => on; set { on = value; (Owner as ToggleSwitch)?.ShowState(); } }
        public string OffText { get => off; set { off = value; (Owner as ToggleSwitch)?.ShowState(); } }
        public event EventHandler Toggled;
        internal void RaiseToggled(object sender, EventArgs e) => Toggled?.Invoke(sender, e);
    }

    public partial class RepositoryItemColorEdit : RepositoryItem { }

    public partial class RepositoryItemCollection : System.Collections.Generic.List<RepositoryItem> { }
}
