using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    // One row of an ItemsCard.
    public class Item
    {
        internal readonly Tone Tone;
        internal readonly string Title, Detail;
        internal readonly List<KeyValuePair<string, Tone>> Chips = new List<KeyValuePair<string, Tone>>();
        internal string ActionText, ActionGlyph;
        internal Action Action;

        public Item(Tone tone, string title, string detail)
        {
            Tone = tone;
            Title = title;
            Detail = detail;
        }

        public string Glyph { get; set; }
        public string Value { get; set; }
        // The value in the normal text colour, for counts that are neither good nor bad.
        public bool PlainValue { get; set; }

        public void Chip(string text, Tone tone)
        {
            if (!string.IsNullOrEmpty(text)) Chips.Add(new KeyValuePair<string, Tone>(text, tone));
        }

        public Item WithAction(string text, string glyph, Action action)
        {
            ActionText = text;
            ActionGlyph = glyph;
            Action = action;
            return this;
        }
    }

    // A titled list: each row has a tone glyph, a bold title with chips, wrapped detail, a value
    // on the right and an optional button.
    public class ItemsCard : CardBase
    {
        const int GlyphW = 28, RowGap = 10;
        List<Item> items = new List<Item>();
        // One per item, null where the item has no action; pool holds them all.
        readonly List<FlatButton> buttons = new List<FlatButton>(), pool = new List<FlatButton>();
        string empty;

        public ItemsCard(Theme t, string title) : base(t) { Heading = title; }

        public string TitleNote { get { return Note; } set { Note = value; Changed(); } }
        public string EmptyText { get { return empty; } set { empty = value; Changed(); } }

        public void SetItems(List<Item> list)
        {
            items = list != null ? new List<Item>(list) : new List<Item>();
            buttons.Clear();
            int n = 0;
            foreach (Item it in items)
                buttons.Add(it.Action == null ? null
                    : Button(pool, n++, it.ActionText, it.ActionGlyph, ButtonKind.Secondary, it.Action));
            for (int i = n; i < pool.Count; i++) pool[i].Visible = false;
            Changed();
        }

        internal override int Render(Graphics g, int width)
        {
            int w = width - 2 * Pad, y = Pad + DrawTitle(g, width);
            if (items.Count == 0)
                return y + Theme.Block(g, empty, theme.Body, theme.Muted, Pad, y, w) + Pad;
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0)
                {
                    if (g != null) using (var p = new Pen(theme.Track)) g.DrawLine(p, Pad, y + RowGap, Pad + w, y + RowGap);
                    y += 2 * RowGap + 1;
                }
                y += Row(g, items[i], buttons[i], y, width);
            }
            return y + Pad;
        }

        // Lays out (and with g, paints) one row starting at y; returns its height. The text and
        // the button are centred on each other.
        int Row(Graphics g, Item it, FlatButton b, int y, int width)
        {
            int right = width - Pad;
            if (b != null) right -= b.Width + 12;
            Size vs = Theme.Measure(it.Value, theme.Body);
            int vw = Math.Min(vs.Width, (width - 2 * Pad) / 3);
            if (vw > 0) right -= vw + 12;
            int tx = Pad + GlyphW, tw = Math.Max(40, right - tx);
            int lineH = Math.Max(Theme.Measure("Ag", theme.Bold).Height, theme.ChipSize("A").Height);

            int th = Lines(null, it, tx, 0, tw, lineH), bh = b != null ? b.Height : 0;
            int h = Math.Max(th, bh), ty = y + (h - th) / 2;
            Lines(g, it, tx, ty, tw, lineH);
            theme.Glyph(g, it.Glyph, theme.BigIcons, theme.ToneColor(it.Tone), new Rectangle(Pad, ty, GlyphW - 6, lineH));
            if (vw > 0)
                Theme.Draw(g, it.Value, theme.Body, it.PlainValue ? theme.Text : theme.ValueColor(it.Tone),
                    new Rectangle(right + 12, ty + (lineH - vs.Height) / 2, vw, vs.Height), TextFormatFlags.Right);
            if (b != null) Place(b, width - Pad - b.Width, y + (h - bh) / 2, width);
            return h;
        }

        // The title on one line when it fits, with the chips after it (else it wraps and the
        // chips start below), then the detail. Returns the height.
        int Lines(Graphics g, Item it, int tx, int y, int tw, int lineH)
        {
            int ty = y, cx;
            Size ts = Theme.Measure(it.Title, theme.Bold);
            if (ts.Width <= tw)
            {
                Theme.Draw(g, it.Title, theme.Bold, theme.Text, new Rectangle(tx, ty + (lineH - ts.Height) / 2, ts.Width, ts.Height), 0);
                cx = tx + ts.Width + 8;
            }
            else
            {
                ty += Theme.Block(g, it.Title, theme.Bold, theme.Text, tx, ty, tw) - lineH;
                cx = tx + tw;
            }
            foreach (var chip in it.Chips)
            {
                Size cs = theme.ChipSize(chip.Key);
                if (cx + cs.Width > tx + tw && cx > tx)
                {
                    ty += lineH + 4;
                    cx = tx;
                }
                theme.Chip(g, chip.Key, chip.Value, cx, ty + (lineH - cs.Height) / 2);
                cx += cs.Width + 6;
            }
            ty += lineH;
            if (!string.IsNullOrEmpty(it.Detail))
                ty += 2 + Theme.Block(g, it.Detail, theme.Body, theme.Muted, tx, ty + 2, tw);
            return ty - y;
        }
    }
}
