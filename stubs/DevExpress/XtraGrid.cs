// Stand-in for DevExpress WinForms grid (DevExpress.XtraGrid, .Views.Base, .Views.Grid, .Views.Grid.ViewInfo, .Columns, .Menu).
// Maps: GridControl → UserControl holding a virtual-mode DataGridView (plus a strip of text boxes for the auto-filter row);
// GridView → the logic behind it (rows of the DataSource in the GridColumns the code defines, focus, events); ViewMenu → ContextMenuStrip.
// Row handles: a row handle is the index of the row in the DataSource's list, in source order (DataTable → its DefaultView,
// BindingList<T>/List<T> → the list itself). Sorting (GridColumn.SortOrder, header click) and the auto-filter row change only the
// order/visibility of rows on screen, never the handles. DataRowCount is the number of rows in the source list.
// Sources raising ListChanged (DataView, BindingList<T>) refresh the grid by themselves; a plain List<T> needs RefreshData().
// Events come from the DataGridView: RowCellClick←CellMouseClick, RowCellStyle←CellFormatting (ForeColor/BackColor/Font applied),
// CustomDrawCell←CellPainting, FocusedRowChanged/FocusedRowObjectChanged←current-row changes, CellValueChanging/Changed←edit commit,
// CustomRowCellEdit/ShownEditor←editor start, MouseDown/MouseUp/Click/DoubleClick/KeyDown←same DataGridView events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

namespace DevExpress.XtraGrid
{
    public partial class GridControl : UserControl, ISupportInitialize
    {
        public const int InvalidRowHandle = int.MinValue;
        public const int AutoFilterRowHandle = int.MinValue + 2;

        internal readonly DataGridView Grid;
        internal readonly Panel FilterPanel;
        object dataSource;
        BaseView mainView;
        ToolTipController toolTip;

        public GridControl()
        {
            Grid = new GridDataGridView { Dock = DockStyle.Fill };
            FilterPanel = new Panel { Dock = DockStyle.Top, Height = 22, Visible = false };
            Controls.Add(Grid);
            Controls.Add(FilterPanel);
        }

        public object DataSource { get => dataSource; set { dataSource = value; (mainView as GridView)?.Bind(); } }
        public BaseView MainView
        {
            get => mainView;
            set { mainView = value; if (value != null && value.GridControl != this) value.GridControl = this; (value as GridView)?.Bind(); }
        }
        public BaseView DefaultView => mainView;
        public List<BaseView> ViewCollection { get; } = new List<BaseView>();
        public RepositoryItemCollection RepositoryItems { get; } = new RepositoryItemCollection();
        public ToolTipController ToolTipController
        {
            get => toolTip;
            set { toolTip = value; value?.Attach(this, Grid); }
        }
        public void BeginUpdate() => (mainView as GridView)?.BeginUpdate();
        public void EndUpdate() => (mainView as GridView)?.EndUpdate();
        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { (mainView as GridView)?.LayoutChanged(); }

        /// <summary>깜박임을 줄인 DataGridView.</summary>
        class GridDataGridView : DataGridView
        {
            public GridDataGridView() { DoubleBuffered = true; }
        }
    }
}

namespace DevExpress.XtraGrid.Views.Base
{
    public enum ScrollVisibility { Never, Always, Auto }

    public partial class BaseView : Component, ISupportInitialize
    {
        GridControl grid;
        internal int InitCount;
        public GridControl GridControl
        {
            get => grid;
            set
            {
                grid = value;
                if (value == null) return;
                if (!value.ViewCollection.Contains(this)) value.ViewCollection.Add(this);
                if (value.MainView == null) value.MainView = this;
                OnGridControlSet();
            }
        }
        internal virtual void OnGridControlSet() { }
        public string Name { get; set; }
        public virtual void BeginInit() { InitCount++; }
        public virtual void EndInit() { if (--InitCount <= 0) { InitCount = 0; LayoutChanged(); } }
        public virtual void LayoutChanged() { }
        public virtual void RefreshData() { }
    }

    public partial class ColumnView : BaseView { }

    public partial class FocusedRowChangedEventArgs : EventArgs
    {
        public FocusedRowChangedEventArgs(int prevFocusedRowHandle, int focusedRowHandle) { PrevFocusedRowHandle = prevFocusedRowHandle; FocusedRowHandle = focusedRowHandle; }
        public int PrevFocusedRowHandle { get; }
        public int FocusedRowHandle { get; }
    }
    public delegate void FocusedRowChangedEventHandler(object sender, FocusedRowChangedEventArgs e);

    public partial class FocusedRowObjectChangedEventArgs : EventArgs
    {
        public FocusedRowObjectChangedEventArgs(int focusedRowHandle, object row) { FocusedRowHandle = focusedRowHandle; Row = row; }
        public int FocusedRowHandle { get; }
        public object Row { get; }
    }
    public delegate void FocusedRowObjectChangedEventHandler(object sender, FocusedRowObjectChangedEventArgs e);

    public partial class CellValueChangedEventArgs : EventArgs
    {
        public CellValueChangedEventArgs(int rowHandle, GridColumn column, object value) { RowHandle = rowHandle; Column = column; Value = value; }
        public int RowHandle { get; }
        public GridColumn Column { get; }
        public object Value { get; }
    }
    public delegate void CellValueChangedEventHandler(object sender, CellValueChangedEventArgs e);

    /// <summary>셀 직접 그리기. DefaultDraw() 는 셀을 기본 모양으로 먼저 그림; Handled=true 면 기본 그리기를 건너뜀.</summary>
    public partial class RowCellCustomDrawEventArgs : EventArgs
    {
        readonly Action defaultDraw;
        internal RowCellCustomDrawEventArgs(Graphics g, Rectangle bounds, int rowHandle, GridColumn column, object value, string text, AppearanceObject app, Action defaultDraw)
        { Graphics = g; Bounds = bounds; RowHandle = rowHandle; Column = column; CellValue = value; DisplayText = text; Appearance = app; this.defaultDraw = defaultDraw; }
        public Graphics Graphics { get; }
        public Rectangle Bounds { get; }
        public int RowHandle { get; }
        public GridColumn Column { get; }
        public object CellValue { get; }
        public string DisplayText { get; set; }
        public AppearanceObject Appearance { get; }
        public bool Handled { get; set; }
        public void DefaultDraw() => defaultDraw();
    }
    public delegate void RowCellCustomDrawEventHandler(object sender, RowCellCustomDrawEventArgs e);
}

