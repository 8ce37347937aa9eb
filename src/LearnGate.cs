/*
 * Learning changes are gated here: an engine callback edits the four learned lists in settings in
 * place, and Propose decides whether that edit is saved at once, dropped, or held for a yes/no
 * question. For a question, the edit is captured as a per-list difference between before and after
 * snapshots, the settings are rolled back, and the difference lives only in the closure of the
 * pending form's handlers. Only one question is pending at a time, tracked in _ask. A yes
 * re-applies the difference to the settings as they are at answer time. A refusal, a timeout or a
 * replacement discards it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace KeyReverse
{
    // Самообучение по четырём спискам: LearnedKeep, LearnedNoTypo, LearnedConvert и фиксы в виде пар «до→после».
    // Режимы — AppSettings.LearnMode: 0 спрашивать, 1 сохранять молча, 2 не учиться. Без Features.LearnAsk изменение сохраняется молча.
    // Иначе изменение снимается снимком настроек, откатывается и показывается в неактивной подсказке с кнопками.
    // Только по ответу «да» оно вносится в настройки; при отказе или без ответа за 25 с ничего не хранится.
    // Новый вопрос снимает прежний без сохранения.
    internal static class LearnGate
    {
        /// <summary>
        /// Sets both the form's one-shot timer (25 000 ms) and the "25 с" label it draws.
        /// </summary>
        public const int AskSeconds = 25;

        // ---------- снимок → движок → проверка режима → вопрос ----------
        public static string Propose(string source, Func<string> learn, Action<string> notify)
        {
            // The same settings object is snapshotted, handed to learn through
            // SettingsStore.Current, and restored, so learn must mutate it and not replace it.
            AppSettings s = SettingsStore.Current;
            Snap before = Take(s);
            string msg;
            try { msg = learn(); }
            catch (Exception ex) { ErrorLog.Write(ex); Restore(s, before); return null; }   // сбой в движке не должен оставлять полузаписи
            if (msg == null) return null;
            if (!Features.LearnAsk || s.LearnMode == (int)Learn.Always)      // без LearnAsk или в режиме «молча» вопроса не задают
            {
                SettingsStore.Save();
                Diag.Write("самообучение (" + source + "): " + msg);
                if (notify != null) notify(msg);
                return msg;
            }
            // Compares against a fresh snapshot of the edited state; Restore then returns the
            // settings to the stored snapshot, so the edit survives only in d.
            Diff d = Compute(before, Take(s));
            Restore(s, before);
            // An engine that reports a message but changes no list produces no question.
            if (d.Empty) return null;
            // Never is checked only after the rollback, so in this mode learned changes are
            // dropped rather than kept in memory.
            if (s.LearnMode == (int)Learn.Never) { Diag.Write("самообучение выключено (" + source + "): не запоминаю — " + msg); return null; }
            // Returning msg even though nothing is stored yet lets callers show what was proposed.
            Ask(source, msg, d);
            return msg;
        }

        // ---------- снимок/откат/сравнение четырёх списков обучения ----------
        private sealed class Snap { public List<string> Keep, NoTypo, Convert; public List<KeyValuePair<string, string>> Fixes; }
        /// <summary>
        /// Holds added and removed entries per list. Every list is initialised so Apply and Empty
        /// can iterate without null checks.
        /// </summary>
        private sealed class Diff
        {
            public List<string> KeepAdd = new List<string>(), KeepDel = new List<string>(),
                NoTypoAdd = new List<string>(), NoTypoDel = new List<string>(), ConvAdd = new List<string>(), ConvDel = new List<string>();
            public List<KeyValuePair<string, string>> FixAdd = new List<KeyValuePair<string, string>>(), FixDel = new List<KeyValuePair<string, string>>();
            public bool Empty { get { return KeepAdd.Count + KeepDel.Count + NoTypoAdd.Count + NoTypoDel.Count + ConvAdd.Count + ConvDel.Count + FixAdd.Count + FixDel.Count == 0; } }
        }
        /// <summary>
        /// Copies every list so later edits to settings cannot reach the snapshot. Fixes become
        /// value pairs so Except can compare trigger and text by value instead of by Snippet
        /// reference.
        /// </summary>
        private static Snap Take(AppSettings s)
        {
            return new Snap { Keep = new List<string>(s.LearnedKeep), NoTypo = new List<string>(s.LearnedNoTypo), Convert = new List<string>(s.LearnedConvert),
                              Fixes = s.LearnedFixes.Select(f => new KeyValuePair<string, string>(f.Trigger, f.Text)).ToList() };
        }
        /// <summary>
        /// Clears and refills the existing list objects, so any code holding references to these
        /// lists sees the rollback.
        /// </summary>
        private static void Restore(AppSettings s, Snap a)
        {
            s.LearnedKeep.Clear(); s.LearnedKeep.AddRange(a.Keep);
            s.LearnedNoTypo.Clear(); s.LearnedNoTypo.AddRange(a.NoTypo);
            s.LearnedConvert.Clear(); s.LearnedConvert.AddRange(a.Convert);
            s.LearnedFixes.Clear();
            s.LearnedFixes.AddRange(a.Fixes.Select(f => new Snippet { Trigger = f.Key, Text = f.Value }));
        }
        /// <summary>
        /// Except works with set semantics, so duplicates collapse and order is ignored. For
        /// example, Keep [a,b] before and [b,c] after gives KeepAdd [c] and KeepDel [a]. A fix
        /// whose text changed under the same trigger appears as one FixDel and one FixAdd.
        /// </summary>
        private static Diff Compute(Snap a, Snap b)
        {
            return new Diff
            {
                KeepAdd = b.Keep.Except(a.Keep).ToList(), KeepDel = a.Keep.Except(b.Keep).ToList(),
                NoTypoAdd = b.NoTypo.Except(a.NoTypo).ToList(), NoTypoDel = a.NoTypo.Except(b.NoTypo).ToList(),
                ConvAdd = b.Convert.Except(a.Convert).ToList(), ConvDel = a.Convert.Except(b.Convert).ToList(),
                FixAdd = b.Fixes.Except(a.Fixes).ToList(), FixDel = a.Fixes.Except(b.Fixes).ToList()
            };
        }
        /// <summary>
        /// Works on the lists as they are when the user answers, not on the snapshot, so entries
        /// learned or edited while the question was open are kept. Removals run before additions.
        /// Additions skip entries already present, so applying the same difference twice changes
        /// nothing.
        /// </summary>
        private static void Apply(AppSettings s, Diff d)
        {
            // List.Remove drops only the first matching word, while the fix removal below drops
            // every snippet with that exact trigger and text.
            foreach (string w in d.KeepDel) s.LearnedKeep.Remove(w);
            foreach (string w in d.KeepAdd) if (!s.LearnedKeep.Contains(w)) s.LearnedKeep.Add(w);
            foreach (string w in d.NoTypoDel) s.LearnedNoTypo.Remove(w);
            foreach (string w in d.NoTypoAdd) if (!s.LearnedNoTypo.Contains(w)) s.LearnedNoTypo.Add(w);
            foreach (string w in d.ConvDel) s.LearnedConvert.Remove(w);
            foreach (string w in d.ConvAdd) if (!s.LearnedConvert.Contains(w)) s.LearnedConvert.Add(w);
            foreach (KeyValuePair<string, string> x in d.FixDel)
                s.LearnedFixes.RemoveAll(delegate (Snippet f) { return f.Trigger == x.Key && f.Text == x.Value; });
            foreach (KeyValuePair<string, string> x in d.FixAdd)
                if (!s.LearnedFixes.Any(delegate (Snippet f) { return f.Trigger == x.Key && f.Text == x.Value; }))
                    s.LearnedFixes.Add(new Snippet { Trigger = x.Key, Text = x.Value });
        }

        // ---------- вопрос: сам по себе одно подтверждаемое действие ----------
        private static LearnAskForm _ask;

        public static bool HasPending { get { return _ask != null; } }
        /// <summary>
        /// Reads _ask once into a local so a concurrent clear between the null check and the access
        /// cannot produce a null dereference.
        /// </summary>
        public static string PendingText { get { LearnAskForm a = _ask; return a == null ? null : a.Message; } }
        public static void AnswerPending(bool yes) { LearnAskForm a = _ask; if (a != null) a.Answer(yes); }
        public static void CancelPending(string why)
        {
            LearnAskForm a = _ask;
            // _ask is cleared before the form is closed, so the handlers of that form see _ask !=
            // f and neither apply nor log a second time.
            _ask = null;
            if (a == null) return;
            Diag.Write("самообучение: вопрос снят (" + why + ") — " + a.Message);
            try { a.Close(); a.Dispose(); } catch { }
        }

        private static void Ask(string source, string msg, Diff d)
        {
            CancelPending("новый вопрос");
            Diag.Write("самообучение (" + source + "): спрашиваю — " + msg);
            // Strips the 11-character "Запомнено: " prefix from msg, because the form itself
            // prefixes its text with "Запомнить? ".
            string core = msg.StartsWith("Запомнено: ", StringComparison.Ordinal) ? msg.Substring(11) : msg;
            LearnAskForm f = new LearnAskForm(core, HintBubble.SystemIsDark());
            _ask = f;
            f.Answered += delegate (bool yes)
            {
                // Ignores answers from a form that is no longer the pending one.
                if (_ask != f) return;
                _ask = null;
                // Reads SettingsStore.Current again instead of the s seen in Propose, so the
                // difference lands on whatever settings are current when the user answers.
                if (yes) { Apply(SettingsStore.Current, d); SettingsStore.Save(); Diag.Write("самообучение (" + source + "): вы подтвердили — " + msg); }
                else Diag.Write("самообучение (" + source + "): вы отказались — " + msg);
                try { f.Close(); f.Dispose(); } catch { }
            };
            f.TimedOut += delegate
            {
                if (_ask != f) return;
                _ask = null;
                Diag.Write("самообучение (" + source + "): нет ответа " + AskSeconds + " с — не запоминаю — " + msg);
                try { f.Close(); f.Dispose(); } catch { }
            };
            Point at;
            // Falls back to the mouse position when the caret position cannot be obtained.
            try { at = Win.CaretScreenPoint(); }
            catch { at = Cursor.Position; }
            f.ShowNear(at);
        }
    }

    // Неактивное окошко-вопрос поверх остальных: текст «Запомнить? ...», две кнопки «Запомнить» / «Не надо» и срок ответа в секундах. В режиме Sim окно показывается за пределами экрана.
    internal sealed class LearnAskForm : Form
    {
        /// <summary>
        /// Both fonts are static and shared by every form instance.
        /// </summary>
        private static readonly Font TextFont = new Font("Segoe UI", 9.5f);
        private static readonly Font BtnFont = new Font("Segoe UI", 9.5f, FontStyle.Bold);

        public readonly string Message;
        private readonly bool _dark;
        private readonly Timer _timer;
        private Rectangle _yes, _no;
        /// <summary>
        /// Hover state: 0 for the yes button, 1 for no, -1 for neither.
        /// </summary>
        private int _hot = -1;
        private const int Pad = 10;

        public event Action<bool> Answered;
        public event Action TimedOut;

        public LearnAskForm(string message, bool dark)
        {
            Message = message;
            _dark = dark;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            DoubleBuffered = true;
            // The form background uses the border colour, and OnPaint fills everything except a
            // 1-pixel rim with Back, so that rim becomes the frame.
            BackColor = Border;
            int w;
            // Measures the text on one line plus 20 px of padding and clamps the width to
            // 280..460. For example, a 500 px measurement gives 460, and the text then wraps.
            using (Bitmap bmp = new Bitmap(1, 1))
            using (Graphics gm = Graphics.FromImage(bmp))
                w = Math.Max(280, Math.Min(460, 20 + (int)gm.MeasureString("Запомнить? " + message, TextFont).Width));
            // Measures the wrapped height within the chosen width minus padding, with a 200 px cap
            // on the layout box. The client height becomes 10 + th + 8 + 28 + 10.
            int th = TextRenderer.MeasureText("Запомнить? " + message, TextFont, new Size(w - 20, 200), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
            ClientSize = new Size(w, Pad + th + 8 + 28 + Pad);
            int by = Pad + th + 8;
            // The buttons span x 10–120 and 128–218. The seconds label fills the space from 226 to
            // the right padding.
            _yes = new Rectangle(Pad, by, 110, 28);
            _no = new Rectangle(128, by, 90, 28);
            MouseMove += delegate (object s, MouseEventArgs e)
            {
                int h = _yes.Contains(e.Location) ? 0 : (_no.Contains(e.Location) ? 1 : -1);
                Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
                // Repaints only when the hovered button changes, not on every mouse move.
                if (h != _hot) { _hot = h; Invalidate(); }
            };
            MouseLeave += delegate { if (_hot != -1) { _hot = -1; Invalidate(); } };
            MouseClick += delegate (object s, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left) return;
                Action<bool> a = Answered;
                if (_yes.Contains(e.Location)) { if (a != null) a(true); }
                else if (_no.Contains(e.Location)) { if (a != null) a(false); }
            };
            _timer = new Timer { Interval = LearnGate.AskSeconds * 1000 };
            // Stopping inside the handler makes the timer fire once, so TimedOut is raised at most
            // once per form.
            _timer.Tick += delegate
            {
                _timer.Stop();
                Action a = TimedOut;
                if (a != null) a();
            };
        }
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                p.ExStyle |= 0x08000000 | 0x80 | 0x08; // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST
                p.ClassStyle |= 0x20000;        // CS_DROPSHADOW
                return p;
            }
        }
        private Color Border { get { return _dark ? Color.FromArgb(85, 85, 85) : Color.FromArgb(200, 200, 200); } }
        private Color Back { get { return _dark ? Color.FromArgb(40, 40, 40) : Color.FromArgb(250, 250, 250); } }
        private Color Fore { get { return _dark ? Color.FromArgb(235, 235, 235) : Color.FromArgb(32, 32, 32); } }
        private Color Muted { get { return _dark ? Color.FromArgb(150, 150, 150) : Color.FromArgb(125, 125, 125); } }
        private Color HotBack { get { return _dark ? Color.FromArgb(62, 70, 82) : Color.FromArgb(222, 236, 250); } }
        private Color Accent { get { return _dark ? Color.FromArgb(96, 165, 245) : Color.FromArgb(0, 103, 192); } }

        /// <summary>
        /// Raises the same Answered event as a button click, so a programmatic answer follows the
        /// same path through LearnGate.
        /// </summary>
        public void Answer(bool yes) { Action<bool> a = Answered; if (a != null) a(yes); }
        public void ShowNear(Point where)
        {
            // In Sim mode the form is still shown and the timer started, so timeouts and answers
            // work the same way off-screen.
            if (Sim.On) { Location = new Point(-32000, -32000); Show(); _timer.Start(); return; }
            Rectangle area = Screen.FromPoint(where).WorkingArea;
            // Places the form 6 px left of the point, clamped so its right edge stays 4 px inside
            // the working area and its left edge stays inside it.
            int x = Math.Max(area.Left, Math.Min(where.X - 6, area.Right - Width - 4));
            int y = where.Y + 28;
            // If the form would overflow below the working area, it moves above the point instead.
            // For example, with Height 90 and where.Y 1000 on a 1040 px area, y = 1000 - 90 - 30 =
            // 880.
            if (y + Height > area.Bottom) y = Math.Max(area.Top, where.Y - Height - 30);
            Location = new Point(x, y);
            Show();
            _timer.Start();
        }
        /// <summary>
        /// Releases the timer so a closed form can no longer raise TimedOut.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        { _timer.Stop(); _timer.Dispose(); base.OnFormClosed(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (SolidBrush b = new SolidBrush(Back))
                g.FillRectangle(b, 1, 1, Width - 2, Height - 2);
            TextRenderer.DrawText(g, "Запомнить? " + Message, TextFont,
                new Rectangle(Pad, Pad, Width - 20, _yes.Top - Pad - 4), Fore, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            DrawBtn(g, _yes, "Запомнить", true, _hot == 0);
            DrawBtn(g, _no, "Не надо", false, _hot == 1);
            // Draws the fixed total number of seconds, not a countdown.
            TextRenderer.DrawText(g, LearnGate.AskSeconds + " с", TextFont, new Rectangle(_no.Right + 8, _no.Top, Width - _no.Right - Pad - 8, _no.Height),
                Muted, TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }
        private void DrawBtn(Graphics g, Rectangle r, string text, bool primary, bool hot)
        {
            // The primary button is always filled with the accent colour and lightened by 15 %
            // when hovered. The secondary button switches between Back and HotBack and gets a
            // 1-pixel outline.
            Color fill = primary ? Accent : (hot ? HotBack : Back);
            if (primary && hot) fill = ControlPaint.Light(Accent, 0.15f);
            using (SolidBrush b = new SolidBrush(fill))
                g.FillRectangle(b, r);
            if (!primary)
                using (Pen p = new Pen(Border)) g.DrawRectangle(p, r.X, r.Y, r.Width - 1, r.Height - 1);
            TextRenderer.DrawText(g, text, BtnFont, r, primary ? Color.White : Fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }
}
