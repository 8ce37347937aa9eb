/*
 * Runs scripted keyboard checks against a simulated text field instead of a real window, then
 * writes a report. SimRunner parses the case file, resets settings and the simulated modifier
 * state for each case, and sends each key token to an InputEngine through SimKey. Between events
 * it pumps the Windows Forms message loop so timed work in the engine can run. SimField holds the
 * text, caret and selection under one lock and turns the keyboard events it receives through Apply
 * or Key into edits, using the layout in effect at the moment of each event. The static Sim class
 * is the state the two share: while Sim.Field is set, On is true. Each case compares the field
 * text, the pending "remember" prompt, layout, Caps Lock and learned lists with its expectations,
 * and Run returns the failure count, or 3 when not running as a portable copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace KeyReverse
{
    /// <summary>Виртуальные проверки: весь путь ввода проходит по-настоящему — очередь,
    /// обещание отложенности, слежение. Только ввод в поле и раскладка «текущей
    /// вкладки» подменяются.
    /// Запуск: KeyReverse.exe /sim файл_с_проверками файл_отчёта — означает,
    /// что ввод и настройки не настоящие; отчёт пишется в указанный файл,
    /// кодировка UTF-8.</summary>
    internal static class Sim
    {
        /// <summary>
        /// Set by SimRunner.Run before the first case and reset to null after the report is
        /// written; On is derived from it, so clearing it switches simulation off.
        /// </summary>
        public static SimField Field;
        public static bool On { get { return Field != null; } }

        /// <summary>
        /// Simulated modifier and Caps Lock state: the runner raises Shift, Ctrl, Alt and Win
        /// around the events it sends, Key toggles Caps on VK 0x14, and RunCase resets all five
        /// before each case.
        /// </summary>
        public static bool Shift, Ctrl, Alt, Win, Caps;
        /// <summary>
        /// Ctrl+C and Ctrl+X in SimField write the selection here and Ctrl+V inserts it; RunCase
        /// empties it per case.
        /// </summary>
        public static string Clipboard = "";
        /// <summary>Окошко с вариантами перевода, если сейчас открыто (проверка).</summary>
        public static List<string> PopupItems;
        /// <summary>
        /// PopupPick takes a zero-based index; {pick N} converts the one-based N and clears
        /// PopupPick and PopupItems before calling it, so a second pick without a newly opened list
        /// fails the case.
        /// </summary>
        public static Action<int> PopupPick;
        public static Action PopupCancel;

        /// <summary>Свой дескриптор текстового окна — в потоке пробы должен быть
        /// таким: иначе переняли бы «текущую вкладку».</summary>
        public static readonly IntPtr Hwnd = new IntPtr(0x51A1);
    }

    internal sealed class SimField
    {
        /// <summary>
        /// Guards text, caret, anchor and the pending layout; the private editing helpers take no
        /// lock and rely on the caller holding it.
        /// </summary>
        private readonly object _l = new object();
        private readonly StringBuilder _t = new StringBuilder();
        /// <summary>
        /// _caret is where typing goes and _anchor is the other end of the selection; they are
        /// equal when nothing is selected, and both stay within 0..Length.
        /// </summary>
        private int _caret, _anchor;
        /// <summary>
        /// Shift and Ctrl as seen in the key events themselves; Key ORs them with the flags its
        /// caller passes.
        /// </summary>
        private bool _injShift, _injCtrl;

        /// <summary>
        /// Defaults that apply only until RunCase overwrites them from the case.
        /// </summary>
        public string Process = "simpad.exe";
        public bool Multiline = true;
        public bool AddressField;
        /// <summary>
        /// Delay that RequestLayout adds before a requested layout takes effect.
        /// </summary>
        public int LayoutDelayMs = 40;

        /// <summary>Сколько следующих клавиш Backspace «теряется»: поле не
        /// получает их — узнаёт только слежение по расхождению счётчика.</summary>
        public int LoseBackspaces;

        public string Text { get { lock (_l) return _t.ToString(); } }

        /// <summary>
        /// A null text becomes empty; a negative caret means the end, and any caret is clamped, so
        /// Set("abc", 10) and Set("abc", -1) both put the caret at 3, with no selection.
        /// </summary>
        public void Set(string text, int caret)
        {
            lock (_l)
            {
                _t.Clear(); _t.Append(text ?? "");
                _caret = _anchor = Math.Max(0, Math.Min(_t.Length, caret < 0 ? _t.Length : caret));
            }
        }

        /// <summary>Текущая раскладка (HKL «вкладки»).</summary>
        public IntPtr Hkl;
        /// <summary>Задержка перед переключением раскладки — как в браузере, где
        /// смена раскладки приходит к проверке не сразу, а через заметный промежуток.</summary>
        private IntPtr _pendingHkl;
        /// <summary>
        /// UTC moment from which the pending layout is allowed to replace Hkl.
        /// </summary>
        private DateTime _pendingAt;

        /// <summary>
        /// There is no timer: a pending switch is applied lazily by the first read at or after
        /// _pendingAt. With a 40 ms delay, reads in the first 40 ms still return the old layout.
        /// </summary>
        public IntPtr Layout
        {
            get
            {
                lock (_l)
                {
                    if (_pendingHkl != IntPtr.Zero && DateTime.UtcNow >= _pendingAt)
                    { Hkl = _pendingHkl; _pendingHkl = IntPtr.Zero; }
                    return Hkl;
                }
            }
        }

        /// <summary>Переключение раскладки: сама меняется не сразу, выигрывает
        /// последний запрос.</summary>
        public void RequestLayout(IntPtr hkl)
        {
            // A new request overwrites any pending one and restarts the delay, so the last request
            // wins.
            lock (_l) { _pendingHkl = hkl; _pendingAt = DateTime.UtcNow.AddMilliseconds(LayoutDelayMs); }
        }
        /// <summary>
        /// Also cancels any pending request so a stale one cannot overwrite this layout later.
        /// </summary>
        public void SetLayoutNow(IntPtr hkl) { lock (_l) { Hkl = hkl; _pendingHkl = IntPtr.Zero; } }

        // выделение — сделанное клавишами Shift: здесь оно сразу видно программе.
        public bool HasSelection { get { lock (_l) return _caret != _anchor; } }
        /// <summary>
        /// The selected text in document order, whichever end the caret is on.
        /// </summary>
        public string Selection
        {
            get { lock (_l) { int a = Math.Min(_caret, _anchor), b = Math.Max(_caret, _anchor); return _t.ToString(a, b - a); } }
        }
        /// <summary>
        /// Up to max characters before the start of the selection; for "hello world" with the caret
        /// at 11 and max 5, n = 6 and the result is "world".
        /// </summary>
        public string Before(int max) { lock (_l) { int a = Math.Min(_caret, _anchor), n = Math.Max(0, a - max); return _t.ToString(n, a - n); } }
        /// <summary>
        /// Up to max characters after the end of the selection; n is clamped to what remains, so at
        /// the end of the text the result is empty.
        /// </summary>
        public string After(int max) { lock (_l) { int a = Math.Max(_caret, _anchor), n = Math.Min(max, _t.Length - a); return _t.ToString(a, n); } }
        /// <summary>
        /// The caller must hold _l; the caret collapses to where the selection began.
        /// </summary>
        private void DeleteSel() { int a = Math.Min(_caret, _anchor), b = Math.Max(_caret, _anchor); _t.Remove(a, b - a); _caret = _anchor = a; }

        /// <summary>
        /// Typing over a selection replaces it, as in a real edit box.
        /// </summary>
        public void Insert(string s) { lock (_l) { if (_caret != _anchor) DeleteSel(); _t.Insert(_caret, s); _caret += s.Length; _anchor = _caret; } }

        /// <summary>
        /// Backspace removes the selection if there is one, otherwise the character before the
        /// caret, and does nothing at position 0.
        /// </summary>
        private void Back()
        {
            if (_caret != _anchor) { DeleteSel(); return; }
            if (_caret > 0) { _t.Remove(_caret - 1, 1); _caret--; _anchor = _caret; }
        }
        /// <summary>
        /// Forward delete: the caret stays where it is and nothing happens at the end of the text.
        /// </summary>
        private void Del() { if (_caret != _anchor) { DeleteSel(); return; } if (_caret < _t.Length) _t.Remove(_caret, 1); }

        /// <summary>
        /// The target is clamped to the text; with select the anchor stays, so the selection grows
        /// or shrinks from it.
        /// </summary>
        private void Move(int to, bool select)
        {
            to = Math.Max(0, Math.Min(_t.Length, to));
            _caret = to; if (!select) _anchor = to;
        }

        /// <summary>
        /// Skips whitespace, then the word before it: in "foo bar  " from p = 9 it passes the two
        /// spaces to 7, then "bar" to 4.
        /// </summary>
        private int WordLeft(int p)
        {
            while (p > 0 && char.IsWhiteSpace(_t[p - 1])) p--;
            while (p > 0 && !char.IsWhiteSpace(_t[p - 1])) p--;
            return p;
        }
        /// <summary>
        /// Skips the rest of the current word, then the following whitespace, landing at the start
        /// of the next word: in "foo bar" from 0 it returns 4.
        /// </summary>
        private int WordRight(int p)
        {
            while (p < _t.Length && !char.IsWhiteSpace(_t[p])) p++;
            while (p < _t.Length && char.IsWhiteSpace(_t[p])) p++;
            return p;
        }

        /// <summary>
        /// Handles one key event: modifier events are recorded before the key-down check so that
        /// releases are seen too; only key-down edits the text.
        /// </summary>
        public void Key(int vk, bool down, bool shift, bool ctrl)
        {
            // VK_LSHIFT, VK_RSHIFT and VK_SHIFT only update the injected Shift state.
            if (vk == 0xA0 || vk == 0xA1 || vk == 0x10) { _injShift = down; return; }
            if (vk == 0xA2 || vk == 0xA3 || vk == 0x11) { _injCtrl = down; return; }
            if (!down) return;                         // действуем лишь на нажатии
            // A modifier counts as held if either the simulated flags or the injected events say
            // so.
            bool sh = shift || _injShift, ct = ctrl || _injCtrl;

            lock (_l)
            {
                switch (vk)
                {
                    case 0x08: Back(); return;
                    case 0x2E: Del(); return;
                    // Enter inserts a line break only in a multiline field; a single-line field
                    // swallows it.
                    case 0x0D: if (Multiline) { if (_caret != _anchor) DeleteSel(); _t.Insert(_caret, "\n"); _caret++; _anchor = _caret; } return;
                    case 0x09: return;                 // Tab не переключает поле в проверках
                    // Caps Lock toggles the shared flag, which ToChar reads for every later
                    // letter.
                    case 0x14: Sim.Caps = !Sim.Caps; return;
                    case 0x25: // влево
                        // Left without Shift over a selection only collapses it to its left edge;
                        // otherwise Ctrl jumps a word and Shift extends the selection. Right
                        // mirrors this.
                        if (!sh && _caret != _anchor) { Move(Math.Min(_caret, _anchor), false); return; }
                        Move(ct ? WordLeft(_caret) : _caret - 1, sh); return;
                    case 0x27: // вправо
                        if (!sh && _caret != _anchor) { Move(Math.Max(_caret, _anchor), false); return; }
                        Move(ct ? WordRight(_caret) : _caret + 1, sh); return;
                    // Home and End go to the start and end of the whole text, not of the current
                    // line.
                    case 0x24: Move(0, sh); return;
                    case 0x23: Move(_t.Length, sh); return;
                }
                // With Ctrl held only A, C, X and V act; any other key is swallowed and never
                // typed.
                if (ct)
                {
                    switch (vk)
                    {
                        // Select all: the anchor goes to 0 and the caret to the end.
                        case 0x41: _anchor = 0; _caret = _t.Length; return;
                        case 0x43: case 0x58:
                        {
                            int a = Math.Min(_caret, _anchor), b = Math.Max(_caret, _anchor);
                            // With an empty selection the clipboard keeps its old content; cut
                            // also deletes the selection.
                            if (b > a) { Sim.Clipboard = _t.ToString(a, b - a); if (vk == 0x58) DeleteSel(); }
                            return;
                        }
                        // Paste replaces any selection with the clipboard text.
                        case 0x56:
                            if (_caret != _anchor) DeleteSel();
                            string clip = Sim.Clipboard ?? "";
                            _t.Insert(_caret, clip); _caret += clip.Length; _anchor = _caret;
                            return;
                    }
                    return;
                }
            }

            // With Alt or Win held a letter goes to the menu or the shell, not into the text.
            if (Sim.Alt || Sim.Win) return;

            // печатный символ — с раскладки, которая действует НА МОМЕНТ события;
            // состояние Caps Lock симуляция ведёт сама
            char ch = ToChar(vk, sh);
            // Keys that translate to no character or to a control character insert nothing.
            if (ch != '\0' && !char.IsControl(ch)) Insert(ch.ToString());
        }

        /// <summary>
        /// Translates a virtual key with a key-state array in which only Shift (pressed) and Caps
        /// Lock (toggled) are set, so Ctrl does not affect the result.
        /// </summary>
        private char ToChar(int vk, bool shift)
        {
            var st = new byte[256];
            if (shift) st[0x10] = 0x80;
            if (Sim.Caps) st[0x14] = 0x01;
            var sb = new StringBuilder(8);
            // The scan code comes from MapVirtualKey, and reading Layout can apply a pending
            // layout switch first.
            int n = Native.ToUnicodeEx((uint)vk, Native.MapVirtualKey((uint)vk, 0u), st, sb, sb.Capacity, 4u, Layout);
            // Zero or a negative result (no character, or a dead key) gives '\0'.
            return n >= 1 ? sb[0] : '\0';
        }

        /// <summary>Пачка на отправку — события очереди ввода попадают в поле.</summary>
        public void Apply(IList<Native.INPUT> events)
        {
            // Non-keyboard inputs are skipped; Unicode events insert the character carried in
            // wScan on key-down and ignore key-up.
            foreach (var i in events)
            {
                if (i.type != Native.INPUT_KEYBOARD) continue;
                var k = i.U.ki;
                bool up = (k.dwFlags & Native.KEYEVENTF_KEYUP) != 0;
                if ((k.dwFlags & Native.KEYEVENTF_UNICODE) != 0)
                {
                    if (!up) Insert(((char)k.wScan).ToString());
                }
                else if (k.wVk == 0x08 && LoseBackspaces > 0)
                {
                    if (!up) LoseBackspaces--;        // не дошло — узнает только слежение
                }
                else
                {
                    // While LoseBackspaces is positive, Backspace events never reach the field;
                    // each lost key-down uses up one. All other keys go to Key with the runner's
                    // Shift and Ctrl flags.
                    Key(k.wVk, !up, Sim.Shift, Sim.Ctrl);
                }
            }
        }
    }

    internal static class SimRunner
    {
        /// <summary>
        /// Returns 3 and writes only a notice when not a portable copy; otherwise returns the
        /// number of failed cases, so 0 means all passed.
        /// </summary>
        public static int Run(string input, string output)
        {
            var log = new StringBuilder();
            if (!SettingsStore.IsPortable) // виртуальный прогон — только в переносной копии
            {
                // The notice goes to the report file so the reason is visible where results are
                // expected.
                File.WriteAllText(output, "виртуальный прогон — только в переносной копии (рядом с exe нужен portable.flag): настоящие настройки не трогаем\n",
                    new UTF8Encoding(false));
                return 3;
            }
            Features.ApplyEnvironment();
            SpellService.Warmup();
            var warm = Stopwatch.StartNew();                // загрузка словарей — в фоне
            // Polls every 100 ms until both dictionaries are available, but stops after 30 s and
            // runs the cases anyway.
            while (warm.Elapsed.TotalSeconds < 30 && !(SpellService.IsAvailable(Lang.Ru) && SpellService.IsAvailable(Lang.En)))
                Thread.Sleep(100);
            Bigrams.WaitLoaded(30000);

            var cases = Parse(File.ReadAllLines(input, Encoding.UTF8));
            // скрытое окно — место для пробы фокуса; немодальное
            var ui = new Form { ShowInTaskbar = false, WindowState = FormWindowState.Minimized, Opacity = 0 };
            // Reading Handle creates the window handle without showing the form.
            var _ = ui.Handle;
            // A single field is shared by all cases; RunCase reconfigures it each time.
            Sim.Field = new SimField();

            int failed = 0;
            var sw = Stopwatch.StartNew();
            foreach (var c in cases)
            {
                var t = Stopwatch.StartNew();
                string err = null;
                // An exception is reported as this case's failure and the run moves on to the next
                // case.
                try { err = RunCase(c, ui); }
                catch (Exception e) { err = "исключение: " + e.Message; }
                if (err == null) log.AppendLine("OK    " + c.Name + "  (" + t.ElapsedMilliseconds + " мс)");
                else { failed++; log.AppendLine("FAIL  " + c.Name + "   " + err); }
            }
            log.AppendLine();
            log.AppendLine(failed == 0 ? "ВСЕ ПРОВЕРКИ ПРОЙДЕНЫ" : "ОШИБОК: " + failed);
            log.AppendLine("случаев: " + cases.Count + ", время: " + sw.Elapsed.TotalSeconds.ToString("0.0") + " с");
            // UTF-8 without a byte order mark.
            File.WriteAllText(output, log.ToString(), new UTF8Encoding(false));
            Sim.Field = null;
            return failed;
        }

        // --- формат файла --------------------------------------------------
        // === имя
        // app: simpad.exe          field: текст|позиция_курсора
        // settings: {json}         singleline: 1 | address: 1 | losebs: N
        // layout: en|ru            expect: текст · это пробел, ⏎ это перевод строки

        private sealed class Case
        {
            /// <summary>
            /// Caret -1 means the end of the field, Speed is the pause in ms after each key, and a
            /// null Expect or ExpectAsk/Layout/Caps leaves that aspect unchecked.
            /// </summary>
            public string Name, Settings;
            public string App = "simpad.exe", Field = "", Layout = "en";
            public string Keys = "", Expect;
            public string ExpectAsk, ExpectLayout, ExpectCaps;
            public bool SingleLine, Address, Fresh;
            public int LoseBs, Caret = -1, Speed = 60;
            public List<string> Learned = new List<string>(), NotLearned = new List<string>();
        }

        /// <summary>
        /// Lines before the first "===" only contribute a global "settings:" that each later case
        /// copies when it starts; inside a case, comments, blank lines, lines without a colon and
        /// unknown keys are ignored.
        /// </summary>
        private static List<Case> Parse(string[] lines)
        {
            var list = new List<Case>();
            Case cur = null;
            string global = null;                      // настройки для всех случаев
            foreach (var raw in lines)
            {
                string l = raw.TrimEnd('\r');
                // The rest of the line after "===" is the case name.
                if (l.StartsWith("==="))               // начало случая
                {
                    cur = new Case { Name = l.Substring(3).Trim(), Settings = global };
                    list.Add(cur);
                    continue;
                }
                if (cur == null) { if (l.StartsWith("settings:")) global = l.Substring(9).Trim(); continue; }
                if (l.TrimStart().StartsWith("#")) continue;
                if (string.IsNullOrWhiteSpace(l)) continue;
                int p = l.IndexOf(':');
                if (p < 0) continue;
                // Keys are case-insensitive; the value keeps everything after the colon.
                string key = l.Substring(0, p).Trim().ToLowerInvariant(), val = l.Substring(p + 1);
                // Only one leading space is removed, so further spaces in keys or field values are
                // kept.
                if (val.StartsWith(" ")) val = val.Substring(1);

                switch (key)
                {
                    case "settings": cur.Settings = Merge(cur.Settings, val); break;
                    case "fresh": cur.Fresh = val.Trim() == "1"; break;
                    case "app": cur.App = val.Trim(); break;
                    // A trailing "|number" sets the caret: "ab·c|2" gives text "ab c" with caret
                    // 2, while "a|b" has no number and is taken whole.
                    case "field": { int c = val.LastIndexOf('|'); int n; if (c >= 0 && int.TryParse(val.Substring(c + 1).Trim(), out n)) { cur.Field = FromVisible(val.Substring(0, c)); cur.Caret = n; } else cur.Field = FromVisible(val); } break;
                    case "singleline": cur.SingleLine = val.Trim() == "1"; break;
                    case "address": cur.Address = val.Trim() == "1"; break;
                    // An unparsable number becomes 0; for speed this means no pause, not the
                    // default 60.
                    case "losebs": int.TryParse(val.Trim(), out cur.LoseBs); break;
                    case "layout": cur.Layout = val.Trim().ToLowerInvariant(); break;
                    // Several keys lines are joined into one key sequence; repeated settings lines
                    // merge, later values winning.
                    case "keys": cur.Keys += val; break;
                    case "speed": int.TryParse(val.Trim(), out cur.Speed); break;
                    case "expect": cur.Expect = FromVisible(val); break;
                    case "expect-ask": cur.ExpectAsk = val.Trim().ToLowerInvariant(); break;
                    case "expect-layout": cur.ExpectLayout = val.Trim().ToLowerInvariant(); break;
                    case "expect-caps": cur.ExpectCaps = val.Trim().ToLowerInvariant(); break;
                    case "expect-learned": cur.Learned.Add(val.Trim()); break;
                    case "expect-not-learned": cur.NotLearned.Add(val.Trim()); break;
                }
            }
            return list;
        }

        /// <summary>
        /// Shallow JSON merge: top-level keys of b replace those of a, so {"x":1,"y":2} with
        /// {"y":3} gives {"x":1,"y":3}; if either side is blank the other is returned unchanged.
        /// </summary>
        private static string Merge(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a)) return b;
            if (string.IsNullOrWhiteSpace(b)) return a;
            var j = new JavaScriptSerializer();
            var da = j.Deserialize<Dictionary<string, object>>(a);
            foreach (var kv in j.Deserialize<Dictionary<string, object>>(b))
                da[kv.Key] = kv.Value;
            return j.Serialize(da);
        }

        /// <summary>
        /// "·" stands for a space and "⏎" for a line break in case files; ToVisible does the
        /// reverse for the report and also folds CRLF.
        /// </summary>
        private static string FromVisible(string s) { return s.Replace('·', ' ').Replace("⏎", "\n"); }
        private static string ToVisible(string s) { return (s ?? "").Replace(' ', '·').Replace("\r\n", "⏎").Replace("\n", "⏎"); }

        // --- один случай ---------------------------------------------------

        private static string RunCase(Case c, Form ui)
        {
            // настройки: при fresh — полный набор значений по умолчанию (как новая
            // установка), затем указанные поверх.
            string settingsJson = c.Settings;
            // With fresh, the settings start from serialized new-install defaults and the case's
            // own settings are merged over them; the word learner is also cleared.
            if (c.Fresh)
            {
                var baseline = new AppSettings { SettingsVersion = AppSettings.CurrentVersion };
                baseline.ApplyNewInstallDefaults();
                settingsJson = Merge(new JavaScriptSerializer().Serialize(baseline), settingsJson);
                WordLearner.Clear();                    // и счётчик наборов незнакомых слов — пустой
            }
            // The parsed settings are installed after FirstRunDone is forced on, and any pending
            // "remember" prompt from before is cancelled.
            var settings = SettingsStore.ParseForSim(settingsJson);
            settings.FirstRunDone = true;
            SettingsStore.SetForSim(settings);
            LearnGate.CancelPending("новый случай");
            // Simulated modifiers, Caps Lock, clipboard and popup hooks are reset so nothing leaks
            // from the previous case.
            Sim.Caps = Sim.Win = Sim.Alt = Sim.Ctrl = Sim.Shift = false;
            Sim.Clipboard = "";
            Sim.PopupItems = null; Sim.PopupPick = null; Sim.PopupCancel = null;

            var f = Sim.Field;
            f.Process = c.App;
            f.Multiline = !c.SingleLine;
            f.AddressField = c.Address;
            f.LoseBackspaces = c.LoseBs;
            f.Set(c.Field, c.Caret);
            // The starting layout applies at once, with no delay and no pending request left over.
            f.SetLayoutNow(Win.LayoutHandle(c.Layout == "ru" ? Lang.Ru : Lang.En));

            // A new engine per case, disposed in the finally block even when a token fails.
            var eng = new InputEngine(ui, null);
            try
            {
                // цикл событий вместо сна: проба фокуса и ввод подключены к нему
                // так же, как у живой программы
                Pump(eng, 50);
                foreach (var tok in Tokens(c.Keys))
                {
                    string bad = RunToken(eng, tok, c.Speed);
                    // The first token that fails ends the case with its message; the finally block
                    // still runs.
                    if (bad != null) return bad;
                }
                Pump(eng, 700);                               // перескан
                // After a final 700 ms pause, waits for the engine and injector to become idle
                // before checking results.
                Settle(eng);

                var problems = new List<string>();
                if (c.Expect != null)
                {
                    // Line endings are normalized for the comparison, but the report shows the raw
                    // field text.
                    string got = f.Text.Replace("\r\n", "\n");
                    if (got != c.Expect) problems.Add("ожидалось=[" + ToVisible(c.Expect) + "] получено=[" + ToVisible(f.Text) + "]");
                }
                if (c.ExpectAsk != null)
                {
                    // "yes" or "да" expects a pending prompt; any other value expects none.
                    bool want = c.ExpectAsk == "yes" || c.ExpectAsk == "да";
                    if (LearnGate.HasPending != want)
                        problems.Add("«Запомнить?»: ожидалось " + (want ? "есть" : "нет") + ", получено " + (LearnGate.HasPending ? "есть («" + LearnGate.PendingText + "»)" : "нет"));
                }
                if (c.ExpectLayout != null)
                {
                    Lang expl = c.ExpectLayout == "ru" ? Lang.Ru : Lang.En;
                    var got = Win.LangOf(f.Layout);
                    if (got != expl) problems.Add("раскладка: ожидалась " + expl + ", получена " + got);
                }
                // "on" expects Caps Lock on; any other value expects it off.
                if (c.ExpectCaps != null && Sim.Caps != (c.ExpectCaps == "on"))
                    problems.Add("Caps Lock: ожидался " + c.ExpectCaps + ", получен " + (Sim.Caps ? "on" : "off"));
                foreach (var spec in c.Learned)
                    if (!IsLearned(settings, spec)) problems.Add("не выучено: " + spec);
                foreach (var spec in c.NotLearned)
                    if (IsLearned(settings, spec)) problems.Add("выучено, хотя не должно: " + spec);

                return problems.Count == 0 ? null : string.Join("; ", problems);
            }
            finally
            {
                // несобранное «запомнить» не переходит в следующий случай
                LearnGate.CancelPending("конец случая");
                eng.Dispose();
            }
        }

        /// <summary>
        /// A spec is "kind:word" or a bare word, which means keep. An entry matches if it equals
        /// the word or ends with ":word", ignoring case; "fix:teh" matches a fix triggered by "teh"
        /// or "en:teh". An unknown kind is never learned.
        /// </summary>
        private static bool IsLearned(AppSettings s, string spec)
        {
            int p = spec.IndexOf(':');
            string kind = p < 0 ? "keep" : spec.Substring(0, p).Trim().ToLowerInvariant(), w = (p < 0 ? spec : spec.Substring(p + 1)).Trim();
            Func<string, bool> eq = x => string.Equals(x, w, StringComparison.OrdinalIgnoreCase)
                || (x ?? "").EndsWith(":" + w, StringComparison.OrdinalIgnoreCase);
            switch (kind)
            {
                case "keep": return s.LearnedKeep.Any(eq);
                case "notypo": return s.LearnedNoTypo.Any(eq);
                case "convert": return s.LearnedConvert.Any(eq);
                case "fix": return s.LearnedFixes.Any(x => eq(x.Trigger));
            }
            return false;
        }

        // --- клавиши ---------------------------------------------------------

        private static IEnumerable<string> Tokens(string keys)
        {
            // Splits the key string into single characters and brace names.
            for (int i = 0; i < keys.Length; i++)
            {
                char ch = keys[i];
                if (ch == '{')
                {
                    int e = keys.IndexOf('}', i + 1);
                    // "{}" and an unclosed "{" are typed as literal characters.
                    if (e > i + 1)
                    {
                        string name = keys.Substring(i + 1, e - i - 1);
                        // Only letters, digits, spaces and "+" make a name, which is lowercased:
                        // "a{BS}b" yields "a", "{bs}", "b".
                        if (name.All(x => char.IsLetterOrDigit(x) || x == ' ' || x == '+'))
                        { yield return "{" + name.ToLowerInvariant() + "}"; i = e; continue; }
                    }
                }
                yield return ch.ToString();
            }
        }

        private static string RunToken(InputEngine eng, string tok, int speed)
        {
            // Any token longer than one character is a brace name; single characters are typed.
            if (tok.StartsWith("{") && tok.Length > 2)
            {
                string name = tok.Substring(1, tok.Length - 2);
                if (name.Contains("+")) return Chord(eng, name, speed);
                // The first space separates an argument: "{wait 300}" gives name "wait" and
                // argument "300".
                string arg = ""; int sp = name.IndexOf(' ');
                if (sp > 0) { arg = name.Substring(sp + 1); name = name.Substring(0, sp); }
                switch (name)
                {
                    case "sp": Tap(eng, 0x20, speed); break;
                    // Backspace is always followed by at least 200 ms, whatever the speed.
                    case "bs": Tap(eng, 0x08, Math.Max(speed, 200)); break; // как люди: с паузой
                    case "del": Tap(eng, 0x2E, speed); break;
                    case "enter": Tap(eng, 0x0D, speed); break;
                    case "tab": Tap(eng, 0x09, speed); break;
                    case "left": Tap(eng, 0x25, speed); break;
                    case "right": Tap(eng, 0x27, speed); break;
                    case "home": Tap(eng, 0x24, speed); break;
                    case "end": Tap(eng, 0x23, speed); break;
                    case "esc": Tap(eng, 0x1B, speed); break;
                    case "caps": Tap(eng, 0x14, speed); break;
                    // Pause gets an extra 300 ms after the normal tap.
                    case "pause": Tap(eng, 0x13, speed); Pump(eng, 300); break;
                    // Two Shift taps 120 ms apart, with quiet periods before and after.
                    case "dshift":
                        // двойное нажатие Shift
                        Pump(eng, 250); ShiftTap(eng); Pump(eng, 120); ShiftTap(eng); Pump(eng, 400);
                        break;
                    case "click":
                        // клик пользователя в поле
                        Pump(eng, 100); eng.SimClick(); Pump(eng, 100);
                        break;
                    case "wait": { int ms; Pump(eng, int.TryParse(arg, out ms) ? ms : 500); break; }
                    // Switches the field's layout at once, between short pumps, without using the
                    // delayed request.
                    case "layout": Pump(eng, 100); Sim.Field.SetLayoutNow(Win.LayoutHandle(arg.Trim() == "ru" ? Lang.Ru : Lang.En)); Pump(eng, 50); break;
                    case "no": case "yes":
                        // ответ в спрашивающем окошке — только если оно есть
                        Pump(eng, 200);
                        // Answering when no prompt is pending fails the case rather than being
                        // ignored.
                        if (!LearnGate.HasPending) return "нет окошка «Запомнить?», чтобы ответить «" + (name == "yes" ? "Запомнить" : "Не надо") + "»";
                        LearnGate.AnswerPending(name == "yes");
                        Pump(eng, 100);
                        break;
                    case "pick":
                        {
                            // выбор варианта в окошке с вариантами
                            Pump(eng, 300);
                            if (Sim.PopupPick == null || Sim.PopupItems == null)
                                return "нет списка вариантов, чтобы выбрать";
                            int n;
                            // N is one-based and must be within the list; the error lists the
                            // items that are available.
                            if (!int.TryParse(arg, out n) || n < 1 || n > Sim.PopupItems.Count)
                                return "в списке нет варианта " + arg + " (" + string.Join(" | ", Sim.PopupItems) + ")";
                            var action = Sim.PopupPick;
                            // Cleared before the call so the picked action can open a new list
                            // without it being wiped afterwards.
                            Sim.PopupPick = null; Sim.PopupItems = null;
                            action(n - 1);
                            Pump(eng, 300);
                            break;
                        }
                    default: return "непонятная клавиша " + tok;
                }
                return null;
            }

            // печатный символ: VK и нужен ли Shift — с английской раскладки
            char ch = tok[0];
            // A space is tapped directly as VK 0x20.
            if (ch == ' ') { Tap(eng, 0x20, speed); return null; }

            // The key is always looked up in the English layout; the field then translates it with
            // its own current layout, so the same key can produce a letter of another alphabet.
            short vks = Native.VkKeyScanEx(ch, Win.LayoutHandle(Lang.En));
            if (vks == -1) return "не знаю клавишу для «" + ch + "»";
            // Low byte is the virtual key, bit 0 of the high byte means Shift is needed; for such
            // characters Shift is held around the tap and its flag follows the events.
            int vk = vks & 0xFF; bool sh = (vks >> 8 & 1) != 0;
            if (sh) { Sim.Shift = true; eng.SimKey(0xA0, true); Pump(eng, 10); }
            Tap(eng, vk, speed);
            if (sh) { Sim.Shift = false; eng.SimKey(0xA0, false); Pump(eng, 10); }
            return null;
        }

        /// <summary>Сочетание {ctrl+a}, {win+space}, {ctrl+shift+left} — модификаторы
        /// зажимаются, ОСНОВНАЯ клавиша нажимается ОТДЕЛЬНО: так же, как люди
        /// держат модификатор пальцем, а по основной ударяют.</summary>
        private static string Chord(InputEngine eng, string name, int speed)
        {
            // The last part is the main key and every part before it is a modifier, pressed in
            // order.
            string[] parts = name.Split('+');
            int mainVk = KeyVk(parts[parts.Length - 1]);
            // An unknown main key fails before anything is pressed.
            if (mainVk == 0) return "непонятная клавиша в сочетании {" + name + "}";
            var held = new List<int>();
            foreach (string mod in parts.Take(parts.Length - 1))
            {
                if (mod == "ctrl") { Sim.Ctrl = true; held.Add(0xA2); }
                else if (mod == "shift") { Sim.Shift = true; held.Add(0xA0); }
                else if (mod == "alt") { Sim.Alt = true; held.Add(0xA4); }
                else if (mod == "win") { Sim.Win = true; held.Add(0x5B); }
                // Modifiers already pressed are let go, or the field would keep them for the next case.
                else { foreach (int k in held) eng.SimKey(k, false); return "непонятный модификатор «" + mod + "»"; }
                eng.SimKey(held[held.Count - 1], true);
                Pump(eng, 10);
            }
            // Main key is tapped with a fixed 30 ms pause; modifiers are then released in reverse
            // order, each flag cleared before its key-up.
            Tap(eng, mainVk, 30);
            for (int i = held.Count - 1; i >= 0; i--)
            {
                if (held[i] == 0xA2) Sim.Ctrl = false;
                else if (held[i] == 0xA0) Sim.Shift = false;
                else if (held[i] == 0xA4) Sim.Alt = false;
                else Sim.Win = false;
                eng.SimKey(held[i], false);
                Pump(eng, 10);
            }
            // The case's speed applies once, after the whole chord.
            Pump(eng, speed);
            return null;
        }

        /// <summary>
        /// Maps a chord part to a virtual key; an unknown name gives 0, which Chord treats as an
        /// error.
        /// </summary>
        private static int KeyVk(string n)
        {
            switch (n)
            {
                case "break": return 0x03;       // ctrl+break
                case "pause": return 0x13;       // обычная пауза
                case "bs": return 0x08;
                case "del": return 0x2E;
                case "enter": return 0x0D;
                case "space": case "sp": return 0x20;
                case "tab": return 0x09;
                case "left": return 0x25;
                case "right": return 0x27;
                case "up": return 0x26;
                case "down": return 0x28;
                case "home": return 0x24;
                case "end": return 0x23;
            }
            // A single letter or digit maps to its uppercase character code, which matches the
            // virtual key for A–Z and 0–9.
            if (n.Length == 1 && char.IsLetterOrDigit(n[0])) return char.ToUpperInvariant(n[0]); // ctrl+a → 0x41
            return 0;
        }

        /// <summary>
        /// Key-down, 15 ms hold, key-up, then the given pause.
        /// </summary>
        private static void Tap(InputEngine eng, int vk, int after)
        {
            eng.SimKey(vk, true);
            Pump(eng, 15);                // человек держит, не мгновение
            eng.SimKey(vk, false);
            Pump(eng, after);
        }

        /// <summary>Нажать и отпустить Shift — флаги состояния синхронны с событиями.</summary>
        private static void ShiftTap(InputEngine eng)
        {
            // Shift is held for 50 ms; there is no pause after the release, so callers pump.
            Sim.Shift = true;
            eng.SimKey(0xA0, true); Pump(eng, 50);
            Sim.Shift = false;
            eng.SimKey(0xA0, false);
        }

        /// <summary>
        /// Runs the message loop in 3 ms steps for ms milliseconds; zero or a negative value
        /// returns at once.
        /// </summary>
        private static void Pump(InputEngine eng, int ms)
        {
            var sw = Stopwatch.StartNew();
            // DoEvents lets engine timers and window messages run on this thread while the runner
            // waits.
            while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(3); }
        }

        /// <summary>Дождаться, когда все очереди совершат всё обещанное (не дольше 4 с).</summary>
        private static void Settle(InputEngine eng)
        {
            // Waits until the engine is idle, the injector has been quiet for 40 ms and nothing
            // stray is pending, giving up silently after 4 s; the checks then see whatever state
            // remains.
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 4000 && (eng.SimBusy || !Injector.SettledFor(40) || Injector.StrayPending))
            { Application.DoEvents(); Thread.Sleep(5); } // DoEvents — окна надо качать
            // A short extra pump after settling.
            Pump(eng, 50);
        }
    }
}