namespace DevExpress.XtraGrid.Views.Grid
{
    public enum DrawFocusRectStyle { Default, RowFocus }

    public partial class RowCellClickEventArgs : MouseEventArgs
    {
        public RowCellClickEventArgs(MouseButtons button, int clicks, int x, int y, int rowHandle, GridColumn column, object value)
            : base(button, clicks, x, y, 0) { RowHandle = rowHandle; Column = column; CellValue = value; }
        public int RowHandle { get; }
        public GridColumn Column { get; }
        public object CellValue { get; }
        public bool Handled { get; set; }
    }
    public delegate void RowCellClickEventHandler(object sender, RowCellClickEventArgs e);

    public partial class RowCellStyleEventArgs : EventArgs
    {
        public RowCellStyleEventArgs(int rowHandle, GridColumn column, object value, AppearanceObject appearance) { RowHandle = rowHandle; Column = column; CellValue = value; Appearance = appearance; }
        public int RowHandle { get; }
        public GridColumn Column { get; }
        public object CellValue { get; }
        public AppearanceObject Appearance { get; }
    }
    public delegate void RowCellStyleEventHandler(object sender, RowCellStyleEventArgs e);

    public partial class CustomRowCellEditEventArgs : EventArgs
    {
        public CustomRowCellEditEventArgs(int rowHandle, GridColumn column, RepositoryItem item) { RowHandle = rowHandle; Column = column; RepositoryItem = item; }
        public int RowHandle { get; }
        public GridColumn Column { get; }
        public RepositoryItem RepositoryItem { get; set; }
    }
    public delegate void CustomRowCellEditEventHandler(object sender, CustomRowCellEditEventArgs e);

    /// <summary>옵션 묶음의 바탕: 값이 바뀌면 뷰 배치를 다시 함.</summary>
    public abstract partial class ViewOptionsBase
    {
        internal Action Changed;
        protected void Set<T>(ref T field, T value) { field = value; Changed?.Invoke(); }
    }
    public partial class GridOptionsView : ViewOptionsBase
    {
        bool showIndicator = true, showHeaders = true, autoFilter;
        public bool ShowIndicator { get => showIndicator; set => Set(ref showIndicator, value); }
        public bool ShowColumnHeaders { get => showHeaders; set => Set(ref showHeaders, value); }
        public bool ShowAutoFilterRow { get => autoFilter; set => Set(ref autoFilter, value); }
        /// <summary>
        /// Only stored. No group panel is drawn and nothing reads this value, whereas DevExpress
        /// shows a group panel above the headers while it is true.
        /// </summary>
        public bool ShowGroupPanel { get; set; } = true;
    }
    public partial class GridOptionsBehavior : ViewOptionsBase
    {
        public bool Editable { get; set; } = true;
        public bool ReadOnly { get; set; }
        /// <summary>
        /// AllowAddRows, AllowDeleteRows and EditorShowMode have no effect, because the
        /// DataGridView never lets the user add or delete rows. Only Editable and ReadOnly are
        /// read, in CanEdit. Because these setters skip Set, changing them never re-runs
        /// LayoutChanged.
        /// </summary>
        public DefaultBoolean AllowAddRows { get; set; }
        public DefaultBoolean AllowDeleteRows { get; set; }
        public EditorShowMode EditorShowMode { get; set; }
    }
    public partial class GridOptionsSelection : ViewOptionsBase
    {
        public bool EnableAppearanceFocusedRow { get; set; } = true;
        public bool EnableAppearanceFocusedCell { get; set; } = true;
        public bool EnableAppearanceHideSelection { get; set; } = true;
        /// <summary>
        /// Ignored. Hook always sets the DataGridView to single full-row selection, while
        /// DevExpress lets the user select several rows when this is true.
        /// </summary>
        public bool MultiSelect { get; set; }
    }
    public partial class GridOptionsFind : ViewOptionsBase
    {
        /// <summary>
        /// Stored only. This stub has no find panel for the condition to act on.
        /// </summary>
        public DevExpress.Data.Filtering.FilterCondition Condition { get; set; }
    }
    public partial class GridOptionsFilter : ViewOptionsBase
    {
        /// <summary>
        /// None of these filter options change anything here. There is no column filter popup, MRU
        /// list or filter editor as DevExpress has; only the auto-filter row's text boxes filter
        /// rows.
        /// </summary>
        public bool AllowColumnMRUFilterList { get; set; } = true;
        public bool AllowFilterEditor { get; set; } = true;
        public bool AllowFilterIncrementalSearch { get; set; } = true;
        public bool AllowMRUFilterList { get; set; } = true;
        public bool ShowAllTableValuesInCheckedFilterPopup { get; set; } = true;
    }
    public partial class GridOptionsDetail : ViewOptionsBase
    {
        /// <summary>
        /// Stored only. GridView here shows no detail views, so master-detail mode cannot occur.
        /// </summary>
        public bool EnableMasterViewMode { get; set; } = true;
    }
    public partial class GridViewAppearances
    {
        public AppearanceObject Row { get; } = new AppearanceObject();
        public AppearanceObject HeaderPanel { get; } = new AppearanceObject();
        public AppearanceObject FocusedRow { get; } = new AppearanceObject();
        public AppearanceObject Empty { get; } = new AppearanceObject();
        internal IEnumerable<AppearanceObject> All => new[] { Row, HeaderPanel, FocusedRow, Empty };
    }

    /// <summary>표 보기: GridControl 안 DataGridView 에 DataSource 행을 Columns 로 보여 줌(행 핸들 규칙은 파일 머리말).</summary>
    public partial class GridView : ColumnView
    {
        IList list;
        IBindingList notifying;
        PropertyDescriptorCollection props;
        List<int> order = new List<int>();      // 화면 행 번호 → 행 핸들
        int[] pos = new int[0];                 // 행 핸들 → 화면 행 번호(-1 = 걸러짐)
        int focused = GridControl.InvalidRowHandle;
        object focusedRow;
        bool syncing, editInit, refreshPending, hooked;
        int updateLock;
        readonly Dictionary<GridColumn, TextBox> filterBoxes = new Dictionary<GridColumn, TextBox>();

        public GridView()
        {
            Columns = new GridColumnCollection(this);
            OptionsView.Changed = LayoutChanged;
            foreach (var a in Appearance.All) a.Changed += (s, e) => LayoutChanged();
        }
        public GridView(GridControl grid) : this() { GridControl = grid; }

