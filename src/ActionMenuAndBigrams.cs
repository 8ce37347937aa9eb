/*
 * Builds a reorderable, hideable catalog of text actions, a borderless popup that lists them
 * without taking focus, and a static word-pair model used to score replacement candidates.
 * MenuCatalog merges the saved order and hidden lists with its built-in list. ActionMenu takes a
 * ready list of Items, tracks one highlighted row and raises events on a click or drag instead of
 * running actions itself. Bigrams loads its tables once on a background thread and publishes them
 * through volatile fields. Its scoring methods read per-thread context words that the caller must
 * set on the same thread before asking for a bonus.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace KeyReverse
{
    /// <summary>
    /// Maps each action id to its Russian title; the id is the key that the saved order and hidden
    /// lists store.
    /// </summary>
    static class MenuCatalog
    {
        /// <summary>
        /// This array's order is the default. FullOrder appends any id that is missing from the
        /// saved order in this same sequence.
        /// </summary>
        public static readonly KeyValuePair<string, string>[] All = new[]
        {
            new KeyValuePair<string, string>("layout", "Исправить раскладку (русская ⇄ английская)"),
            new KeyValuePair<string, string>("spell",  "Исправить орфографию"),
            new KeyValuePair<string, string>("cycle",  "Регистр и число (12 250 ⇄ прописью)…"),
            new KeyValuePair<string, string>("translit", "Транслитерация (привет ⇄ privet)"),
            new KeyValuePair<string, string>("remember", "Запомнить: больше не трогать эти слова"),
            new KeyValuePair<string, string>("pin",    "Закрепить в буфере обмена"),
        };

        /// <summary>
        /// Returns 0 for layout and spell, 1 for cycle and translit, and 3 for everything else,
        /// including unknown ids. ActionMenu draws a separator wherever adjacent rows differ, so
        /// spell followed by cycle gets a line.
        /// </summary>
        public static int GroupOf(string id)
        {
            switch (id)
            {
                case "layout": case "spell": return 0;
                case "cycle": case "translit": return 1;
                default: return 3;
            }
        }

        /// <summary>
        /// Linear search over All; null marks an id the catalog no longer knows, which FullOrder
        /// uses to drop stale saved entries.
        /// </summary>
        public static string TitleOf(string id)
        {
            foreach (var kv in All) if (kv.Key == id) return kv.Value;
            return null;
        }

        // Полный список (включая скрытые) в сохранённом порядке; новые — в конец
        public static List<string> FullOrder(AppSettings s)
        {
            // Trace: a saved order of [pin, x, layout, pin] drops x (no title) and the second pin
            // (duplicate), giving [pin, layout]. Then spell, cycle, translit and remember are
            // appended from All.
            var res = new List<string>();
            // A null MenuOrder means nothing was saved, so the result is exactly the All order.
            if (s.MenuOrder != null)
                foreach (var id in s.MenuOrder)
                    if (TitleOf(id) != null && !res.Contains(id)) res.Add(id);
            foreach (var kv in All)
                if (!res.Contains(kv.Key)) res.Add(kv.Key);
            return res;
        }

        /// <summary>
        /// A null MenuHidden counts as empty. Hidden ids that are not in the catalog have no effect
        /// because only FullOrder ids are filtered.
        /// </summary>
        public static List<string> Shown(AppSettings s)
        {
            var hidden = s.MenuHidden ?? new List<string>();
            return FullOrder(s).Where(id => !hidden.Contains(id)).ToList();
        }
    }

    /// <summary>Окно меню с подсветкой строки и без кражи фокуса</summary>
    sealed class ActionMenu : Form
    {
        /// <summary>
        /// One menu row. The menu never calls Run; it only passes the Item through Chosen. Keys is
        /// optional text drawn right-aligned.
        /// </summary>
        public sealed class Item
        {
            public string Title;
            public string Keys;
            public Action Run;
            /// <summary>
            /// Only inequality between neighbouring rows matters, not the value itself.
            /// </summary>
            public int Group;  // 0/1 — разделитель при смене группы
        }

        /// <summary>
        /// Pixel layout. Client height is TitleH + rows·RowH + HintH + 2, so six items give
        /// 28+180+26+2 = 236. The white fill leaves a 1-px frame of BackColor around it.
        /// </summary>
        const int RowH = 30, TitleH = 28, HintH = 26, W = 440, PadL = 14;
        static readonly Color Border = Color.FromArgb(200, 200, 200);
        static readonly Color Accent = Color.FromArgb(0, 103, 192);
        static readonly Color SelBack = Color.FromArgb(222, 236, 250);
        static readonly Font TitleFont = new Font("Segoe UI Semibold", 10f), SmallFont = new Font("Segoe UI", 9f);

        /// <summary>
        /// Together these hand a title-bar press to Windows as a caption press, so the system moves
        /// the borderless window.
        /// </summary>
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public event Action<Item> Chosen;
        public event Action CloseClicked;
        /// <summary>
        /// Raised after SendMessage returns, which for a caption press is after the system move
        /// loop has ended.
        /// </summary>
        public event Action Moved;  // пользователь перетащил меню — запомнить позицию
        bool _closeHot;
        /// <summary>
        /// A 35×28 box flush with the right edge of the title bar (x 404–438 when W is 440).
        /// </summary>
        static Rectangle CloseRect => new Rectangle(W - 36, 1, 35, TitleH);

        readonly List<Item> _items;
        /// <summary>
        /// Index of the highlighted row; it starts at 0 and is only ever set to an in-range index.
        /// </summary>
        int _sel;

        /// <summary>
        /// With WS_EX_NOACTIVATE, showing or clicking the menu leaves keyboard focus in the window
        /// the user was typing in.
        /// </summary>
        protected override bool ShowWithoutActivation => true;
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x08000088 /*WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST*/;
                cp.ClassStyle |= 0x00020000 /*CS_DROPSHADOW*/;
                return cp;
            }
        }

        public ActionMenu(List<Item> items)
        {
            _items = items;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Border;
            Font = new Font("Segoe UI", 10.5f);
            DoubleBuffered = true;
            // Height is fixed from the item count at construction; later changes to the list do
            // not resize the form.
            ClientSize = new Size(W, TitleH + items.Count * RowH + HintH + 2);

            // Hovering a row moves the selection. Leaving the rows keeps the last selection. The
            // hand cursor marks the close box and rows, and the move cursor marks the rest of the
            // title bar.
            MouseMove += (s, e) =>
            {
                int newSel = IndexAt(e.Location);
                bool hot = CloseRect.Contains(e.Location);
                if (hot != _closeHot) { _closeHot = hot; Invalidate(); }
                Cursor = hot ? Cursors.Hand :
                         (newSel >= 0 ? Cursors.Hand : (e.Y <= TitleH ? Cursors.SizeAll : Cursors.Default));
                if (newSel >= 0 && newSel != _sel) { _sel = newSel; Invalidate(); }
            };
            MouseDown += (s, e) =>
            {
                // перетаскивание за строку заголовка (✕ не трогает)
                if (e.Button == MouseButtons.Left && e.Y <= TitleH && !CloseRect.Contains(e.Location))
                { ReleaseCapture(); SendMessage(Handle, 0xA1 /*WM_NCLBUTTONDOWN*/, (IntPtr)2 /*HTCAPTION*/, IntPtr.Zero); Moved?.Invoke(); }
            };
            // The close box is tested first, because it lies in the title bar where IndexAt
            // already returns −1. Clicks on the title or hint strip do nothing.
            MouseClick += (s, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                if (CloseRect.Contains(e.Location)) { CloseClicked?.Invoke(); return; }
                int idx = IndexAt(e.Location);
                if (idx >= 0) Chosen?.Invoke(_items[idx]);
            };
            // MouseMove stops arriving once the pointer leaves, so the close-box highlight has to
            // be cleared here.
            MouseLeave += (s, e) => { if (_closeHot) { _closeHot = false; Invalidate(); } };
        }

        /// <summary>
        /// Null only when there are no items. Otherwise _sel is valid, because both hover and
        /// MoveSelection keep it in range.
        /// </summary>
        public Item Selected => _items.Count > 0 ? _items[_sel] : null;

        public void MoveSelection(int delta)
        {
            if (_items.Count == 0) return;
            // Adding Count keeps the left side non-negative for any delta ≥ −Count. With 6 items,
            // _sel 0 and delta −1: (0−1+6)%6 = 5, so the selection wraps to the last row.
            _sel = (_sel + delta + _items.Count) % _items.Count;
            Invalidate();
        }

        int IndexAt(Point p)
        {
            // Row i starts at y = TitleH+1+i·RowH, so y=60 gives (60−29)/30 = 1, the second row.
            // The y ≥ TitleH+1 test is needed because integer division truncates toward zero: y=10
            // gives −19/30 = 0, which would map the title bar onto row 0. i == Count (the hint
            // strip) is rejected.
            int i = (p.Y - 1 - TitleH) / RowH;
            return (p.Y >= TitleH + 1 && i >= 0 && i < _items.Count && p.X >= 1 && p.X <= W - 1) ? i : -1;
        }

        public void ShowNear(Point where)
        {
            // When Sim.On is set, the form is still shown, but at −32000,−32000 rather than near
            // the point.
            if (Sim.On) { Location = new Point(-32000, -32000); Show(); return; }
            var wa = Screen.FromPoint(where).WorkingArea;
            // x is clamped to the working area, keeping a 4-px margin on the right. If placing the
            // menu 6 px below the point overflows the bottom, it goes above instead. Example:
            // bottom 1040, point y 1000, Height 236 gives 1006+236 > 1040, so y = 1000−236−28 =
            // 736, but never above the top of the working area.
            int x = Math.Max(wa.Left, Math.Min(where.X, wa.Right - Width - 4));
            int y = where.Y + 6;
            if (y + Height > wa.Bottom) y = Math.Max(wa.Top, where.Y - Height - TitleH);
            Location = new Point(x, y);
            Show();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Filling inset by one pixel lets the grey BackColor show as a border.
            using (var b = new SolidBrush(Color.White)) g.FillRectangle(b, 1, 1, W - 2, Height - 2);

            // заголовок с кнопкой закрытия
            using (var b = new SolidBrush(Color.FromArgb(246, 246, 246))) g.FillRectangle(b, 1, 1, W - 2, TitleH);
            // The title rectangle stops 36 px (the close box) plus an 8-px gap before the right
            // edge.
            TextRenderer.DrawText(g, "Что сделать с выделенным?", TitleFont,
                new Rectangle(PadL, 1, W - PadL - 36 - 8, TitleH), Color.FromArgb(70, 70, 70),
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            var cr = CloseRect;
            if (_closeHot) using (var b = new SolidBrush(Color.FromArgb(232, 80, 80))) g.FillRectangle(b, cr);
            using (var pen = new Pen(_closeHot ? Color.White : Color.FromArgb(90, 90, 90), 1.6f))
            {
                // The smoothing mode is saved and restored so that only the ✕ strokes are
                // anti-aliased.
                var sm = g.SmoothingMode; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                int cx = cr.X + cr.Width / 2, cy = cr.Y + cr.Height / 2;
                g.DrawLine(pen, cx - 5, cy - 5, cx + 5, cy + 5);
                g.DrawLine(pen, cx - 5, cy + 5, cx + 5, cy - 5);
                g.SmoothingMode = sm;
            }

            // Titles run from x 14 to 300 (440−120−14−6). Shortcuts sit in a 120-px column from x
            // 308 to 428, so the two never overlap.
            int shortcutColW = 120;
            int titleColRight = W - shortcutColW - PadL - 6;
            for (int i = 0; i < _items.Count; i++)
            {
                var rect = new Rectangle(1, TitleH + 1 + i * RowH, W - 2, RowH);
                // The separator is drawn at the top edge of the first row of a new group.
                if (i > 0 && _items[i].Group != _items[i - 1].Group)
                    using (var pen = new Pen(Color.FromArgb(225, 225, 225)))
                        g.DrawLine(pen, PadL, rect.Y, W - PadL, rect.Y);
                if (i == _sel)
                {
                    using (var b = new SolidBrush(SelBack)) g.FillRectangle(b, rect);
                    // A 3-px accent bar at the left of the selected row, inset 4 px top and
                    // bottom.
                    using (var b = new SolidBrush(Accent)) g.FillRectangle(b, rect.X, rect.Y + 4, 3, rect.Height - 8);
                }
                TextRenderer.DrawText(g, _items[i].Title, Font, new Rectangle(PadL, rect.Y, titleColRight - PadL, rect.Height),
                    Color.FromArgb(32, 32, 32), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                if (!string.IsNullOrEmpty(_items[i].Keys))
                    TextRenderer.DrawText(g, _items[i].Keys, SmallFont,
                        new Rectangle(W - shortcutColW - 12, rect.Y, shortcutColW, rect.Height),
                        Color.FromArgb(120, 120, 120), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

            // The hint names arrow keys, Enter and Esc, but this form handles no keys itself.
            // MoveSelection and Selected are exposed so the code routing keys can act on them.
            var hintRect = new Rectangle(1, TitleH + 1 + _items.Count * RowH, W - 2, HintH);
            using (var b = new SolidBrush(Color.FromArgb(246, 246, 246))) g.FillRectangle(b, hintRect);
            TextRenderer.DrawText(g, "↑ ↓ выбрать   Enter выполнить   Esc или ✕ закрыть   ← добавить слово", SmallFont,
                new Rectangle(PadL, hintRect.Y, W - PadL * 2, hintRect.Height), Color.FromArgb(110, 110, 110),
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>Биграммы «контекстного языка» и «предзаключительные сегменты» для финального слова</summary>
    static class Bigrams
    {
        /// <summary>
        /// HasEnding3 reports a three-letter ending only when its summed weight across all bigrams
        /// reaches this value.
        /// </summary>
        public static double Suf3Min = 1000; // порог для ключа из трёх символов
        /// <summary>
        /// Bonus = Scale·ln(1+c/Unit), capped at 0.7. With c = 200: 0.2·ln 2 ≈ 0.139.
        /// </summary>
        public static double Scale = 0.2;      // множитель поправки
        public static double Unit = 200;       // «полезная» частота bigram-файла

        /// <summary>
        /// One language's tables. Keys and Q are parallel arrays, so a binary-search hit index also
        /// locates its count byte.
        /// </summary>
        sealed class Table
        {
            public Dictionary<string, int> Id;
            /// <summary>
            /// Ids are packed into 16 bits each, so only the first 65536 lexicon words can form
            /// valid keys.
            /// </summary>
            public uint[] Keys;    // prev_id<<16|next_id, отсортировано (бинпоиск)
            /// <summary>
            /// The count is decoded as 2^(q/8). For example, q = 80 gives 1024 and q = 0 gives 1.
            /// </summary>
            public byte[] Q;       // log2-кодированные в q/8
            public ulong[] TriKeys; // (a<<32|b<<16|c), отсортировано (бинпоиск)
            public byte[] TriQ;
            public Endings End;    // для последнего слова
        }

        // Предзаключительные сегменты: контекст → последние 2(3) буквы
        sealed class Endings
        {
            public double Total;
            public readonly Dictionary<string, int> Prev = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly Dictionary<string, int> Suf  = new Dictionary<string, int>(StringComparer.Ordinal);
            /// <summary>
            /// The packed key stays unique as long as fewer than 1000000 suffixes exist.
            /// </summary>
            public readonly Dictionary<long, float> Pair = new Dictionary<long, float>();  // pi*1000000+si → count
            public readonly List<double> PrevTotal = new List<double>();
            public readonly List<double> SufTotal  = new List<double>();
        }

        /// <summary>
        /// Frequent words (id below 100) and words of three letters or fewer use the whole word
        /// ("=house" for id 5). Longer rare or unknown words (id −1) use their last two letters
        /// ("-se" for id 500). The prefixes keep the two kinds apart.
        /// </summary>
        static string EndPrevKey(string w, int id) => (w.Length > 3 && (id < 0 || id >= EndWholeTop)) ? "-" + w.Substring(w.Length - 2) : "=" + w;
        const int EndWholeTop = 100; // топ-слова — цельный контекст, редкие — по двум буквам
        /// <summary>
        /// Two-letter endings need a word of at least 3 letters, and three-letter endings need at
        /// least 5. Both kinds share the Suf, SufTotal and Pair tables.
        /// </summary>
        static string EndSufKey(string w) => w.Length >= 3 ? w.Substring(w.Length - 2) : null;
        static string EndSufKey3(string w) => w.Length >= 5 ? "3" + w.Substring(w.Length - 3) : null;

        /// <summary>
        /// For each bigram (a, b), its decoded count goes to the pair (context of a, ending of b)
        /// and to the three-letter ending when present. PrevTotal and Total get it once per bigram,
        /// while each ending's SufTotal gets it separately. Pairs are skipped when b has fewer than
        /// 3 letters or a is empty.
        /// </summary>
        static Endings BuildEndings(string[] words, uint[] keys, byte[] q, int usableCount)
        {
            var e = new Endings();
            for (int k = 0; k < keys.Length; k++)
            {
                int a = (int)(keys[k] >> 16), b = (int)(keys[k] & 0xFFFF);
                // Pairs whose ids fall outside the usable lexicon, min(wordCount, words.Length), are
                // skipped.
                if (a >= usableCount || b >= usableCount) continue;
                string suf = EndSufKey(words[b]);
                if (suf == null || words[a].Length == 0) continue;
                string prev = EndPrevKey(words[a], a);
                double c = Math.Pow(2, q[k] / 8.0);
                int pi;
                // A new context gets the next index and a zero slot in PrevTotal so the list stays
                // aligned with Prev.
                if (!e.Prev.TryGetValue(prev, out pi)) { pi = e.Prev.Count; e.Prev[prev] = pi; e.PrevTotal.Add(0); }
                AddSuf(e, pi, suf, c);
                var suf3 = EndSufKey3(words[b]);
                if (suf3 != null) AddSuf(e, pi, suf3, c);
                e.PrevTotal[pi] += c; e.Total += c;
            }
            return e;
        }

        static void AddSuf(Endings e, int pi, string s, double c)
        {
            int si;
            if (!e.Suf.TryGetValue(s, out si)) { si = e.Suf.Count; e.Suf[s] = si; e.SufTotal.Add(0); }
            long pk = (long)pi * 1000000 + si;
            // A missing pair reads as 0, so the first occurrence simply stores c.
            float have; e.Pair.TryGetValue(pk, out have); e.Pair[pk] = have + (float)c;
            e.SufTotal[si] += c;
        }

        /// <summary>Есть ли предзаключительный сегмент триграммы для слова (порог из оценки)</summary>
        public static bool HasEnding3(string cand, Lang l)
        {
            // Only the Russian table is consulted; any other language returns false.
            if (l != Lang.Ru) return false; // таблица русская
            var t = _ru;
            if (t == null || t.End == null || string.IsNullOrEmpty(cand)) return false;
            string suf = EndSufKey3(Norm(cand));
            int si;
            return suf != null && t.End.Suf.TryGetValue(suf, out si) && t.End.SufTotal[si] >= Suf3Min;
        }

        /// <summary>Согласие кандидата со 2- (или 3-буквенным) сегментом окончания: лог-отношение в пределах [−5; 3]</summary>
        public static double Agree(string prev, string cand, Lang l, bool three = false)
        {
            // Returns a clamped log ratio: ln((pair+0.5)·Total/(PrevTotal·SufTotal)). Example:
            // pair 50, Total 1e6, PrevTotal 1e4, SufTotal 2e4 gives ln(0.2525) ≈ −1.38. Zero is
            // neutral and is also returned when data is missing. The 0.5 keeps the log finite for
            // unseen pairs.
            var t = l == Lang.Ru ? _ru : _en;
            if (t == null || t.End == null || string.IsNullOrEmpty(prev) || string.IsNullOrEmpty(cand)) return 0;
            var e = t.End;
            string pk = Norm(prev), cw = Norm(cand);
            // An unknown previous word gets id −1, so EndPrevKey falls back to its two-letter
            // ending if it has more than 3 letters.
            int prevId; if (!t.Id.TryGetValue(pk, out prevId)) prevId = -1;
            string suf = three ? EndSufKey3(cw) : EndSufKey(cw);
            int pi, si;
            if (suf == null || !e.Prev.TryGetValue(EndPrevKey(pk, prevId), out pi) || !e.Suf.TryGetValue(suf, out si)) return 0;
            // Contexts whose total weight is under 1000 are treated as too sparse and score
            // neutral.
            if (e.PrevTotal[pi] < 1000) return 0;
            float c; e.Pair.TryGetValue(pi * 1000000L + si, out c);
            double lg = Math.Log((c + 0.5) * e.Total / (e.PrevTotal[pi] * e.SufTotal[si]));
            return lg < -5 ? -5 : (lg > 3 ? 3 : lg);
        }

        public static bool IsLoaded(Lang l) => (l == Lang.Ru ? _ru : _en) != null;

        /// <summary>
        /// Volatile so scoring threads see tables published by the loader thread. Each table is
        /// fully built before assignment, but trigrams are attached afterwards, so Count3 returns 0
        /// while TriKeys is still null.
        /// </summary>
        static volatile Table _ru, _en;
        /// <summary>
        /// Swapped from 0 to 1 with Interlocked so only the first LoadAsync call starts the loader.
        /// </summary>
        static int _started;

        /// <summary>Подмены таблиц: путь к файлу вместо встроенного ресурса</summary>
        public static string OverrideRu, OverrideEn;
        /// <summary>
        /// Set after all three steps, including failed ones, so WaitLoaded stops waiting even if a
        /// table could not load.
        /// </summary>
        static volatile bool _done;

        public static void LoadAsync()
        {
            // Each step has its own try so a failure in the Russian tables still lets English and
            // the other models load; errors go to ErrorLog.
            if (System.Threading.Interlocked.Exchange(ref _started, 1) == 1) return;
            new System.Threading.Thread(() =>
            {
                try { _ru = Load("bigrams_ru.bin", OverrideRu); if (_ru != null) LoadTri(_ru, "trigrams_ru.bin"); } catch (Exception ex) { ErrorLog.Write(ex); }
                try { _en = Load("bigrams_en.bin", OverrideEn); if (_en != null) LoadTri(_en, "trigrams_en.bin"); } catch (Exception ex) { ErrorLog.Write(ex); }
                try { FreqModel.LoadX(); SpellDecoder.WarmX(); } catch (Exception ex) { ErrorLog.Write(ex); }
                _done = true;
            }) { IsBackground = true, Name = "KeyReverse.Bigrams", Priority = System.Threading.ThreadPriority.BelowNormal }.Start();
        }

        /// <summary>Ждать загрузку не дольше ms (спелл без контекста)</summary>
        public static void WaitLoaded(int ms)
        {
            // Starts loading if needed, then polls every 20 ms. It returns after ms even if
            // loading is unfinished, and immediately when ms ≤ 0.
            LoadAsync();
            var sw = Stopwatch.StartNew();
            while (!_done && sw.ElapsedMilliseconds < ms) System.Threading.Thread.Sleep(20);
        }

        static Table Load(string resource, string overridePath = null)
        {
            // With context disabled no table exists, so every query in this class returns 0.
            if (!Features.Context) return null; // контрольный срез: контекст выключен
            Stream raw = null;
            try
            {
                // OverrideRu and OverrideEn must be set before LoadAsync runs. A missing override
                // file throws, and LoadAsync logs it, leaving that language unloaded. Trigrams
                // always come from the resource.
                if (!string.IsNullOrEmpty(overridePath)) raw = File.OpenRead(overridePath);
                else raw = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
                if (raw == null) return null;
                // The whole gzip stream is decompressed into memory before parsing.
                using (var ds = new System.IO.Compression.GZipStream(raw, System.IO.Compression.CompressionMode.Decompress))
                using (var ms = new MemoryStream()) { ds.CopyTo(ms); ms.Position = 0; return Read(ms); }
            }
            finally { if (raw != null) raw.Dispose(); }
        }

        /// <summary>
        /// Format: "KRB2", int32 word count, int32 lexicon byte length, UTF-8 words separated by
        /// '\n', int32 pair count, one varint delta per key, then one count byte per pair. A wrong
        /// header yields null.
        /// </summary>
        static Table Read(Stream st)
        {
            var br = new BinaryReader(st, Encoding.UTF8);
            if (br.ReadByte() != 'K' || br.ReadByte() != 'R' || br.ReadByte() != 'B' || br.ReadByte() != '2') return null;
            int wordCount = br.ReadInt32(), lexLen = br.ReadInt32();
            var words = Encoding.UTF8.GetString(br.ReadBytes(lexLen)).Split('\n');
            var id = new Dictionary<string, int>(words.Length, StringComparer.Ordinal);
            // Only the first wordCount words get ids. A word that appears twice keeps its last index.
            for (int i = 0; i < words.Length && i < wordCount; i++) id[words[i]] = i;

            int pairs = br.ReadInt32();
            var keys = new uint[pairs]; uint prev = 0;
            for (int i = 0; i < pairs; i++)
            {
                uint d = 0; int sh = 0; byte b;
                // Varint: 7 bits per byte, low bits first, high bit means more follows. Bytes 0x85
                // 0x01 give 5 + (1<<7) = 133. Keys are running sums of these deltas, which yields
                // the ascending order the binary search needs.
                do { b = br.ReadByte(); d |= (uint)(b & 0x7F) << sh; sh += 7; } while ((b & 0x80) != 0);
                prev += d; keys[i] = prev;
            }
            var q = br.ReadBytes(pairs);
            // Passing min(wordCount, words.Length) keeps every id used by BuildEndings inside the
            // words array.
            return new Table { Id = id, Keys = keys, Q = q, End = BuildEndings(words, keys, q, Math.Min(wordCount, words.Length)) };
        }

        /// <summary>
        /// Trigram file: "KRT1", int32 that must equal the bigram Id count (otherwise it is
        /// ignored), int32 n, n 64-bit varint deltas, then n count bytes.
        /// </summary>
        static void LoadTri(Table t, string resource)
        {
            using (var raw = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            { if (raw == null) return;
            using (var ds = new System.IO.Compression.GZipStream(raw, System.IO.Compression.CompressionMode.Decompress))
            using (var ms = new MemoryStream()) { ds.CopyTo(ms); ms.Position = 0;
                var br = new BinaryReader(ms);
                if (br.ReadByte() != 'K' || br.ReadByte() != 'R' || br.ReadByte() != 'T' || br.ReadByte() != '1') return;
                if (br.ReadInt32() != t.Id.Count) return;
                int n = br.ReadInt32(); var keys = new ulong[n]; ulong prev = 0;
                for (int i = 0; i < n; i++)
                {
                    ulong d = 0; int sh = 0; byte b;
                    do { b = br.ReadByte(); d |= (ulong)(b & 0x7F) << sh; sh += 7; } while ((b & 0x80) != 0);
                    prev += d; keys[i] = prev;
                }
                t.TriQ = br.ReadBytes(n); t.TriKeys = keys;
            } }
        }

        /// <summary>Частота тройки p2 p1 next (0 если неизвестно)</summary>
        public static double Count3(string p2, string p1, string next, Lang l)
        {
            var t = l == Lang.Ru ? _ru : _en;
            if (t == null || t.TriKeys == null || string.IsNullOrEmpty(p2) || string.IsNullOrEmpty(p1) || string.IsNullOrEmpty(next)) return 0;
            int a, b, c;
            if (!t.Id.TryGetValue(Norm(p2), out a) || !t.Id.TryGetValue(Norm(p1), out b) || !t.Id.TryGetValue(Norm(next), out c)) return 0;
            // The packing must match the file: a in bits 32+, b in bits 16–31, c in the low 16.
            ulong key = ((ulong)a << 32) | ((ulong)b << 16) | (ulong)c;
            int idx = Array.BinarySearch(t.TriKeys, key);
            return idx < 0 ? 0 : Math.Pow(2, t.TriQ[idx] / 8.0);
        }

        /// <summary>Бонус по двум предыдущим словам (триграмма); ограничен 5</summary>
        public static double CtxBonus2(string cand, Lang l)
        {
            if (!Features.Context || CtxPrev == null || CtxPrev2 == null || CtxPrevLang != l) return 0;
            double c3 = Count3(CtxPrev2, CtxPrev, cand, l);
            // ln(1+c3/50) capped at 5. For example, c3 = 50 gives ln 2 ≈ 0.69.
            return c3 <= 0 ? 0 : Math.Min(5, Math.Log(1 + c3 / 50));
        }

        public static double CtxLog(string cand, Lang l)
        {
            if (!Features.Context || CtxPrev == null || CtxPrevLang != l) return 0;
            double c = Count(CtxPrev, cand, l);
            // The same curve as CtxBonus2 on the bigram count, capped at 6. For example, c = 1024
            // gives ln(21.48) ≈ 3.07.
            return c <= 0 ? 0 : Math.Min(6, Math.Log(1 + c / 50));
        }

        /// <summary>
        /// Lowercases invariantly and maps ё to е so both spellings look up the same lexicon entry.
        /// </summary>
        static string Norm(string w) => w == null ? null : w.ToLowerInvariant().Replace('ё', 'е');

        public static double Count(string prev, string next, Lang l)
        {
            var t = l == Lang.Ru ? _ru : _en;
            if (t == null || string.IsNullOrEmpty(prev) || string.IsNullOrEmpty(next)) return 0;
            int a, b;
            if (!t.Id.TryGetValue(Norm(prev), out a) || !t.Id.TryGetValue(Norm(next), out b)) return 0;
            // Built in int and then cast, matching the uint packing in Keys for ids below 65536.
            uint key = (uint)((a << 16) | b);
            int i = Array.BinarySearch(t.Keys, key);
            return i < 0 ? 0 : Math.Pow(2, t.Q[i] / 8.0);
        }

        /// <summary>Предыдущее слово (контекст) для поправки кандидатов</summary>
        [ThreadStatic] public static string CtxPrev;
        /// <summary>
        /// Thread-static: each thread sees its own context. The caller must set CtxPrev,
        /// CtxPrevLang and, for trigrams, CtxPrev2 on the scoring thread. A language mismatch makes
        /// every context method return 0.
        /// </summary>
        [ThreadStatic] public static Lang CtxPrevLang;
        [ThreadStatic] public static string CtxPrev2;
        /// <summary>
        /// Set to true by CtxBonus whenever it returns a positive bonus; nothing in this class
        /// resets it.
        /// </summary>
        [ThreadStatic] public static bool CtxUsed;
        /// <summary>
        /// Applies Bonus with the thread's previous word, and records in CtxUsed that context
        /// affected the score.
        /// </summary>
        public static double CtxBonus(string cand, Lang l)
        {
            if (!Features.Context || CtxPrev == null || CtxPrevLang != l) return 0;
            double b = Bonus(CtxPrev, cand, l);
            if (b > 0) CtxUsed = true;
            return b;
        }

        /// <summary>Бонус к логарифму предпочтения по биграмме; ограничен 0.7</summary>
        public static double Bonus(string prev, string cand, Lang l)
        {
            // Count returns 0 for unknown words or pairs, so those candidates get no bonus.
            var c = Count(prev, cand, l);
            return c <= 0 ? 0 : Math.Min(0.7, Scale * Math.Log(1 + c / Unit));
        }
    }
}
