// Stand-in for ScottPlot.WinForms (the WinForms control package of ScottPlot 5), which no registry
// here serves. FormsPlot is a Control holding a real ScottPlot.Plot (ScottPlot 5 core): it renders
// the plot to a bitmap on Refresh() and on resize and paints that bitmap on itself. Mouse events are
// the Control's own; the built-in pan/zoom processor is only a switch (HEALER turns it off).
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ScottPlot.WinForms
{
    /// <summary>Switch for the control's built-in mouse pan/zoom.</summary>
    public class UserInputProcessor
    {
        public bool IsEnabled { get; set; } = true;
    }

    public class FormsPlot : Control
    {
        Bitmap _image;

        public Plot Plot { get; } = new Plot();
        public UserInputProcessor UserInputProcessor { get; } = new UserInputProcessor();

        public FormsPlot()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        /// <summary>Renders the plot at the control's size and repaints.</summary>
        public override void Refresh()
        {
            Render();
            base.Refresh();
        }

        void Render()
        {
            int w = Math.Max(1, ClientSize.Width), h = Math.Max(1, ClientSize.Height);
            byte[] png = Plot.GetImage(w, h).GetImageBytes(ImageFormat.Png);
            Bitmap bmp;
            using (var ms = new MemoryStream(png)) bmp = new Bitmap(ms);
            Bitmap old = _image;
            _image = bmp;
            old?.Dispose();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (Width > 0 && Height > 0) { Render(); Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (_image == null || _image.Width != Math.Max(1, ClientSize.Width) || _image.Height != Math.Max(1, ClientSize.Height)) Render();
            e.Graphics.DrawImageUnscaled(_image, 0, 0);
            base.OnPaint(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { _image?.Dispose(); _image = null; }
            base.Dispose(disposing);
        }
    }
}