        public GridColumnCollection Columns { get; }
        public GridOptionsView OptionsView { get; } = new GridOptionsView();
        public GridOptionsBehavior OptionsBehavior { get; } = new GridOptionsBehavior();
        public GridOptionsSelection OptionsSelection { get; } = new GridOptionsSelection();
        public GridOptionsFind OptionsFind { get; } = new GridOptionsFind();
        public GridOptionsFilter OptionsFilter { get; } = new GridOptionsFilter();
        public GridOptionsDetail OptionsDetail { get; } = new GridOptionsDetail();
        public GridViewAppearances Appearance { get; } = new GridViewAppearances();
        /// <summary>
        /// FocusRectStyle, BorderStyle and DetailHeight are kept but never read when the
        /// DataGridView is set up. DevExpress uses them for the focus rectangle, the view border
        /// and detail height.
        /// </summary>
        public DrawFocusRectStyle FocusRectStyle { get; set; }
        /// <summary>고정 너비(FixedWidth) 열 가운데 남는 너비를 채우는 열.</summary>
        public GridColumn AutoFillColumn { get; set; }
        public DevExpress.XtraEditors.Controls.BorderStyles BorderStyle { get; set; }
        public int DetailHeight { get; set; }
        /// <summary>
        /// Never hides the vertical bar, but Always acts like Auto. ScrollBars.Both only shows a
        /// bar when rows overflow, while DevExpress keeps it visible with Always.
        /// </summary>
        public ScrollVisibility VertScrollVisibility { get; set; } = ScrollVisibility.Auto;

        public event FocusedRowChangedEventHandler FocusedRowChanged;
        public event FocusedRowObjectChangedEventHandler FocusedRowObjectChanged;
        public event CellValueChangedEventHandler CellValueChanging;
        public event CellValueChangedEventHandler CellValueChanged;
        public event RowCellStyleEventHandler RowCellStyle;
        public event RowCellClickEventHandler RowCellClick;
        public event RowCellCustomDrawEventHandler CustomDrawCell;
        public event CustomRowCellEditEventHandler CustomRowCellEdit;
        public event EventHandler ShownEditor;
        public event MouseEventHandler MouseDown, MouseUp;
        public event EventHandler Click, DoubleClick;
        public event KeyEventHandler KeyDown;

        DataGridView Grid => GridControl?.Grid;

        // ---------- 행/셀 ----------
        public int DataRowCount => list?.Count ?? 0;
        public int RowCount => order.Count;
        public bool IsValidRowHandle(int h) => list != null && h >= 0 && h < list.Count;
        /// <summary>
        /// This is always false because this stub has no grouping. In DevExpress, group rows have
        /// negative handles, and this method returns true for them.
        /// </summary>
        public bool IsGroupRow(int h) => false;
        public int GetRowHandle(int dataSourceIndex) => IsValidRowHandle(dataSourceIndex) ? dataSourceIndex : GridControl.InvalidRowHandle;
        public int GetVisibleIndex(int h) => h >= 0 && h < pos.Length ? pos[h] : -1;
        public object GetRow(int h) => IsValidRowHandle(h) ? list[h] : null;
        public DataRow GetDataRow(int h) => (GetRow(h) as DataRowView)?.Row ?? GetRow(h) as DataRow;
        public object GetFocusedRow() => GetRow(focused);
        public object GetRowCellValue(int h, string fieldName) => GetValue(GetRow(h), fieldName);
        public object GetRowCellValue(int h, GridColumn column) => column == null ? null : GetValue(GetRow(h), column.FieldName);
        public string GetRowCellDisplayText(int h, string fieldName) => GetRowCellDisplayText(h, Columns[fieldName] ?? new GridColumn { FieldName = fieldName });
        public string GetRowCellDisplayText(int h, GridColumn column) => column == null ? "" : column.DisplayFormat.Format(GetRowCellValue(h, column));
        public void SetRowCellValue(int h, string fieldName, object value) => SetRowCellValue(h, Columns[fieldName] ?? new GridColumn { FieldName = fieldName }, value);
        public void SetRowCellValue(int h, GridColumn column, object value)
        {
            if (!IsValidRowHandle(h) || column == null) return;
            SetValue(list[h], column.FieldName, value);
            CellValueChanged?.Invoke(this, new CellValueChangedEventArgs(h, column, value));
            RefreshRow(h);
        }

        public List<GridColumn> VisibleColumns => Columns.Where(c => c.Visible).OrderBy(c => c.VisibleIndex).ToList();

        // ---------- 포커스 ----------
        public int FocusedRowHandle
        {
            get => focused;
            set
            {
                var g = Grid;
                int vi = GetVisibleIndex(value);
                if (g != null)
                {
                    syncing = true;
                    try
                    {
                        if (vi >= 0 && g.ColumnCount > 0)
                        {
                            int col = g.CurrentCell?.ColumnIndex ?? FirstVisibleColumnIndex(g);
                            g.CurrentCell = g[col, vi];
                            g.Rows[vi].Selected = true;
                        }
                        else if (vi < 0) g.CurrentCell = null;
                    }
                    catch (InvalidOperationException) { }
                    finally { syncing = false; }
                }
                SetFocused(vi >= 0 || value < 0 ? value : focused);
            }
        }

        static int FirstVisibleColumnIndex(DataGridView g) { foreach (DataGridViewColumn c in g.Columns) if (c.Visible) return c.Index; return 0; }

        void SetFocused(int h)
        {
            int prev = focused;
            focused = h;
            object row = GetRow(h);
            if (prev != h) FocusedRowChanged?.Invoke(this, new FocusedRowChangedEventArgs(prev, h));
            if (prev != h || !ReferenceEquals(row, focusedRow))
            {
                focusedRow = row;
                FocusedRowObjectChanged?.Invoke(this, new FocusedRowObjectChangedEventArgs(h, row));
            }
        }

        // ---------- 편집기 ----------
        /// <summary>편집 중인 셀 편집기(.NET 에서는 TextEdit; Mono 의 DataGridView 는 자체 TextBox 를 씀).</summary>
        public Control ActiveEditor => Grid?.EditingControl;
        bool CanEdit(GridColumn c) => OptionsBehavior.Editable && !OptionsBehavior.ReadOnly && c != null && c.OptionsColumn.AllowEdit && !c.OptionsColumn.ReadOnly;

