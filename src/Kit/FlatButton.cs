using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    // A flat, custom-painted button: Primary is filled with the accent colour, Secondary is
    // outlined. It sizes its own width to its text.
    public class FlatButton : Control
    {
        internal const int ButtonHeight = 32;
        const int Side = 14, GlyphW = 16, GlyphGap = 8;
        readonly Theme t;
        readonly ToolTip tip;
        string glyph;

        // Read when clicked or painted, so a card can reuse a button for a new action.
        internal Action Action;
        internal ButtonKind Kind;

        internal FlatButton(Theme t, string text, string glyph, ButtonKind kind, string tooltip, Action click)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            // A click must not take the focus: under Mono the wheel goes to the focused control,
            // and the clicked button may be hidden by its own action.
            SetStyle(ControlStyles.Selectable, false);
            this.t = t;
            Kind = kind;
            this.glyph = glyph;
            Action = click;
            Font = t.Body;
            Cursor = Cursors.Hand;
            Text = text;
            Size = new Size(PreferredWidth(), ButtonHeight);
            if (!string.IsNullOrEmpty(tooltip))
            {
                tip = new ToolTip();
                tip.SetToolTip(this, tooltip);
            }
        }

        public string Glyph
        {
            get { return glyph; }
            set { glyph = value; Width = PreferredWidth(); Invalidate(); }
        }

        bool ShowGlyph { get { return t.Icons != null && !string.IsNullOrEmpty(glyph); } }

        int PreferredWidth()
        {
            return Side * 2 + Theme.Measure(Text, Font).Width + (ShowGlyph ? GlyphW + GlyphGap : 0);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            if (t != null) Width = PreferredWidth();
            Invalidate();
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (Action != null) Action();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The corners outside the rounded shape show whatever the button sits on.
            g.Clear(Parent != null ? Parent.BackColor : t.Card);
            bool primary = Kind == ButtonKind.Primary;
            Color fill = primary ? t.Accent : t.Card;
            Color fore = primary ? Color.White : t.Text;
            Theme.Fill(g, new Rectangle(0, 0, Width - 1, Height - 1), 6, fill, primary ? fill : t.Border);
            int x = Side;
            if (ShowGlyph)
            {
                t.Glyph(g, glyph, t.Icons, primary ? fore : t.Accent, new Rectangle(x, 0, GlyphW, Height));
                x += GlyphW + GlyphGap;
            }
            Theme.Draw(g, Text, Font, fore, new Rectangle(x, 0, Width - x - Side + 4, Height), TextFormatFlags.VerticalCenter);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && tip != null) tip.Dispose();
            base.Dispose(disposing);
        }
    }
}
