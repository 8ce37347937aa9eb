/*
 * Shows a borderless, topmost popup that lists text variants and reports which one is picked, and
 * provides a settings-driven registry of text improvers, a diagnostic log, an error log and a
 * preview pass-through. HintBubble tracks two indexes. The selected row changes only through
 * MoveSelection, and the hovered row follows the mouse. A left click raises Chosen with the
 * clicked row index without changing the selection. Diag serializes its writes to one file under a
 * single lock, and every 500th write or the first write after an hour triggers a prune. The prune
 * merges the .old file into the current one, drops stale entries, trims from the start and swaps
 * the result in through a temp file. ErrorLog keeps full exception text in its own file and sends
 * a one-line summary to Diag through WriteRaw, which ignores the log settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Automation;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace KeyReverse
{
    internal sealed class HintBubble : Form
    {
        private readonly string[] _variants;
        private readonly bool     _dark;
        /// <summary>
        /// Index of the selected row, the one that gets the accent bar and the "Enter" label.
        /// </summary>
        private int               _sel;
        /// <summary>
        /// Index of the row under the mouse, or -1 when the pointer is over no row.
        /// </summary>
        private int               _hot = -1;
        /// <summary>
        /// RowH is the height of each row. PadX is the horizontal text inset and is also subtracted
        /// from RowH to get the accent bar height. PadY is the top offset used in hit testing.
        /// </summary>
        private const int RowH = 26, PadX = 10, PadY = 4;
        private readonly string   _key;                 // подпись горячей клавиши

        public event Action<int> Chosen;
        public int  SelectedIndex { get { return _sel; } }
        /// <summary>
        /// Cycles the selection with wrap-around. For example, with 3 variants and _sel = 0, a
        /// delta of -1 gives (0 - 1 + 3) % 3 = 2.
        /// </summary>
        public void MoveSelection(int delta)
        {
            // Returning early with no variants avoids a modulo by zero.
            if (_variants.Length == 0) return;
            _sel = (_sel + delta + _variants.Length) % _variants.Length;
            Invalidate();
        }

        protected override bool ShowWithoutActivation { get { return true; } }  // окно не забирает фокус
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x08000088; // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST
                cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW — окно подсказки с тенью
                return cp;
            }
        }

        // Тёмная тема шелла Windows?
        public static bool SystemIsDark()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    object v = (k == null) ? null : k.GetValue("AppsUseLightTheme");
                    return (v is int) && ((int)v == 0);
                }
            }
            catch { return false; }
        }

        private static readonly Font TextFont  = new Font("Segoe UI", 10f);
        private static readonly Font SmallFont = new Font("Segoe UI", 8f);   // подпись «Enter»

        public HintBubble(string[] variants, bool dark, string keyLabel)
        {
            _variants = variants;
            // An empty or null label falls back to "Pause".
            _key      = string.IsNullOrEmpty(keyLabel) ? "Pause" : keyLabel;
            _dark     = dark;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar   = false;
            StartPosition   = FormStartPosition.Manual;
            DoubleBuffered  = true;

            // Граница окна = цвет рамки (в светлой панели это серый, был бы чёрный).
            BackColor = Border;

            // The width starts at 150 and grows to 110 plus the widest measured variant, capped at
            // 420. The height is 8 plus 26 per row, so 3 variants give 86 px. The 1x1 bitmap
            // exists only to provide a Graphics for measuring.
            int w = 150;
            using (Bitmap bmp = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(bmp))
                foreach (string v in variants)
                    w = Math.Max(w, 110 + (int)g.MeasureString(v, TextFont).Width);
            ClientSize = new Size(Math.Min(w, 420), 8 + variants.Length * RowH);

            MouseMove  += delegate(object s, MouseEventArgs e)
            {
                int i = IndexAt(e.Location);
                Cursor = (i >= 0) ? Cursors.Hand : Cursors.Default;
                // Repaints only when the hovered row actually changes, not on every mouse move.
                if (i != _hot) { _hot = i; Invalidate(); }
            };
            MouseLeave += delegate(object s, EventArgs e)
            { if (_hot != -1) { _hot = -1; Invalidate(); } };
            MouseClick += delegate(object s, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left) return;
                int i = IndexAt(e.Location);
                // Clicks outside any row, or with no subscriber, are ignored.
                if (i >= 0 && Chosen != null) Chosen(i);
            };
        }

        /// <summary>
        /// Each colour has a dark and a light value chosen by the theme flag fixed in the
        /// constructor. OnPaint leaves a 1-px margin unfilled, so Border, used as BackColor, shows
        /// as the frame.
        /// </summary>
        private Color Border   { get { return _dark ? Color.FromArgb(85, 85, 85)   : Color.FromArgb(200, 200, 200); } }
        private Color Back     { get { return _dark ? Color.FromArgb(40, 40, 40)   : Color.FromArgb(250, 250, 250); } }
        private Color Fore     { get { return _dark ? Color.FromArgb(235, 235, 235) : Color.FromArgb(32, 32, 32); } }
        private Color Muted    { get { return _dark ? Color.FromArgb(150, 150, 150) : Color.FromArgb(125, 125, 125); } }
        private Color HotBack  { get { return _dark ? Color.FromArgb(62, 70, 82)   : Color.FromArgb(222, 236, 250); } }
        private Color Accent   { get { return _dark ? Color.FromArgb(96, 165, 245) : Color.FromArgb(0, 103, 192); } }   // полоска выбранной

        /// <summary>
        /// Row i covers client Y from 5 + 26i, matching OnPaint: 1 px of frame plus PadY. For
        /// example, Y = 40 gives (40 - 5) / 26 = 1. The explicit p.Y &lt; 5 test is needed because
        /// integer division truncates toward zero, so Y values 1 to 4 would otherwise map to row 0.
        /// Points on the 1-px side frames or past the last row give -1.
        /// </summary>
        private int IndexAt(Point p)
        {
            int y = p.Y - 1 - PadY;
            int i = y / RowH;
            return (p.Y < PadY + 1 || i < 0 || i >= _variants.Length || p.X < 1 || p.X > Width - 1) ? -1 : i;
        }

        public void ShowNear(Point where)
        {
            // В режиме симуляции подсказку уводим за пределы экрана.
            if (Sim.On)
            {
                // Showing the window at this position keeps the form live for the simulation while
                // keeping it out of view.
                Location = new Point(-32000, -32000);
                Show();
                return;
            }
            Rectangle wa = Screen.FromPoint(where).WorkingArea;
            // Под точкой вызова, а если снизу не помещается — над ней.
            int x = Math.Max(wa.Left, Math.Min(where.X - 6, wa.Right - Width - 4));
            int y = where.Y + 4;
            // Above the point the bubble leaves a gap of one row height, and it is clamped so it
            // never goes over the top of the working area.
            if (y + Height > wa.Bottom) y = Math.Max(wa.Top, where.Y - Height - RowH);
            Location = new Point(x, y);
            Show();
        }

        /// <summary>
        /// Rows are drawn at 5 + 26i. A row is highlighted when it is hovered or selected. The
        /// selected row also gets a 2-px accent bar, 5 px down and RowH - PadX = 16 px tall.
        /// Variant text stops 56 px short of the right padding so it never overlaps the "Enter"
        /// label, which sits in a 54-px box ending 8 px from the right edge.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (SolidBrush b = new SolidBrush(Back))
                g.FillRectangle(b, 1, 1, Width - 2, Height - 2);
            for (int i = 0; i < _variants.Length; i++)
            {
                Rectangle row = new Rectangle(1, 5 + i * RowH, Width - 2, RowH);
                if (i == _hot || i == _sel)
                    using (SolidBrush b = new SolidBrush(HotBack)) g.FillRectangle(b, row);
                if (i == _sel)
                    using (SolidBrush b = new SolidBrush(Accent)) g.FillRectangle(b, row.X, row.Y + 5, 2, row.Height - PadX);
                TextRenderer.DrawText(g, _variants[i], TextFont,
                    new Rectangle(PadX, row.Y, Width - PadX * 2 - 56, row.Height), Fore,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                  | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // Подсказка клавиши у выбранного — напоминание, что можно жать.
                string keyHint = (i == _sel) ? "Enter" : "";
                // Only the selected row carries the label.
                if (keyHint.Length > 0)
                    TextRenderer.DrawText(g, keyHint, SmallFont,
                        new Rectangle(Width - 62, row.Y, 54, row.Height), Muted,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right
                      | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }

    /// <summary>
    /// Input for an improver. Mode defaults to "fix" when the caller does not set it.
    /// </summary>
    internal sealed class ImproveRequest
    {
        public string  Text;
        public Lang    Language;
        public string  Mode = "fix";
    }
    internal static class ImproverRegistry
    {
        /// <summary>
        /// Providers kept in registration order.
        /// </summary>
        private static readonly List<ITextImprover> Providers = new List<ITextImprover>();
        /// <summary>
        /// Returns a copy, so callers cannot change the registry through it.
        /// </summary>
        public static IList<ITextImprover> All { get { return Providers.ToList(); } }
        public static void Register(ITextImprover provider)
        {
            // Ignores null, and ignores any provider whose Id is already registered, so the first
            // one registered with a given Id wins.
            if (provider != null && Providers.All(p => p.Id != provider.Id))
                Providers.Add(provider);
        }
        /// <summary>
        /// Null when improvement is turned off in settings or when no registered provider has the
        /// configured Id.
        /// </summary>
        public static ITextImprover Active
        {
            get
            {
                AppSettings s = SettingsStore.Current;
                if (!s.ImproverEnabled) return null;
                return Providers.FirstOrDefault(p => p.Id == s.ImproverProvider);
            }
        }
    }

    internal static class Diag
    {
        private static readonly object Lock = new object();
        /// <summary>
        /// The time of the last prune, compared against the one-hour interval in WriteRaw.
        /// </summary>
        private static DateTime    _lastPrune = DateTime.UtcNow;
        private static int         _sinceCheck;                    // записей с прошлого осмотра размера
        // буквы сейчас писать нельзя (PasswordGuard.CharsLoggable): слова — только длиной, подробных строк нет
        public static bool HideChars;

        public static string LogDir
        {
            get
            {
                string d = Path.Combine(SettingsStore.DataDir, "logs");
                // The directory is created on every access, so callers never need to create it
                // themselves.
                Directory.CreateDirectory(d);
                return d;
            }
        }

        public static bool Enabled
        {
            // Logging stays on when settings cannot be read.
            get { try { return SettingsStore.Current.LogEnabled; } catch { return true; } }
        }

        public static string Word(string text)
        {
            try
            {
                // The word text appears only when LogWords is on and HideChars is off. Otherwise
                // only its length is logged, with null counting as 0, and "?" is returned if
                // settings fail.
                return SettingsStore.Current.LogWords && !HideChars
                    ? ("«" + text + "»")
                    : ("(" + (text ?? "").Length + " зн.)");
            }
            catch { return "?"; }
        }

        public static void Write(string line)
        {
            if (!Enabled) return;
            WriteRaw(line);
        }

        public static bool Verbose
        {
            get { try { AppSettings s = SettingsStore.Current; return s.LogEnabled && s.LogVerbose; } catch { return false; } }
        }
        public static void V(string line)
        {
            // Verbose lines are dropped while HideChars is set, even when verbose logging is on.
            if (Verbose && !HideChars) WriteRaw(line);
        }

        // Прямая запись мимо проверок настроек — нужна журналу ошибок, который
        // должен писать, даже когда остальной журнал выключен.
        internal static void WriteRaw(string line)
        {
            try
            {
                lock (Lock)
                {
                    // Each entry gets a timestamp with milliseconds. TryStamp later parses only
                    // the first 19 characters of it.
                    File.AppendAllText(Path.Combine(LogDir, "keyreverse.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + line + Environment.NewLine,
                        new UTF8Encoding(true));
                    // Раз в 500 записей или раз в час — проверим размер и сутки.
                    if (++_sinceCheck >= 500
                        || (DateTime.UtcNow - _lastPrune).TotalHours >= 1) PruneLocked();
                }
            }
            catch { }
        }

        // Принудительная уборка журнала; срок хранения и размер берутся из настроек.
        public static void Prune()
        {
            try { lock (Lock) PruneLocked(); }
            catch { }
        }

        /// <summary>
        /// The caller must hold Lock. The counters are reset before any work, so a prune that fails
        /// still waits a full interval before the next try.
        /// </summary>
        private static void PruneLocked()
        {
            _sinceCheck = 0;
            _lastPrune  = DateTime.UtcNow;
            try
            {
                // The defaults of 7 days and 20 MB apply only if settings cannot be read.
                // Configured values are raised to at least 1.
                int keep = 7, maxMb = 20;
                try
                {
                    AppSettings s = SettingsStore.Current;
                    keep  = Math.Max(1, s.LogKeepDays);
                    maxMb = Math.Max(1, s.LogMaxMb);
                }
                catch { }

                string cur   = Path.Combine(LogDir, "keyreverse.log");
                string old   = cur + ".old";
                // For example, 20 MB gives 20971520 bytes.
                long   limit = maxMb * 1024L * 1024L;
                FileInfo fi  = new FileInfo(cur);
                bool   hasOld = File.Exists(old);
                DateTime cutoff = DateTime.Now.AddDays(-keep);

                // Самый частый случай — обычный день: один файл, первая дата свежая,
                // размер в норме. Тогда разбирать построчно нечего — выходим, прочитав
                // только первую строку вместо всего файла.
                if (!hasOld && fi.Exists && fi.Length <= limit)
                {
                    try
                    {
                        DateTime first;
                        using (StreamReader rd = new StreamReader(cur, Encoding.UTF8))
                        {
                            string line = rd.ReadLine();
                            if (line == null) return;   // пустой файл: чистить нечего
                            // A first line with no readable stamp, or one older than the cutoff,
                            // falls through to the full pass.
                            if (TryStamp(line, out first) && first >= cutoff) return;
                        }
                    }
                    catch { return; }   // не открылся — чистить его тоже нечем
                }

                if (!fi.Exists && !hasOld) return;

                // Старый и текущий файлы вместе; остаются свежие записи с их хвостами.
                List<string> lines = new List<string>();
                if (hasOld) lines.AddRange(File.ReadAllLines(old, Encoding.UTF8));
                if (fi.Exists) lines.AddRange(File.ReadAllLines(cur, Encoding.UTF8));

                List<string> kept = new List<string>(lines.Count);
                // Starts false, so lines before the first stamped line are dropped. Each unstamped
                // line inherits the keep or drop decision of the entry above it.
                bool fresh = false;
                foreach (string l in lines)
                {
                    DateTime t;
                    if (TryStamp(l, out t)) fresh = (t >= cutoff);
                    if (fresh) kept.Add(l);
                }

                // Размер — по байтам кодировки, которыми пишем; до лимита режем с начала.
                long total = 0;
                long[] widths = new long[kept.Count];
                for (int i = 0; i < kept.Count; i++)
                {
                    // The size is estimated in UTF-8 bytes plus 2 per line for CRLF.
                    widths[i] = Encoding.UTF8.GetByteCount(kept[i]) + 2;   // +CRLF на строку
                    total += widths[i];
                }
                int start = 0;
                if (total > limit)
                {
                    // With 20 MB this is 18874368 bytes. Whole lines are dropped from the oldest
                    // end until the total is at or under that value.
                    long target = limit / 10 * 9;   // резать с запасом, иначе уборка на каждую запись
                    while (start < kept.Count && total > target) total -= widths[start++];
                }

                // Пишем во временный и подменяем разом: сбой посреди записи не должен
                // оставить журнал пустым.
                string tmp = cur + ".tmp";
                using (StreamWriter w = new StreamWriter(tmp, false, new UTF8Encoding(true)))
                    for (int i = start; i < kept.Count; i++) w.WriteLine(kept[i]);
                if (File.Exists(cur)) File.Delete(cur);
                File.Move(tmp, cur);
                // The .old file is removed only after its surviving lines are in the new current
                // file.
                if (hasOld) File.Delete(old);
            }
            catch { }
        }

        // Записи начинаются со штампа "yyyy-MM-dd HH:mm:ss"; строки без разбираемого
        // штампа (хвосты многострочных записей) не дают новых дат и берутся вместе с
        // последней записью, к которой относятся.
        private static bool TryStamp(string line, out DateTime t)
        {
            // Lines shorter than 19 characters fail before parsing. A leading U+FEFF is trimmed so
            // a byte-order mark on the first line does not break the stamp.
            t = DateTime.MinValue;
            if (line == null || line.Length < 19) return false;
            return DateTime.TryParseExact(line.Substring(0, 19).TrimStart('\uFEFF'), "yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out t);
        }
    }

    internal static class ErrorLog
    {
        // Любой сбой записи глотается: журнал ошибок не должен валить то, что сам
        // диагностирует (в catch фоновых путей писать некуда, кроме как сюда).
        public static void Write(Exception ex)
        {
            try
            {
                string f = Path.Combine(SettingsStore.DataDir, "errors.log");
                // A file over 200000 bytes is deleted outright and starts again, rather than being
                // trimmed.
                if (File.Exists(f) && new FileInfo(f).Length > 200000) File.Delete(f);
                File.AppendAllText(f,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + (ex == null ? null : ex.ToString()) + Environment.NewLine + Environment.NewLine);
                // WriteRaw is used so the summary reaches the diagnostic log even when LogEnabled
                // is off.
                Diag.WriteRaw("ОШИБКА: " + ex.GetType().Name + ": " + ex.Message);
            }
            catch { }
        }
    }

    // Предпросмотр текста через движок ввода.
    internal static class EngineText
    {
        /// <summary>
        /// Passes the text straight to InputEngine.Preview and returns its result unchanged.
        /// </summary>
        public static string Preview(string text)
        {
            return InputEngine.Preview(text);
        }
    }
}