        // ---------- 갱신 ----------
        public void BeginUpdate() => updateLock++;
        public void EndUpdate() { if (updateLock > 0 && --updateLock == 0 && refreshPending) RefreshData(); }
        public void Invalidate() => Grid?.Invalidate();
        public void RefreshRow(int h) { int vi = GetVisibleIndex(h); if (Grid != null && vi >= 0 && vi < Grid.RowCount) Grid.InvalidateRow(vi); }

        /// <summary>DataSource 를 다시 읽어 화면 행(정렬/필터)을 만들고 포커스 행을 지킴.</summary>
        public override void RefreshData()
        {
            if (updateLock > 0 || InitCount > 0) { refreshPending = true; return; }
            refreshPending = false;
            var g = Grid;
            if (g != null && g.InvokeRequired) { g.BeginInvoke(new MethodInvoker(RefreshData)); return; }
            if (g != null && g.IsCurrentCellInEditMode) g.EndEdit();
            int n = list?.Count ?? 0;
            var rows = Enumerable.Range(0, n).Where(PassesFilter);
            var sorts = Columns.Where(c => c.SortOrder != DevExpress.Data.ColumnSortOrder.None).OrderBy(c => c.SortIndex < 0 ? int.MaxValue : c.SortIndex).ToList();
            IOrderedEnumerable<int> sorted = null;
            foreach (var c in sorts)
            {
                Func<int, object> key = h => GetValue(list[h], c.FieldName);
                bool desc = c.SortOrder == DevExpress.Data.ColumnSortOrder.Descending;
                sorted = sorted == null ? (desc ? rows.OrderByDescending(key, ValueComparer.Instance) : rows.OrderBy(key, ValueComparer.Instance))
                                        : (desc ? sorted.ThenByDescending(key, ValueComparer.Instance) : sorted.ThenBy(key, ValueComparer.Instance));
            }
            order = (sorted ?? rows).ToList();
            pos = Enumerable.Repeat(-1, n).ToArray();
            for (int i = 0; i < order.Count; i++) pos[order[i]] = i;

            // 포커스: 같은 행 객체가 남아 있으면 그 행, 없으면 같은 화면 위치(범위 안으로)
            int keep = focused;
            if (focusedRow != null && list != null) { int idx = list.IndexOf(focusedRow); if (idx >= 0) keep = idx; }
            int vi = GetVisibleIndex(keep);
            if (vi < 0 && order.Count > 0) vi = Math.Max(0, Math.Min(order.Count - 1, Math.Max(0, GetVisibleIndexOrZero(focused))));
            int newFocus = vi >= 0 && vi < order.Count ? order[vi] : GridControl.InvalidRowHandle;
            if (g != null)
            {
                syncing = true;
                try
                {
                    if (g.RowCount != order.Count) g.RowCount = order.Count;
                    if (vi >= 0 && g.ColumnCount > 0) { g.CurrentCell = g[g.CurrentCell?.ColumnIndex ?? FirstVisibleColumnIndex(g), vi]; g.Rows[vi].Selected = true; }
                    else if (vi < 0 && g.CurrentCell != null) g.CurrentCell = null;
                }
                catch (InvalidOperationException) { }
                finally { syncing = false; }
                g.Invalidate();
            }
            SetFocused(newFocus);
        }
        int GetVisibleIndexOrZero(int h) => h >= 0 && h < pos.Length && pos[h] >= 0 ? pos[h] : (h >= 0 ? Math.Min(h, order.Count - 1) : 0);

