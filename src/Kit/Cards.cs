using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    // A rounded card in the window's grid. Each card has one Render method that measures (g
    // null) and paints, so the height the layout asks for is the height that gets drawn.
    public abstract class CardBase : Control
    {
        internal const int Pad = 16;
        internal readonly Theme theme;
        internal string Heading, Note;
        // The outline; message and notice cards take their tone's colour.
        internal Color Edge;

        protected CardBase(Theme t)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            theme = t;
            Edge = t.Border;
            BackColor = t.Card;
            Span = 12;
        }

        // How many of the window's 12 grid columns the card takes.
        public int Span { get; set; }

        // Paints the content when g is set; always returns the height needed at this width.
        internal abstract int Render(Graphics g, int width);

        // Child controls move only for the card's real width: layout also measures at trial widths.
        internal void Place(Control c, int x, int y, int width)
        {
            if (width == Width) c.Location = new Point(x, y);
        }

        internal void Changed()
        {
            Render(null, Width);
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Render(null, Width);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent != null ? Parent.BackColor : theme.Back);
            Theme.Fill(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), 8, BackColor, Edge);
            Render(e.Graphics, Width);
        }

        // The title, with its note after it when both fit on one line, else wrapped below.
        // Returns the height used, with the space under it.
        internal int DrawTitle(Graphics g, int width)
        {
            if (string.IsNullOrEmpty(Heading)) return 0;
            int w = width - 2 * Pad;
            Size ts = Theme.Measure(Heading, theme.CardTitle), ns = Theme.Measure(Note, theme.Small);
            int tw = Math.Min(ts.Width, w), h = ts.Height;
            Theme.Draw(g, Heading, theme.CardTitle, theme.Text, new Rectangle(Pad, Pad, tw, h), 0);
            if (ns.Width > 0 && tw + 10 + ns.Width <= w)
                Theme.Draw(g, Note, theme.Small, theme.Muted, new Rectangle(Pad + tw + 10, Pad + h - ns.Height - 1, ns.Width, ns.Height), 0);
            else if (ns.Width > 0)
                h += 2 + Theme.Block(g, Note, theme.Small, theme.Muted, Pad, Pad + h + 2, w);
            return h + 12;
        }

        // Button i of the pool, made or reused. Buttons are never disposed: the one clicked may
        // be the one its own action re-labels, and Mono reports X errors for a window disposed
        // under the pointer. The caller hides the ones it no longer uses.
        internal FlatButton Button(List<FlatButton> pool, int i, string text, string glyph, ButtonKind kind, Action action)
        {
            if (i == pool.Count)
            {
                pool.Add(new FlatButton(theme, text, glyph, kind, null, action));
                Controls.Add(pool[i]);
                return pool[i];
            }
            FlatButton b = pool[i];
            b.Kind = kind;
            b.Text = text;
            b.Glyph = glyph;
            b.Action = action;
            b.Visible = true;
            return b;
        }

        // Wrapped text with a button at the right, centred on each other. Returns the height.
        internal int TextAndButton(Graphics g, int width, string text, Font f, FlatButton b)
        {
            int bw = b.Visible ? b.Width + Pad : 0, w = width - 2 * Pad - bw;
            int th = Theme.Block(null, text, f, theme.Text, 0, 0, w), h = Math.Max(th, bw > 0 ? b.Height : 0);
            Theme.Block(g, text, f, theme.Text, Pad, 12 + (h - th) / 2, w);
            if (bw > 0) Place(b, width - Pad - b.Width, 12 + (h - b.Height) / 2, width);
            return h + 24;
        }

        // The visible buttons in a row at y. Returns the y below them.
        internal int ButtonRow(IEnumerable<FlatButton> buttons, int y, int width)
        {
            int x = Pad;
            foreach (FlatButton b in buttons.Where(b => b.Visible))
            {
                Place(b, x, y, width);
                x += b.Width + 8;
            }
            return x > Pad ? y + FlatButton.ButtonHeight : y - 14;
        }
    }

    // A line of news above the cards, tinted in its tone, with an optional action button.
    public class NoticeCard : CardBase
    {
        readonly FlatButton button;
        string text;

        public NoticeCard(Theme t) : base(t)
        {
            button = new FlatButton(t, "", null, ButtonKind.Secondary, null, null);
            Controls.Add(button);
        }

        public bool HasContent { get { return !string.IsNullOrEmpty(text); } }

        public void Set(Tone tone, string text, string actionText, Action action)
        {
            this.text = text;
            BackColor = theme.ToneTint(tone);
            Edge = ControlPaint.Light(theme.ToneColor(tone), 0.9f);
            button.Text = actionText ?? "";
            button.Action = action;
            button.Visible = !string.IsNullOrEmpty(actionText) && action != null;
            Changed();
        }

        internal override int Render(Graphics g, int width)
        {
            return TextAndButton(g, width, text, theme.Body, button);
        }
    }

    // One big number: label, value and unit, an optional bar and chip, and a line of detail.
    public class StatCard : CardBase
    {
        string label, value, unit, detail, chip;
        Tone tone;
        double? fraction;

        public StatCard(Theme t, string label) : base(t) { this.label = label; }

        public string Label { get { return label; } set { label = value; Changed(); } }
        public double? Fraction { get { return fraction; } set { fraction = value; Changed(); } }
        public string ChipText { get { return chip; } set { chip = value; Changed(); } }

        public void Set(string value, string unit, string detail, Tone tone)
        {
            this.value = value;
            this.unit = unit;
            this.detail = detail;
            this.tone = tone;
            Changed();
        }

        internal override int Render(Graphics g, int width)
        {
            int w = width - 2 * Pad, y = Pad;
            Size cs = string.IsNullOrEmpty(chip) ? Size.Empty : theme.Chip(g, chip, tone, width - Pad - theme.ChipSize(chip).Width, y);
            int lh = Theme.Block(g, label, theme.Body, theme.Muted, Pad, y, w - (cs.Width > 0 ? cs.Width + 8 : 0));
            y += Math.Max(lh, cs.Height) + 4;

            // The unit follows the value on its baseline; in a narrow card a long value wraps and
            // the unit goes below.
            Size vs = Theme.Measure(value, theme.Big), us = Theme.Measure(unit, theme.Body);
            Color vc = theme.ValueColor(tone);
            if (vs.Width + (us.Width > 0 ? 6 + us.Width : 0) <= w)
            {
                Theme.Draw(g, value, theme.Big, vc, new Rectangle(Pad, y, vs.Width, vs.Height), 0);
                Theme.Draw(g, unit, theme.Body, theme.Muted,
                    new Rectangle(Pad + vs.Width + 6, y + vs.Height * 7 / 8 - us.Height, us.Width, us.Height), 0);
                y += vs.Height + 6;
            }
            else
            {
                y += Theme.Block(g, value, theme.Big, vc, Pad, y, w);
                y += Theme.Block(g, unit, theme.Body, theme.Muted, Pad, y, w) + 6;
            }

            if (fraction != null)
            {
                if (g != null)
                {
                    Theme.Fill(g, new Rectangle(Pad, y, w, 6), 3, theme.Track, Color.Empty);
                    int fw = (int)Math.Round(w * Math.Max(0, Math.Min(1, fraction.Value)));
                    if (fw > 0) Theme.Fill(g, new Rectangle(Pad, y, Math.Max(fw, 6), 6), 3, theme.ToneColor(tone), Color.Empty);
                }
                y += 16;
            }
            return y + Theme.Block(g, detail, theme.Body, theme.Muted, Pad, y, w) + Pad;
        }
    }

    // Two columns: names in grey, values in their tone.
    public class KeyValueCard : CardBase
    {
        readonly List<(string Key, string Value, Tone Tone)> rows = new List<(string Key, string Value, Tone Tone)>();

        public KeyValueCard(Theme t, string title) : base(t) { Heading = title; }

        public IReadOnlyList<(string Key, string Value, Tone Tone)> Rows { get { return rows; } }

        public void Clear() { rows.Clear(); Changed(); }

        public void Add(string key, string value) { Add(key, value, Tone.Neutral); }

        public void Add(string key, string value, Tone tone)
        {
            rows.Add((key, value, tone));
            Changed();
        }

        internal override int Render(Graphics g, int width)
        {
            int w = width - 2 * Pad, y = Pad + DrawTitle(g, width);
            // The name column fits the longest name, up to 45% of the width.
            int kw = Math.Min(w * 45 / 100, rows.Select(r => Theme.Measure(r.Key, theme.Body).Width).DefaultIfEmpty(0).Max());
            for (int i = 0; i < rows.Count; i++)
            {
                if (i > 0)
                {
                    if (g != null) using (var p = new Pen(theme.Track)) g.DrawLine(p, Pad, y + 6, Pad + w, y + 6);
                    y += 13;
                }
                int kh = Theme.Block(g, rows[i].Key, theme.Body, theme.Muted, Pad, y, kw);
                y += Math.Max(kh, Theme.Block(g, rows[i].Value, theme.Body, theme.ValueColor(rows[i].Tone), Pad + kw + 16, y, w - kw - 16));
            }
            return y + Pad;
        }
    }

    // An offer: title, a line of text and two buttons running the current actions.
    public class CtaCard : CardBase
    {
        readonly FlatButton[] buttons;
        string text;

        public CtaCard(Theme t) : base(t)
        {
            buttons = new[] {
                new FlatButton(t, "", null, ButtonKind.Primary, null, () => { if (PrimaryAction != null) PrimaryAction(); }),
                new FlatButton(t, "", null, ButtonKind.Secondary, null, () => { if (SecondaryAction != null) SecondaryAction(); }) };
            Controls.AddRange(buttons);
        }

        public Action PrimaryAction { get; set; }
        public Action SecondaryAction { get; set; }

        public void Set(string title, string text, string primaryText, string secondaryText)
        {
            Heading = title;
            this.text = text;
            buttons[0].Text = primaryText ?? "";
            buttons[1].Text = secondaryText ?? "";
            buttons[0].Visible = !string.IsNullOrEmpty(primaryText);
            buttons[1].Visible = !string.IsNullOrEmpty(secondaryText);
            Changed();
        }

        internal override int Render(Graphics g, int width)
        {
            int y = Pad + DrawTitle(g, width);
            y += Theme.Block(g, text, theme.Body, theme.Muted, Pad, y, width - 2 * Pad) + 14;
            return ButtonRow(buttons, y, width) + Pad;
        }
    }

    // The last card: a link to the maker's other apps.
    public class ToolsCard : CardBase
    {
        readonly FlatButton button;

        public ToolsCard(Theme t, AppWindow owner) : base(t)
        {
            button = new FlatButton(t, "See all tools", "\uE71D", ButtonKind.Secondary, "Opens lanmelio.com in your browser",
                () => Links.Open(owner, SiteLinks.Go("apps")));
            Controls.Add(button);
        }

        internal override int Render(Graphics g, int width)
        {
            return TextAndButton(g, width, "More free tools for your PC", theme.Bold, button);
        }
    }

    // Shown alone in place of the cards: what is going on or went wrong, and what to do next.
    // The window keeps one and resets it.
    public class MessageCard : CardBase
    {
        readonly List<FlatButton> buttons = new List<FlatButton>();
        int used;
        string detail;

        internal MessageCard(Theme t) : base(t) { }

        internal void Reset(Tone tone, string title, string detail)
        {
            used = 0;
            buttons.ForEach(b => b.Visible = false);
            this.detail = detail;
            Heading = title;
            Edge = theme.ToneColor(tone);
            Changed();
        }

        public void AddAction(string text, ButtonKind kind, string glyph, Action click)
        {
            Button(buttons, used++, text, glyph, kind, click);
            Changed();
        }

        internal override int Render(Graphics g, int width)
        {
            int y = Pad + DrawTitle(g, width);
            y += Theme.Block(g, detail, theme.Body, theme.Text, Pad, y, width - 2 * Pad) + 16;
            return ButtonRow(buttons, y, width) + Pad;
        }
    }
}
