using System;
using System.Drawing;
using System.Linq;
using System.Windows.Automation;
using System.Windows.Forms;

namespace KeyReverse
{
    internal sealed class PopupRow
    {
        public string Text;
        public string Full;       // полный текст записи (Text его срезает)
        public bool Header;
        public bool Pinned;
    }

    /// <summary>
    /// Всплывающая подсказка с полным текстом строки: своё окошко без рамки,
    /// поверх остальных, активацию не трогает.
    /// </summary>
    internal sealed class TipForm : Form
    {
        readonly Label _label;

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // WS_EX_NOACTIVATE together with ShowWithoutActivation keeps focus in the list
                // under the tip; the tool-window style keeps it out of Alt+Tab.
                cp.ExStyle |= 0x08000000 /*NoActivate*/ | 0x00000080 /*ToolWindow*/ | 0x00000008 /*TopMost*/;
                return cp;
            }
        }

        public TipForm()
        {
            FormBorderStyle = FormBorderStyle.None;

            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(200, 190, 140);  // контур
            Font = new Font("Segoe UI", 10.5f);
            Padding = new Padding(1);
            _label = new Label { Dock = DockStyle.Fill, Padding = new Padding(8, 6, 8, 6), BackColor = Color.FromArgb(255, 252, 232), AutoEllipsis = false };
            Controls.Add(_label);
        }

        public void ShowFor(string text, Rectangle anchor, int rowTop)
        {
            ShowFor(text, anchor, rowTop, false);
        }

        public void ShowFor(string text, Rectangle anchor, int rowTop, bool below)
        {
            const TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            // Text is wrapped at the 460 px maximum width minus the label's 16 px of horizontal
            // padding.
            Size sz = TextRenderer.MeasureText(text, Font, new Size(460 - 16, 0), flags);
            // The size is capped at 460×340; longer text is clipped, since the label has no
            // scrolling.
            int w = Math.Min(460, sz.Width + 20), h = Math.Min(340, sz.Height + 16);
            _label.Text = text;

            Rectangle wa = Screen.FromRectangle(anchor).WorkingArea;
            int x, y;
            if (below)
            {
                // под строкой, чуть правее её начала; не влезает снизу — над строкой
                x = Math.Min(anchor.Left + 40, wa.Right - w);
                y = rowTop;
                // When the tip does not fit below, it moves above the row; the top of the working
                // area is the limit.
                if (y + h > wa.Bottom) y = Math.Max(wa.Top, anchor.Top - h - 2);
            }
            else
            {
                x = anchor.Right + 4;
                if (x + w > wa.Right) x = Math.Max(wa.Left, anchor.Left - w - 4);
                y = Math.Min(rowTop, wa.Bottom - h);
            }
            // A final clamp keeps the top-left corner on screen even if the tip is wider than the
            // working area.
            Bounds = new Rectangle(Math.Max(wa.Left, x), Math.Max(wa.Top, y), w, h);

            if (!Visible) Show();            // активацию не отбирает
        }
    }

    internal static class HoverTips
    {
        static readonly Color HoverBack = Color.FromArgb(222, 238, 255);    // светло-голубой фон строки под мышью

        // подсказка нужна, если текст многострочный или не влезает в ширину
        static bool NeedsTip(string text, Font font, int width)
        {
            if (string.IsNullOrEmpty(text)) return false;
            // Text with line breaks always gets a tip, with no measuring.
            if (text.IndexOf('\n') >= 0 || text.IndexOf('\r') >= 0) return true;    // многострочный — показываю, не меряя
            return TextRenderer.MeasureText(text, font, new Size(int.MaxValue, 0),
                                            TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width > width;
        }

        static void Show(TipForm tip, string text, Rectangle rowScreen)
        {
            // The anchor has zero width, so "below" mode positions the tip from the row's left
            // edge and starts it 2 px under the row.
            tip.ShowFor(text, new Rectangle(rowScreen.Left, rowScreen.Top, 0, rowScreen.Height),
                        rowScreen.Bottom + 2, below: true);
        }

        /// <summary>
        /// Подсказки для строк ListView: полный текст даёт full, ширина — по колонке textColumn.
        /// </summary>
        public static void Attach(ListView lv, Func<ListViewItem, string> full, int textColumn)
        {
            TipForm tip = new TipForm();
            // The original colour is saved so the row can be restored; selected rows are not
            // recoloured, which keeps the selection highlight.
            ListViewItem hot = null;    // подсветка строки под мышью — своя, не через hot-tracking
            Color hotOrig = Color.Empty;

            Action hide = () => { if (tip.Visible) tip.Hide(); };
            Action<ListViewItem> show = (it) =>
            {
                string text = it == null ? null : full(it);
                // The 14 px margin leaves room for cell padding, so text that only just fits still
                // gets a tip.
                int w = lv.Columns[textColumn].Width - 14;
                if (it == null || !NeedsTip(text, lv.Font, w)) { hide(); return; }
                Rectangle rowScreen = lv.RectangleToScreen(it.Bounds);
                Show(tip, text, rowScreen);
            };
            Action unhot = () =>
            {
                if (hot != null)
                {
                    // The item may already have been removed from the list; an error while
                    // restoring its colour is ignored.
                    try { hot.BackColor = hotOrig; } catch { }
                    hot = null;
                }
            };

            lv.MouseMove += (s, e) =>
            {
                ListViewItem it = lv.GetItemAt(e.X, e.Y);
                // Moving within the same row causes neither a re-measure nor a repaint.
                if (it == hot) return;
                unhot();
                if (it != null)
                {
                    hot = it;
                    hotOrig = it.BackColor;
                    if (!it.Selected) it.BackColor = HoverBack;
                }
                show(it);
            };
            lv.MouseLeave += (s, e) => { unhot(); hide(); };
            lv.SelectedIndexChanged += (s, e) =>
            {
                // выбрана строка — подсказка к ней, ничего не выбрано — прячу
                if (lv.SelectedItems.Count == 0) hide(); else show(lv.SelectedItems[0]);
            };
            lv.Leave += (s, e) => hide();
            lv.VisibleChanged += (s, e) => { if (!lv.Visible) hide(); };
            // Each Attach makes its own tip window, which is destroyed only together with the
            // control's handle.
            lv.HandleDestroyed += (s, e) => { tip.Close(); tip.Dispose(); };
        }

        /// <summary>То же для ListBox: ширина — вся клиентская область.</summary>
        public static void Attach(ListBox lb)
        {
            TipForm tip = new TipForm();
            int last = -1;

            // The index is reset so the next move over the same row shows the tip again.
            Action hide = () => { if (tip.Visible) tip.Hide(); last = -1; };
            Action<int> show = (i) =>
            {
                if (i < 0 || i >= lb.Items.Count) { hide(); return; }
                string text = Convert.ToString(lb.Items[i]);
                if (!NeedsTip(text, lb.Font, lb.ClientSize.Width - 14)) { hide(); return; }
                Show(tip, text, lb.RectangleToScreen(lb.GetItemRectangle(i)));
            };

            lb.MouseMove += (s, e) =>
            {
                int i = lb.IndexFromPoint(e.Location);
                if (i == last) return;
                last = i;
                show(i);
            };
            lb.MouseLeave += (s, e) => hide();
            // Setting last to the selection stops the next mouse move over that row from showing
            // the tip a second time.
            lb.SelectedIndexChanged += (s, e) => { last = lb.SelectedIndex; show(lb.SelectedIndex); };
            lb.Leave += (s, e) => hide();
            lb.VisibleChanged += (s, e) => { if (!lb.Visible) hide(); };
            lb.HandleDestroyed += (s, e) => { tip.Close(); tip.Dispose(); };
        }
    }
}