        internal void Bind()
        {
            if (GridControl == null) return;
            if (notifying != null) notifying.ListChanged -= OnListChanged;
            object ds = GridControl.DataSource;
            if (ds is IListSource ls) ds = ls.GetList();
            list = ds as IList;
            notifying = list as IBindingList;
            if (notifying != null) notifying.ListChanged += OnListChanged;
            props = null;
            if (list is ITypedList tl) props = tl.GetItemProperties(null);
            else if (list != null)
            {
                var it = list.GetType().GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IList<>));
                if (it != null) props = TypeDescriptor.GetProperties(it.GetGenericArguments()[0]);
                else if (list.Count > 0) props = TypeDescriptor.GetProperties(list[0]);
            }
            if (Columns.Count == 0 && props != null) PopulateColumns();
            focusedRow = null;
            focused = GridControl.InvalidRowHandle;
            LayoutChanged();
        }

        void PopulateColumns()
        {
            if (props == null) return;
            BeginInit();
            foreach (PropertyDescriptor p in props)
                if (Columns[p.Name] == null) Columns.AddVisible(p.Name, p.DisplayName);
            EndInit();
        }

        void OnListChanged(object sender, ListChangedEventArgs e)
        {
            var g = Grid;
            if (g != null && g.InvokeRequired) { try { g.BeginInvoke(new Action(() => OnListChanged(sender, e))); } catch (InvalidOperationException) { } return; }
            if (e.ListChangedType == ListChangedType.ItemChanged && !Columns.Any(c => c.SortOrder != DevExpress.Data.ColumnSortOrder.None) && !filterBoxes.Values.Any(t => t.Text.Length > 0))
                RefreshRow(e.NewIndex);
            else if (e.ListChangedType != ListChangedType.PropertyDescriptorChanged) RefreshData();
        }

        // ---------- 값 읽기/쓰기 ----------
        object GetValue(object row, string field)
        {
            if (row == null || string.IsNullOrEmpty(field)) return null;
            if (row is DataRowView drv) return drv.Row.Table.Columns.Contains(field) ? drv[field] : null;
            if (row is DataRow dr) return dr.Table.Columns.Contains(field) ? dr[field] : null;
            var p = props?[field] ?? TypeDescriptor.GetProperties(row)[field];
            if (p != null && p.ComponentType.IsInstanceOfType(row)) return p.GetValue(row);
            return row.GetType().GetField(field)?.GetValue(row);
        }
        void SetValue(object row, string field, object value)
        {
            if (row is DataRowView drv) { drv.Row[field] = value ?? DBNull.Value; return; }
            if (row is DataRow dr) { dr[field] = value ?? DBNull.Value; return; }
            var p = props?[field] ?? TypeDescriptor.GetProperties(row)[field];
            if (p != null && p.ComponentType.IsInstanceOfType(row)) { p.SetValue(row, Convert(value, p.PropertyType)); return; }
            var f = row.GetType().GetField(field);
            f?.SetValue(row, Convert(value, f.FieldType));
        }
        static object Convert(object v, Type t)
        {
            if (v == null || t.IsInstanceOfType(v)) return v;
            var u = Nullable.GetUnderlyingType(t) ?? t;
            return u.IsInstanceOfType(v) ? v : TypeDescriptor.GetConverter(u).ConvertFrom(null, System.Globalization.CultureInfo.CurrentCulture, v.ToString());
        }
        Type FieldType(string field)
        {
            if (list is DataView dv && dv.Table.Columns.Contains(field)) return dv.Table.Columns[field].DataType;
            return props?[field]?.PropertyType;
        }

        sealed class ValueComparer : IComparer<object>
        {
            public static readonly ValueComparer Instance = new ValueComparer();
            public int Compare(object a, object b)
            {
                if (a is DBNull) a = null; if (b is DBNull) b = null;
                if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
                if (a.GetType() == b.GetType() && a is IComparable ca) return ca.CompareTo(b);
                if (IsNumber(a) && IsNumber(b)) return System.Convert.ToDouble(a).CompareTo(System.Convert.ToDouble(b));
                return string.Compare(a.ToString(), b.ToString(), StringComparison.CurrentCulture);
            }
            static bool IsNumber(object o) => o is int || o is long || o is double || o is decimal || o is float || o is short || o is byte;
        }

        // ---------- 자동 필터 줄 ----------
        bool PassesFilter(int h)
        {
            foreach (var kv in filterBoxes)
            {
                string f = kv.Value.Text.Trim();
                if (f.Length == 0) continue;
                string text = GetRowCellDisplayText(h, kv.Key);
                bool contains = kv.Key.OptionsFilter.AutoFilterCondition == AutoFilterCondition.Contains;
                if (contains ? text.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) < 0 : !text.StartsWith(f, StringComparison.CurrentCultureIgnoreCase)) return false;
            }
            return true;
        }
        void BuildFilterRow()
        {
            var panel = GridControl.FilterPanel;
            panel.Visible = OptionsView.ShowAutoFilterRow;
            if (!OptionsView.ShowAutoFilterRow) { if (filterBoxes.Count > 0) { filterBoxes.Clear(); panel.Controls.Clear(); RefreshData(); } return; }
            var keepText = filterBoxes.ToDictionary(k => k.Key, k => k.Value.Text);
            filterBoxes.Clear(); panel.Controls.Clear();
            foreach (var c in VisibleColumns)
            {
                if (!c.OptionsFilter.AllowAutoFilter) continue;
                var tb = new TextBox { BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle, Text = keepText.TryGetValue(c, out var s) ? s : "" };
                var a = new CustomRowCellEditEventArgs(GridControl.AutoFilterRowHandle, c, null);
                CustomRowCellEdit?.Invoke(this, a);
                if (a.RepositoryItem?.Appearance.Font != null) tb.Font = a.RepositoryItem.Appearance.Font;
                tb.TextChanged += (s2, e2) => RefreshData();
                filterBoxes[c] = tb;
                panel.Controls.Add(tb);
            }
            PlaceFilterBoxes();
        }
        void PlaceFilterBoxes()
        {
            var g = Grid;
            if (g == null || filterBoxes.Count == 0) return;
            int h = 0;
            foreach (DataGridViewColumn dc in g.Columns)
            {
                if (!(dc.Tag is GridColumn c) || !filterBoxes.TryGetValue(c, out var tb)) continue;
                var r = g.GetColumnDisplayRectangle(dc.Index, false);
                tb.Visible = r.Width > 0;
                tb.SetBounds(g.Left + r.X, 0, r.Width, tb.PreferredHeight);
                h = Math.Max(h, tb.PreferredHeight);
            }
            if (h > 0) GridControl.FilterPanel.Height = h;
        }

        // ---------- DataGridView 구성 ----------
        internal override void OnGridControlSet() => LayoutChanged();

        /// <summary>열/모양/옵션을 DataGridView 에 다시 반영.</summary>
        public override void LayoutChanged()
        {
            var g = Grid;
            if (g == null || InitCount > 0 || GridControl.MainView != this) return;
            Hook(g);
            g.RowHeadersVisible = OptionsView.ShowIndicator;
            g.RowHeadersWidth = 24;
            g.ColumnHeadersVisible = OptionsView.ShowColumnHeaders;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            g.ScrollBars = VertScrollVisibility == ScrollVisibility.Never ? ScrollBars.Horizontal : ScrollBars.Both;
            var row = Appearance.Row;
            if (row.Font != null) g.DefaultCellStyle.Font = row.Font;
            if (!row.ForeColor.IsEmpty) g.DefaultCellStyle.ForeColor = row.ForeColor;
            if (!row.BackColor.IsEmpty) g.DefaultCellStyle.BackColor = row.BackColor;
            else if ((DevExpress.LookAndFeel.UserLookAndFeel.Default.SkinName ?? "").Contains("Black"))
            {
                // 어두운 스킨(Office 2019 Black): 프로그램이 흰 글자를 쓰므로 바탕만 어둡게 깐다
                g.BackgroundColor = g.DefaultCellStyle.BackColor = Color.FromArgb(37, 37, 38);
                if (row.ForeColor.IsEmpty) g.DefaultCellStyle.ForeColor = Color.Gainsboro;
            }
            if (!Appearance.Empty.BackColor.IsEmpty) g.BackgroundColor = Appearance.Empty.BackColor;
            if (!Appearance.FocusedRow.BackColor.IsEmpty) g.DefaultCellStyle.SelectionBackColor = Appearance.FocusedRow.BackColor;
            if (!Appearance.FocusedRow.ForeColor.IsEmpty) g.DefaultCellStyle.SelectionForeColor = Appearance.FocusedRow.ForeColor;
            if (Appearance.HeaderPanel.Font != null) g.ColumnHeadersDefaultCellStyle.Font = Appearance.HeaderPanel.Font;

            syncing = true;
            try
            {
                if (g.IsCurrentCellInEditMode) g.CancelEdit();
                g.RowCount = 0;
                g.Columns.Clear();
                foreach (var c in VisibleColumns)
                {
                    DataGridViewColumn dc = FieldType(c.FieldName) == typeof(bool) ? (DataGridViewColumn)new DataGridViewCheckBoxColumn() : new DataGridViewColumn(new GridTextCell());
                    dc.Tag = c;
                    dc.Name = c.Name ?? c.FieldName;
                    dc.HeaderText = c.GetCaption();
                    dc.ValueType = FieldType(c.FieldName) ?? typeof(object);
                    dc.MinimumWidth = Math.Max(2, c.MinWidth);
                    dc.Width = Math.Max(dc.MinimumWidth, c.Width);
                    dc.FillWeight = Math.Max(1, c.Width);
                    dc.SortMode = c.OptionsColumn.AllowSort == DefaultBoolean.False ? DataGridViewColumnSortMode.NotSortable : DataGridViewColumnSortMode.Programmatic;
                    dc.Resizable = c.OptionsColumn.AllowSize ? DataGridViewTriState.True : DataGridViewTriState.False;
                    if (c.OptionsColumn.FixedWidth) dc.AutoSizeMode = c == AutoFillColumn ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None;
                    if (c.AppearanceCell.Options.UseTextOptions || c.AppearanceCell.TextOptions.HAlignment != HorzAlignment.Default)
                        dc.DefaultCellStyle.Alignment = CellAlign(c.AppearanceCell.TextOptions.HAlignment);
                    if (c.AppearanceCell.Font != null) dc.DefaultCellStyle.Font = c.AppearanceCell.Font;
                    if (!c.AppearanceCell.ForeColor.IsEmpty) dc.DefaultCellStyle.ForeColor = c.AppearanceCell.ForeColor;
                    if (!c.AppearanceCell.BackColor.IsEmpty) dc.DefaultCellStyle.BackColor = c.AppearanceCell.BackColor;
                    if (c.AppearanceHeader.TextOptions.HAlignment != HorzAlignment.Default) dc.HeaderCell.Style.Alignment = CellAlign(c.AppearanceHeader.TextOptions.HAlignment);
                    if (c.AppearanceHeader.Font != null) dc.HeaderCell.Style.Font = c.AppearanceHeader.Font;
                    g.Columns.Add(dc);
                    if (c.SortOrder != DevExpress.Data.ColumnSortOrder.None)
                        dc.HeaderCell.SortGlyphDirection = c.SortOrder == DevExpress.Data.ColumnSortOrder.Ascending ? SortOrder.Ascending : SortOrder.Descending;
                }
            }
            finally { syncing = false; }
            BuildFilterRow();
            RefreshData();
        }
        static DataGridViewContentAlignment CellAlign(HorzAlignment h) =>
            h == HorzAlignment.Center ? DataGridViewContentAlignment.MiddleCenter : h == HorzAlignment.Far ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft;

        GridColumn ColumnAt(int dgvColumn) => dgvColumn >= 0 && Grid != null && dgvColumn < Grid.ColumnCount ? Grid.Columns[dgvColumn].Tag as GridColumn : null;
        int HandleAt(int dgvRow) => dgvRow >= 0 && dgvRow < order.Count ? order[dgvRow] : GridControl.InvalidRowHandle;
        MouseEventArgs ToControl(MouseEventArgs e) => new MouseEventArgs(e.Button, e.Clicks, e.X + Grid.Left, e.Y + Grid.Top, e.Delta);

        void Hook(DataGridView g)
        {
            if (hooked) return;
            hooked = true;
            g.VirtualMode = true;
            g.AutoGenerateColumns = false;
            g.AllowUserToAddRows = false;
            g.AllowUserToDeleteRows = false;
            g.AllowUserToResizeRows = false;
            g.AllowUserToOrderColumns = false;
            g.MultiSelect = false;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
            g.BorderStyle = System.Windows.Forms.BorderStyle.None;
            g.BackgroundColor = SystemColors.Window;
            g.CellValueNeeded += (s, e) => e.Value = GetRowCellValue(HandleAt(e.RowIndex), ColumnAt(e.ColumnIndex));
            g.CellValuePushed += (s, e) =>
            {
                int h = HandleAt(e.RowIndex); var c = ColumnAt(e.ColumnIndex);
                if (!IsValidRowHandle(h) || c == null) return;
                // Unlike DevExpress, which raises CellValueChanging while the editor's value
                // changes before it is posted, this stub raises it once. That happens on commit,
                // right before the value is written, with the same value CellValueChanged then
                // gets.
                CellValueChanging?.Invoke(this, new CellValueChangedEventArgs(h, c, e.Value));
                SetValue(list[h], c.FieldName, e.Value);
                CellValueChanged?.Invoke(this, new CellValueChangedEventArgs(h, c, e.Value));
            };
            g.CellFormatting += (s, e) =>
            {
                int h = HandleAt(e.RowIndex); var c = ColumnAt(e.ColumnIndex);
                if (c == null || h < 0) return;
                if (!editInit && !(e.Value is bool)) { e.Value = c.DisplayFormat.Format(e.Value); e.FormattingApplied = true; }
                if (RowCellStyle != null)
                {
                    var a = new AppearanceObject();
                    RowCellStyle(this, new RowCellStyleEventArgs(h, c, GetRowCellValue(h, c), a));
                    if (a.Font != null) e.CellStyle.Font = a.Font;
                    if (!a.ForeColor.IsEmpty) e.CellStyle.ForeColor = a.ForeColor;
                    if (!a.BackColor.IsEmpty) e.CellStyle.BackColor = a.BackColor;
                }
                if (!OptionsSelection.EnableAppearanceFocusedRow)
                {
                    e.CellStyle.SelectionBackColor = e.CellStyle.BackColor.IsEmpty ? g.DefaultCellStyle.BackColor : e.CellStyle.BackColor;
                    e.CellStyle.SelectionForeColor = e.CellStyle.ForeColor.IsEmpty ? g.DefaultCellStyle.ForeColor : e.CellStyle.ForeColor;
                }
            };
            g.CellPainting += (s, e) =>
            {
                if (CustomDrawCell == null || e.RowIndex < 0 || e.ColumnIndex < 0) return;
                int h = HandleAt(e.RowIndex); var c = ColumnAt(e.ColumnIndex);
                var style = e.CellStyle;
                var app = new AppearanceObject { Font = style.Font, ForeColor = style.ForeColor, BackColor = style.BackColor };
                var a = new RowCellCustomDrawEventArgs(e.Graphics, e.CellBounds, h, c, GetRowCellValue(h, c), e.FormattedValue?.ToString(), app,
                    () => e.Paint(e.ClipBounds, DataGridViewPaintParts.All));
                CustomDrawCell(this, a);
                if (a.Handled) e.Handled = true;
            };
            g.CurrentCellChanged += (s, e) =>
            {
                if (syncing) return;
                // 행이 남아 있는 동안 DataGridView 가 잠시 현재 셀을 비우는 것(핸들 생성 등)은 포커스 변경이 아님
                if (g.CurrentCell == null) { if (order.Count == 0) SetFocused(GridControl.InvalidRowHandle); return; }
                SetFocused(HandleAt(g.CurrentCell.RowIndex));
            };
            g.CellMouseClick += (s, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                var r = g.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false);
                int h = HandleAt(e.RowIndex); var c = ColumnAt(e.ColumnIndex);
                RowCellClick?.Invoke(this, new RowCellClickEventArgs(e.Button, e.Clicks, r.X + e.X + g.Left, r.Y + e.Y + g.Top, h, c, GetRowCellValue(h, c)));
                // Handled on RowCellClickEventArgs is never read, so setting it in a handler does
                // not stop this editor from opening. In DevExpress, Handled stops the default
                // click processing.
                if (e.Button == MouseButtons.Left && CanEdit(c) && !g.IsCurrentCellInEditMode) g.BeginEdit(true);
            };
            g.ColumnHeaderMouseClick += (s, e) =>
            {
                var c = ColumnAt(e.ColumnIndex);
                if (c == null || e.Button != MouseButtons.Left || c.OptionsColumn.AllowSort == DefaultBoolean.False) return;
                var next = c.SortOrder == DevExpress.Data.ColumnSortOrder.Ascending ? DevExpress.Data.ColumnSortOrder.Descending : DevExpress.Data.ColumnSortOrder.Ascending;
                foreach (var o in Columns) o.SortOrderSilent = DevExpress.Data.ColumnSortOrder.None;
                c.SortOrderSilent = next;
                foreach (DataGridViewColumn dc in g.Columns) dc.HeaderCell.SortGlyphDirection = dc.Tag == c ? (next == DevExpress.Data.ColumnSortOrder.Ascending ? SortOrder.Ascending : SortOrder.Descending) : SortOrder.None;
                RefreshData();
            };
            g.CellBeginEdit += (s, e) => { if (!CanEdit(ColumnAt(e.ColumnIndex))) e.Cancel = true; else editInit = true; };
            g.EditingControlShowing += (s, e) =>
            {
                editInit = false;
                var cell = g.CurrentCell;
                var a = new CustomRowCellEditEventArgs(HandleAt(cell?.RowIndex ?? -1), ColumnAt(cell?.ColumnIndex ?? -1), ColumnAt(cell?.ColumnIndex ?? -1)?.ColumnEdit);
                CustomRowCellEdit?.Invoke(this, a);
                if (a.RepositoryItem?.Appearance.Font != null) e.Control.Font = a.RepositoryItem.Appearance.Font;
                g.BeginInvoke(new MethodInvoker(() => { if (g.IsCurrentCellInEditMode) ShownEditor?.Invoke(this, EventArgs.Empty); }));
            };
            g.DataError += (s, e) => { e.ThrowException = false; };
            g.MouseDown += (s, e) => MouseDown?.Invoke(this, ToControl(e));
            g.MouseUp += (s, e) => MouseUp?.Invoke(this, ToControl(e));
            g.Click += (s, e) => Click?.Invoke(this, e);
            g.DoubleClick += (s, e) => DoubleClick?.Invoke(this, e);
            g.KeyDown += (s, e) => KeyDown?.Invoke(this, e);
            g.ColumnWidthChanged += (s, e) => PlaceFilterBoxes();
            g.Scroll += (s, e) => PlaceFilterBoxes();
            g.SizeChanged += (s, e) => PlaceFilterBoxes();
        }

        /// <summary>pt(GridControl 좌표) 아래의 행/열.</summary>
        public ViewInfo.GridHitInfo CalcHitInfo(Point pt)
        {
            var hi = new ViewInfo.GridHitInfo { HitPoint = pt, RowHandle = GridControl.InvalidRowHandle };
            var g = Grid;
            if (g == null) return hi;
            if (GridControl.FilterPanel.Visible && GridControl.FilterPanel.Bounds.Contains(pt)) { hi.RowHandle = GridControl.AutoFilterRowHandle; return hi; }
            var t = g.HitTest(pt.X - g.Left, pt.Y - g.Top);
            hi.Column = ColumnAt(t.ColumnIndex);
            if (t.RowIndex >= 0 && (t.Type == DataGridViewHitTestType.Cell || t.Type == DataGridViewHitTestType.RowHeader))
            {
                hi.RowHandle = HandleAt(t.RowIndex);
                hi.InRow = true;
                hi.InRowCell = t.Type == DataGridViewHitTestType.Cell;
            }
            return hi;
        }
        public ViewInfo.GridHitInfo CalcHitInfo(int x, int y) => CalcHitInfo(new Point(x, y));
    }

    /// <summary>편집 중 ActiveEditor 로 보이는 TextEdit(셀 편집 컨트롤).</summary>
    internal sealed class GridTextEditor : TextEdit, IDataGridViewEditingControl
    {
        bool changed;
        public DataGridView EditingControlDataGridView { get; set; }
        public object EditingControlFormattedValue { get => Text; set => Text = value?.ToString() ?? ""; }
        public int EditingControlRowIndex { get; set; }
        public bool EditingControlValueChanged { get => changed; set => changed = value; }
        public Cursor EditingPanelCursor => Cursors.IBeam;
        public bool RepositionEditingControlOnValueChange => false;
        public void ApplyCellStyleToEditingControl(DataGridViewCellStyle s) { Font = s.Font; ForeColor = s.ForeColor; BackColor = s.BackColor; BorderStyle = System.Windows.Forms.BorderStyle.None; }
        public bool EditingControlWantsInputKey(Keys key, bool dataGridViewWantsInputKey)
        {
            switch (key & Keys.KeyCode)
            {
                case Keys.Left: return SelectionStart > 0 || SelectionLength > 0;
                case Keys.Right: return SelectionStart < Text.Length || SelectionLength > 0;
                case Keys.Home: case Keys.End: case Keys.Delete: return true;
                default: return !dataGridViewWantsInputKey;
            }
        }
        public object GetEditingControlFormattedValue(DataGridViewDataErrorContexts context) => Text;
        public void PrepareEditingControlForEdit(bool selectAll) { if (selectAll) SelectAll(); else SelectionStart = Text.Length; }
        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            if (EditingControlDataGridView == null) return;
            changed = true;
            EditingControlDataGridView.NotifyCurrentCellDirty(true);
        }
    }

    internal sealed class GridTextCell : DataGridViewTextBoxCell
    {
        public override Type EditType => typeof(GridTextEditor);
        public override void InitializeEditingControl(int rowIndex, object initialFormattedValue, DataGridViewCellStyle style)
        {
            base.InitializeEditingControl(rowIndex, initialFormattedValue, style);
            if (DataGridView.EditingControl is GridTextEditor t) t.Text = initialFormattedValue?.ToString() ?? "";
        }
    }
}

