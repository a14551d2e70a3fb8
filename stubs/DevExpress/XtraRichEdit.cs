// Stand-in for DevExpress WinForms rich text editor (DevExpress.XtraRichEdit, .XtraRichEdit.API.Native).
// Maps: RichEditControl → RichTextBox; Document.AppendText/Range/CaretPosition work on its text; view type, rulers and
// section margins are layout settings of the real editor and are kept as values only (no effect on the RichTextBox).
using System.Collections.Generic;
using System.Windows.Forms;
using DevExpress.XtraRichEdit.API.Native;

namespace DevExpress.XtraRichEdit
{
    public enum RichEditViewType { PrintLayout, Simple }
    public enum RichEditRulerVisibility { Auto, Visible, Hidden }

    public partial class RulerOptions { public RichEditRulerVisibility Visibility { get; set; } }
    public partial class RichEditControlOptions
    {
        public RulerOptions HorizontalRuler { get; } = new RulerOptions();
        public RulerOptions VerticalRuler { get; } = new RulerOptions();
    }

    public partial class RichEditControl : RichTextBox, System.ComponentModel.ISupportInitialize
    {
        public RichEditControl() { Document = new Document(this); }
        public Document Document { get; }
        public RichEditViewType ActiveViewType { get; set; } = RichEditViewType.PrintLayout;
        public RichEditControlOptions Options { get; } = new RichEditControlOptions();
        void System.ComponentModel.ISupportInitialize.BeginInit() { }
        void System.ComponentModel.ISupportInitialize.EndInit() { }
    }
}

namespace DevExpress.XtraRichEdit.API.Native
{
    public partial class DocumentPosition
    {
        internal DocumentPosition(int pos) { Pos = pos; }
        internal int Pos;
        public int ToInt() => Pos;
        public override string ToString() => Pos.ToString();
    }
    public partial class DocumentRange
    {
        internal DocumentRange(int start, int end) { Start = new DocumentPosition(start); End = new DocumentPosition(end); }
        public DocumentPosition Start { get; }
        public DocumentPosition End { get; }
        public int Length => End.Pos - Start.Pos;
    }
    public partial class SectionMargins
    {
        public float Left { get; set; }
        public float Right { get; set; }
        public float Top { get; set; }
        public float Bottom { get; set; }
    }
    public partial class Section { public SectionMargins Margins { get; } = new SectionMargins(); }

    public partial class Document
    {
        readonly RichTextBox box;
        internal Document(RichTextBox box) { this.box = box; }
        /// <summary>
        /// Sections here is a plain list that starts with one section and never changes with the
        /// text. In DevExpress the document manages its section collection itself, and that
        /// collection follows the section breaks in the content.
        /// </summary>
        public List<Section> Sections { get; } = new List<Section> { new Section() };
        public string Text { get => box.Text; set => box.Text = value; }
        public DocumentRange Range => new DocumentRange(0, box.TextLength);
        public DocumentRange AppendText(string text)
        {
            int start = box.TextLength;
            box.AppendText(text ?? "");
            return new DocumentRange(start, box.TextLength);
        }
        public DocumentPosition CaretPosition
        {
            get => new DocumentPosition(box.SelectionStart);
            set { box.SelectionStart = value?.Pos ?? 0; box.SelectionLength = 0; box.ScrollToCaret(); }
        }
    }
}
