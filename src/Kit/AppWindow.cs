using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    // The app's window: a header with the mark, title, subtitle and buttons, and below it the
    // cards on a scrolling 12-column grid. All layout is done here in code (Mono's anchoring
    // and auto-scrolling are unreliable).
    public class AppWindow : Form, IMessageFilter
    {
        const int HeaderH = 68, Gap = 12, Outer = 16, ScrollW = 16, WheelStep = 60;
        readonly AppHeader header;
        readonly Panel view, canvas;
        readonly VScrollBar bar;
        // One card for both the busy state and messages.
        readonly MessageCard message;
        List<CardBase> cards = new List<CardBase>();
        int offset;
        // Set while Relayout sets up the scroll bar, whose clamping would otherwise move offset.
        bool placing;

        public AppWindow(MarkStyle mark)
        {
            T = new Theme();
            Text = AppInfo.ProductName;
            Font = T.Body;
            BackColor = T.Back;
            StartPosition = FormStartPosition.Manual;

            header = new AppHeader(T, mark ?? MarkStyle.Parse(AppInfo.ProductName));
            // The cards sit on a canvas as tall as all of them; scrolling moves it in the view.
            view = new Panel { BackColor = T.Back };
            canvas = new Panel { BackColor = T.Back };
            bar = new VScrollBar { Visible = false, SmallChange = 40 };
            bar.ValueChanged += (s, e) =>
            {
                if (placing) return;
                offset = bar.Value;
                canvas.Top = -offset;
            };
            message = new MessageCard(T);
            view.Controls.Add(canvas);
            view.Controls.Add(bar);
            view.Resize += (s, e) => Relayout();
            Controls.Add(header);
            Controls.Add(view);
            Arrange();
        }

        // The size the window opens at, made to fit the screen.
        public Size InitialSize { get; set; }
        public string PrivacyText { get; set; }
        public Theme T { get; private set; }
        public AppHeader Header { get { return header; } }

        protected override void OnLoad(EventArgs e)
        {
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            Size s = InitialSize.IsEmpty ? Size : InitialSize;
            Size = new Size(Math.Min(s.Width, wa.Width), Math.Min(s.Height, wa.Height));
            Location = new Point(wa.X + (wa.Width - Width) / 2, wa.Y + (wa.Height - Height) / 2);
            base.OnLoad(e);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Arrange();
        }

        void Arrange()
        {
            int w = ClientSize.Width, h = Math.Max(0, ClientSize.Height - HeaderH);
            header.SetBounds(0, 0, w, HeaderH);
            view.SetBounds(0, HeaderH, w, h);
        }

        // ------------------------------------------------ header

        public FlatButton AddHeaderButton(string text, string glyph, ButtonKind kind, string tooltip, Action click)
        {
            return header.Add(new FlatButton(T, text, glyph, kind, tooltip, click));
        }

        public void AddStandardButtons(string sitePath)
        {
            AddHeaderButton("Help", "\uE897", ButtonKind.Secondary, "Open the help page in your browser",
                () => Links.Open(this, SiteLinks.Go(sitePath)));
            AddHeaderButton("Privacy", "\uE72E", ButtonKind.Secondary, "What this app reads and sends",
                () => MessageBox.Show(this, PrivacyText ?? "", "Privacy · " + AppInfo.ProductName,
                    MessageBoxButtons.OK, MessageBoxIcon.Information));
        }

        public void SetSubtitle(string text)
        {
            header.Subtitle = text;
            header.Invalidate();
        }

        // ------------------------------------------------ content

        // The busy state is the message card in place of the content, until the caller shows
        // its cards or a message and calls ContentReady.
        public void ShowBusy(string title, string detail) { ShowMessage(Tone.Info, title, detail); }

        public void ContentReady() { Relayout(); }

        // Runs work off the UI thread; done gets its result, or failed its exception, back on
        // the UI thread. An exception thrown by done is handed to failed too.
        public void RunAsync<T>(Func<T> work, Action<T> done, Action<Exception> failed)
        {
            Task.Run(work).ContinueWith(task =>
            {
                if (IsDisposed || !IsHandleCreated) return;
                try
                {
                    BeginInvoke((Action)(() =>
                    {
                        if (IsDisposed) return;
                        if (task.IsFaulted)
                        {
                            failed(task.Exception.InnerException ?? task.Exception);
                            return;
                        }
                        try { done(task.Result); }
                        catch (Exception ex) { failed(ex); }
                    }));
                }
                catch (InvalidOperationException) { }   // the window closed meanwhile
            });
        }

        public MessageCard ShowMessage(Tone tone, string title, string detail)
        {
            message.Reset(tone, title, detail);
            ShowCards(new CardBase[] { message });
            return message;
        }

        // Shows these cards, in this order, in place of the ones before, scrolled to the top.
        public void ShowCards(CardBase[] list)
        {
            List<CardBase> next = (list ?? new CardBase[0]).Where(c => c != null).ToList();
            // Removed, not disposed: the caller reuses its cards.
            foreach (CardBase c in cards.Except(next)) canvas.Controls.Remove(c);
            foreach (CardBase c in next)
                if (c.Parent != canvas) canvas.Controls.Add(c);
            cards = next;
            offset = 0;
            Relayout();
        }

        // Lays the cards out again for the current width; the scroll position is kept.
        public void Relayout()
        {
            int vw = view.ClientSize.Width, vh = view.ClientSize.Height;
            if (vw <= 0 || vh <= 0) return;
            bool scroll = Place(vw, false) > vh;
            int w = scroll ? vw - ScrollW : vw;
            int total = Place(w, true);
            scroll = total > vh;
            offset = Math.Max(0, Math.Min(offset, total - vh));
            canvas.SetBounds(0, -offset, w, Math.Max(total, vh));
            bar.Visible = scroll;
            if (scroll)
            {
                placing = true;
                bar.SetBounds(vw - ScrollW, 0, ScrollW, vh);
                bar.Maximum = total - 1;
                bar.LargeChange = vh;
                bar.Value = offset;
                placing = false;
            }
        }

        // Flows the cards left to right by span, a new row when one doesn't fit; every card in a
        // row gets the row's (tallest) height. Returns the height of them all.
        int Place(int width, bool apply)
        {
            float col = (width - 2 * Outer - 11 * Gap) / 12f;
            int y = Outer;
            for (int i = 0, j; i < cards.Count; i = j)
            {
                int used = 0, c = 0, rowH = 0;
                for (j = i; j < cards.Count && (j == i || used + Span(cards[j]) <= 12); j++) used += Span(cards[j]);
                var rects = new Rectangle[j - i];
                for (int k = i; k < j; k++)
                {
                    int x = Outer + (int)Math.Round(c * (col + Gap));
                    c += Span(cards[k]);
                    int w = Math.Max(1, Outer + (int)Math.Round(c * (col + Gap) - Gap) - x);
                    rowH = Math.Max(rowH, cards[k].Render(null, w));
                    rects[k - i] = new Rectangle(x, y, w, 0);
                }
                for (int k = i; apply && k < j; k++)
                {
                    cards[k].SetBounds(rects[k - i].X, y, rects[k - i].Width, rowH);
                    cards[k].Invalidate();
                }
                y += rowH + Gap;
            }
            return y - Gap + Outer;
        }

        static int Span(CardBase c) { return Math.Max(1, Math.Min(12, c.Span)); }

        // The wheel scrolls the cards wherever the pointer or focus is in this window, as the
        // message goes to whichever child has the focus.
        bool IMessageFilter.PreFilterMessage(ref Message m)
        {
            const int WM_MOUSEWHEEL = 0x020A;
            if (m.Msg != WM_MOUSEWHEEL || !bar.Visible) return false;
            Control c = Control.FromHandle(m.HWnd);
            while (c != null && c != this) c = c.Parent;
            if (c == null && ActiveForm != this) return false;
            int delta = (short)(((long)m.WParam >> 16) & 0xFFFF);
            bar.Value = Math.Max(0, Math.Min(bar.Maximum - bar.LargeChange + 1, offset - delta * WheelStep / 120));
            return true;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Application.AddMessageFilter(this);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            Application.RemoveMessageFilter(this);
            base.OnHandleDestroyed(e);
        }
    }

    // The window's top bar: mark, title and subtitle on the left, buttons on the right.
    public sealed class AppHeader : Control
    {
        readonly Theme t;
        readonly MarkStyle mark;
        readonly List<FlatButton> buttons = new List<FlatButton>();
        internal string Subtitle;
        // Where the buttons begin, so the text stops before them.
        int buttonsLeft;

        internal AppHeader(Theme t, MarkStyle mark)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            this.t = t;
            this.mark = mark;
            BackColor = t.Card;
        }

        // The buttons are lined up again for the new width.
        public void Relabel(FlatButton b, string text)
        {
            if (b == null) return;
            b.Text = text;
            Arrange();
        }

        internal FlatButton Add(FlatButton b)
        {
            buttons.Add(b);
            Controls.Add(b);
            Arrange();
            return b;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Arrange();
        }

        void Arrange()
        {
            int x = Width - 16;
            for (int i = buttons.Count - 1; i >= 0; i--)
            {
                x -= buttons[i].Width;
                buttons[i].Location = new Point(x, (Height - buttons[i].Height) / 2);
                x -= 8;
            }
            buttonsLeft = x;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            mark.Draw(g, new Rectangle(16, (Height - 36) / 2, 36, 36), t);
            int x = 64, w = Math.Max(0, buttonsLeft - x - 8);
            Size ts = Theme.Measure(AppInfo.ProductName, t.AppTitle), ss = Theme.Measure(Subtitle, t.Body);
            int y = (Height - ts.Height - ss.Height) / 2;
            Theme.Draw(g, AppInfo.ProductName, t.AppTitle, t.Text, new Rectangle(x, y, w, ts.Height), 0);
            Theme.Draw(g, Subtitle, t.Body, t.Muted, new Rectangle(x, y + ts.Height, w, ss.Height), 0);
            using (var p = new Pen(t.Border)) g.DrawLine(p, 0, Height - 1, Width, Height - 1);
        }
    }
}