namespace DevExpress.XtraGrid.Views.Grid.ViewInfo
{
    public partial class GridHitInfo
    {
        public bool InRow { get; internal set; }
        public bool InRowCell { get; internal set; }
        public int RowHandle { get; internal set; }
        public Columns.GridColumn Column { get; internal set; }
        public Point HitPoint { get; internal set; }
    }
}

namespace DevExpress.XtraGrid.Views.BandedGrid
{
    /// <summary>밴드 머리줄 없는 GridView 로 대신함.</summary>
    public partial class BandedGridView : GridView { }
}

namespace DevExpress.XtraGrid.Columns
{
    public enum AutoFilterCondition { Default, Contains }

    public partial class OptionsColumn
    {
        public bool AllowEdit { get; set; } = true;
        public bool AllowSize { get; set; } = true;
        public bool FixedWidth { get; set; }
        public bool ReadOnly { get; set; }
        public DefaultBoolean AllowSort { get; set; }
    }
    public partial class OptionsColumnFilter
    {
        public bool AllowFilter { get; set; } = true;
        public bool AllowAutoFilter { get; set; } = true;
        public AutoFilterCondition AutoFilterCondition { get; set; }
    }

    /// <summary>열 정의. 값이 바뀌면 속한 뷰의 배치를 다시 함.</summary>
    public partial class GridColumn
    {
        string caption, fieldName; bool visible; int visibleIndex = -1, width = 75, minWidth = 20, maxWidth;
        DevExpress.Data.ColumnSortOrder sortOrder;
        internal GridView View;
        public GridColumn()
        {
            foreach (var a in new[] { AppearanceCell, AppearanceHeader }) a.Changed += (s, e) => Changed();
        }
        void Changed() => View?.LayoutChanged();
        public string Name { get; set; }
        public string FieldName { get => fieldName; set { fieldName = value; Changed(); } }
        public string Caption { get => caption; set { caption = value; Changed(); } }
        public bool Visible
        {
            get => visible;
            set { if (visible == value) return; visible = value; if (value && visibleIndex < 0) visibleIndex = View?.Columns.Count(c => c.visible && c != this) ?? 0; if (!value) visibleIndex = -1; Changed(); }
        }
        public int VisibleIndex
        {
            get => visibleIndex;
            set { visibleIndex = value; visible = value >= 0; Changed(); }
        }
        public int Width { get => width; set { width = value; Changed(); } }
        public int MinWidth { get => minWidth; set { minWidth = value; Changed(); } }
        /// <summary>
        /// Stored only. LayoutChanged never applies it to the DataGridView column and the setter
        /// skips Changed, so a column can grow past it, unlike in DevExpress.
        /// </summary>
        public int MaxWidth { get => maxWidth; set { maxWidth = value; } }
        public DevExpress.Data.ColumnSortOrder SortOrder { get => sortOrder; set { sortOrder = value; Changed(); } }
        internal DevExpress.Data.ColumnSortOrder SortOrderSilent { set => sortOrder = value; }
        public int SortIndex { get; set; } = -1;
        public FormatInfo DisplayFormat { get; } = new FormatInfo();
        public OptionsColumn OptionsColumn { get; } = new OptionsColumn();
        public OptionsColumnFilter OptionsFilter { get; } = new OptionsColumnFilter();
        public AppearanceObject AppearanceCell { get; } = new AppearanceObject();
        public AppearanceObject AppearanceHeader { get; } = new AppearanceObject();
        public RepositoryItem ColumnEdit { get; set; }
        public object Tag { get; set; }
        public string ToolTip { get; set; }
        public string GetCaption() => string.IsNullOrEmpty(caption) ? fieldName ?? "" : caption;
        public override string ToString() => GetCaption();
    }

    public partial class GridColumnCollection : IEnumerable<GridColumn>
    {
        readonly List<GridColumn> items = new List<GridColumn>();
        readonly GridView view;
        internal GridColumnCollection(GridView view) { this.view = view; }
        public int Count => items.Count;
        public GridColumn this[int index] => items[index];
        /// <summary>FieldName(없으면 Name)으로 찾음. 없으면 null.</summary>
        public GridColumn this[string fieldName] => items.FirstOrDefault(c => c.FieldName == fieldName) ?? items.FirstOrDefault(c => c.Name == fieldName);
        public void Add(GridColumn column) { if (column == null || items.Contains(column)) return; column.View = view; items.Add(column); view.LayoutChanged(); }
        public void AddRange(GridColumn[] columns) { view.BeginInit(); foreach (var c in columns) Add(c); view.EndInit(); }
        public GridColumn AddVisible(string fieldName) => AddVisible(fieldName, fieldName);
        public GridColumn AddVisible(string fieldName, string caption)
        {
            var c = new GridColumn { FieldName = fieldName, Caption = caption };
            c.View = view;
            c.Visible = true;
            Add(c);
            return c;
        }
        public void Remove(GridColumn column) { if (items.Remove(column)) { column.View = null; view.LayoutChanged(); } }
        public void Clear() { foreach (var c in items) c.View = null; items.Clear(); view.LayoutChanged(); }
        public int IndexOf(GridColumn column) => items.IndexOf(column);
        public IEnumerator<GridColumn> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}

namespace DevExpress.XtraGrid.Menu
{
    /// <summary>뷰의 팝업 메뉴: Show(pt) 는 GridControl 좌표 pt 에 띄움.</summary>
    public partial class ViewMenu : DevExpress.Utils.Menu.DXPopupMenu
    {
        public ViewMenu(BaseView view) { View = view; }
        public BaseView View { get; }
        public void Show(Point pt) => ShowPopup(View?.GridControl, pt);
    }
}
