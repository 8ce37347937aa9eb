using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace KeyReverse
{
    /// <summary>
    /// Движок ввода: следит за набором, после пробела или Enter отдаёт слово WordProcessor и вносит
    /// решение в поле через Injector. Клавиши, нажатые, пока слово решается и раскладка меняется,
    /// задерживаются и потом отдаются по порядку. В реальном режиме клавиши приходят из ловушки
    /// клавиатуры, в симуляции — через SimKey; ядро одно.
    /// </summary>
    internal sealed class InputEngine : IDisposable
    {
        private readonly Form _host;
        private readonly TrayApp _app;
        private bool _disposed;

        // Текст перед кареткой, насколько он известен; после навигации — перечитывается из поля.
        private readonly StringBuilder _tail = new StringBuilder();
        private bool _fresh = true, _tailStart, _noFix, _address;
        private string _after;                      // текст после каретки, прочитанный с текстом перед ней
        private bool _extSpace;                     // пробел перед расширением файла ещё не поставлен
        private int _typed;                         // слов набрано подряд с последнего сброса
        private IntPtr _hwnd;
        private Lang _tokLang, _lang;               // раскладка слова и последней буквы (или та, на которую переключила программа)
        private int _own = -1, _commaAt = -1;       // где в слове пользователь сам переключил раскладку; слово, где «?» стал запятой
        private readonly OrgNames.State _org = new OrgNames.State();

        // Последняя правка: что было набрано, что вставлено и где — для Pause и стирания.
        private sealed class Change { public string Typed, Applied; public int At; public Lang Before, After; public ChangeKind Kind; public bool Manual; }
        private Change _last, _erased;

        // Подсказка под словом; после продолжения набора её ещё может выбрать следующее слово.
        private sealed class Hint { public string Typed; public string[] Variants; public int At; public Lang Lang; }
        private Hint _hint, _hintPast;
        private HintBubble _bubble;

        // Меню действий после двойного Backspace; первый Backspace сразу после пробела — когда.
        private ActionMenu _menu;
        private bool _bsArmed;
        private DateTime _bsAt;

        // Очередь: клавиши, нажатые во время правки, отдаются после неё.
        private bool _busy;
        private sealed class Queued { public int Vk; public bool Down; public DateTime At; }
        private readonly List<Queued> _queue = new List<Queued>();
        private readonly HashSet<int> _swallowUp = new HashSet<int>();
        private bool _shift, _ctrl, _alt, _win;
        private DateTime _shiftAt, _shiftTap = DateTime.MinValue;
        private bool _shiftSolo;
        private readonly Timer _timer = new Timer { Interval = 15 };
        private Action _tick;

        // Реальный режим: ловушки клавиатуры и мыши; делегаты держатся полями (сборщик мусора).
        private IntPtr _kbHook, _mouseHook;
        private readonly Native.LowLevelProc _kbProc, _mouseProc;

        public InputEngine(Form host, TrayApp app)
        {
            _host = host;
            _app = app;
            Injector.Reset();
            _timer.Tick += delegate { _tick?.Invoke(); };
            if (Sim.On) return;
            _kbProc = KeyboardProc;
            _mouseProc = MouseProc;
            try
            {
                IntPtr mod = Marshal.GetHINSTANCE(typeof(InputEngine).Module);
                _kbHook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, _kbProc, mod, 0);
                _mouseHook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, _mouseProc, mod, 0);
            }
            catch (Exception ex) { ErrorLog.Write(ex); }
        }

        /// <summary>Симуляция: клавиша пользователя; пропущенная идёт в поле как есть.</summary>
        public void SimKey(int vk, bool down)
        {
            if (Core(vk, down)) Sim.Field.Key(vk, down, Sim.Shift, Sim.Ctrl);
        }

        /// <summary>Симуляция: щелчок пользователя в поле.</summary>
        public void SimClick() { Clicked(); }

        /// <summary>Слово решается, правка вносится или ждёт раскладку.</summary>
        public bool SimBusy { get { return _busy || _queue.Count > 0; } }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _timer.Stop();
            _timer.Dispose();
            CloseHint(false);
            CloseMenu();
            try { if (_kbHook != IntPtr.Zero) Native.UnhookWindowsHookEx(_kbHook); if (_mouseHook != IntPtr.Zero) Native.UnhookWindowsHookEx(_mouseHook); }
            catch { }
            _queue.Clear();
            Injector.Reset();
        }

        /// <summary>Текст одной строкой для списков: переводы строк — «⏎», пробелы схлопнуты, длинное обрезано.</summary>
        public static string Preview(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string t = System.Text.RegularExpressions.Regex.Replace(text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", " ⏎ "), @"\s+", " ").Trim();
            return t.Length <= 120 ? t : t.Substring(0, 119) + "…";
        }

        // ---------- ловушки реального режима ----------

        private IntPtr KeyboardProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            try
            {
                if (nCode >= 0)
                {
                    var k = (Native.KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.KBDLLHOOKSTRUCT));
                    // свой и чужой программный ввод — мимо
                    if ((k.flags & Native.LLKHF_INJECTED) == 0)
                    {
                        int m = (int)wParam;
                        bool down = m == Native.WM_KEYDOWN || m == Native.WM_SYSKEYDOWN;
                        if (!Core((int)k.vkCode, down)) return (IntPtr)1;
                    }
                }
            }
            catch (Exception ex) { ErrorLog.Write(ex); }
            return Native.CallNextHookEx(_kbHook, nCode, wParam, lParam);
        }

        private IntPtr MouseProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            int m = (int)wParam;
            if (nCode >= 0 && (m == Native.WM_LBUTTONDOWN || m == Native.WM_RBUTTONDOWN || m == Native.WM_MBUTTONDOWN))
            {
                var p = (Native.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.MSLLHOOKSTRUCT));
                var pt = new Point(p.pt.X, p.pt.Y);
                // щелчок по своей подсказке её и выбирает — состояние не сбрасывается
                try { _host.BeginInvoke((Action)(() => { if ((_bubble == null || !_bubble.Bounds.Contains(pt)) && (_menu == null || !_menu.Bounds.Contains(pt))) Clicked(); })); } catch { }
            }
            return Native.CallNextHookEx(_mouseHook, nCode, wParam, lParam);
        }

        // ---------- ядро: true — клавиша идёт дальше, false — задержана или поглощена ----------

        private bool Core(int vk, bool down) { return Core(vk, down, DateTime.UtcNow); }

        // at — когда клавишу нажали (у задержанных — время нажатия, а не отдачи)
        private bool Core(int vk, bool down, DateTime at)
        {
            if (_disposed) return true;
            if (!down)
            {
                if (_swallowUp.Remove(vk)) return false;
                if (_busy) { _queue.Add(new Queued { Vk = vk, Down = false, At = at }); return false; }
                Modifier(vk, false, at);
                return true;
            }
            if (_busy) { _queue.Add(new Queued { Vk = vk, Down = true, At = at }); return false; }
            if (Modifier(vk, true, at)) return true;
            _shiftSolo = false; _shiftTap = DateTime.MinValue;
            bool armed = _bsArmed;
            _bsArmed = false;

            var s = SettingsStore.Current;
            var fg = Win.GetForeground();
            if (fg.Hwnd != _hwnd) { _hwnd = fg.Hwnd; Reset(); _lang = Lang.None; PasswordGuard.Touch(fg, true); }
            else PasswordGuard.Touch(fg);
            // «молчать» включается и выключается и там, где программа молчит
            if (Matches(s.HkSilence, vk) && s.Enabled && !License.IsBlocked)
            { _swallowUp.Add(vk); PasswordGuard.ToggleSilence(); _app?.RefreshIcon(); Reset(); return false; }
            if (!s.Enabled || License.IsBlocked || fg.IsOwn || s.SkipFullscreen && Win.IsFullscreen(fg)
                || PasswordGuard.Check(fg) || Win.IsPasswordFocus(fg))
            { Reset(); return true; }
            // клавиши и слова — в журнал, только где буквы можно писать
            Diag.HideChars = !PasswordGuard.CharsLoggable(fg);
            if (Diag.Verbose) Diag.V("клавиша 0x" + vk.ToString("X2"));

            if (_hint != null && HintKey(vk)) { _swallowUp.Add(vk); return false; }
            if (_menu != null && MenuKey(vk)) { _swallowUp.Add(vk); return false; }
            // окно списка открыто, но фокус у другого окна: его клавиши — ему
            if (!Sim.On && !_ctrl && !_alt && PopupList.OpenWithoutFocus && (vk == 0x1B || vk == 0x0D || vk == 0x26 || vk == 0x28 || vk >= 0x31 && vk <= 0x39))
            { PopupList.ExternalKey(vk); _swallowUp.Add(vk); return false; }
            if (Sim.On && vk == 0x1B && Sim.PopupItems != null) { CancelSimPopup(); _swallowUp.Add(vk); return false; }
            if (Matches(s.HkConvertWord, vk)) { _swallowUp.Add(vk); ConvertWord(fg, s); return false; }
            if (ActionKey(vk, fg, s)) { _swallowUp.Add(vk); return false; }
            if (_ctrl || _alt || _win) { Reset(); return true; }

            switch (vk)
            {
                case 0x20: case 0x0D: return Boundary(vk, fg, s);
                case 0x08:
                    // второй быстрый Backspace после пробела — выделить слово
                    if (armed && s.DoubleBackspaceSelects && (at - _bsAt).TotalMilliseconds < 350 && License.State != LicenseState.Limited)
                    { _swallowUp.Add(vk); SelectLastWord(fg, s); return false; }
                    _extSpace = false;
                    if (s.DoubleBackspaceSelects) EnsureTail();
                    _bsArmed = _tail.Length > 0 && _tail[_tail.Length - 1] == ' ';
                    _bsAt = at;
                    Backspace();
                    return true;
                case 0x14: case 0x1B: return true;
                case 0x09: Reset(); return true;            // Tab слово не исправляет
            }
            if (vk >= 0x21 && vk <= 0x2E) { Reset(); return true; }   // стрелки, Home, End, Delete…
            char ch = CharOf(vk, fg);
            if (ch == '\0' || char.IsControl(ch)) return true;
            if (_extSpace)
            {
                // имя продолжают: ждавший пробел ставится перед знаком
                var b = new List<Native.INPUT>();
                Injector.Text(b, " " + ch);
                Injector.Send(b);
                _extSpace = false;
                _tail.Append(' ');
                Printable(ch, fg);
                _swallowUp.Add(vk);
                return false;
            }
            Printable(ch, fg);
            return true;
        }

        // Модификаторы идут в поле; два коротких Shift подряд — как Pause.
        private bool Modifier(int vk, bool down, DateTime at)
        {
            switch (vk)
            {
                case 0x10: case 0xA0: case 0xA1:
                    _shift = down;
                    if (down) { _shiftAt = at; _shiftSolo = true; return true; }
                    if (_shiftSolo && (at - _shiftAt).TotalMilliseconds < 400)
                    {
                        if ((at - _shiftTap).TotalMilliseconds < 600)
                        {
                            _shiftTap = DateTime.MinValue;
                            var s = SettingsStore.Current;
                            var fg = Win.GetForeground();
                            // как Pause: в «молчать» и в полях паролей — ничего
                            if (s.DoubleShiftConverts && s.Enabled && !License.IsBlocked && !PasswordGuard.Check(fg)) ConvertWord(fg, s);
                        }
                        else _shiftTap = at;
                    }
                    _shiftSolo = false;
                    return true;
                case 0x11: case 0xA2: case 0xA3: _ctrl = down; break;
                case 0x12: case 0xA4: case 0xA5: _alt = down; break;
                case 0x5B: case 0x5C: _win = down; break;
                default: return false;
            }
            _shiftSolo = false; _shiftTap = DateTime.MinValue;
            return true;
        }

        private bool Matches(Hotkey h, int vk)
        {
            return h != null && h.Vk != 0 && h.Vk == vk && h.Ctrl == _ctrl && h.Alt == _alt && h.Shift == _shift && h.Win == _win;
        }

        private char CharOf(int vk, ForegroundInfo fg)
        {
            var st = new byte[256];
            if (_shift) st[0x10] = 0x80;
            if (CapsOn()) st[0x14] = 0x01;
            var sb = new StringBuilder(8);
            // флаг 4: не трогать состояние клавиатуры (мёртвые клавиши)
            int n = Native.ToUnicodeEx((uint)vk, Native.MapVirtualKey((uint)vk, 0u), st, sb, sb.Capacity, 4u, Win.CurrentLayout(fg));
            return n >= 1 ? sb[0] : '\0';
        }

        private static bool CapsOn() { return Sim.On ? Sim.Caps : (Native.GetKeyState(0x14) & 1) != 0; }

        // ---------- буфер слова ----------

        private void Reset()
        {
            _tail.Clear();
            _fresh = true; _noFix = false; _tailStart = false; _typed = 0;
            _last = _erased = null;
            _hintPast = null;
            _commaAt = -1;
            _org.Mode = 0;
            _after = null; _extSpace = false;
            CloseHint(false);
        }

        private void Clicked()
        {
            Reset();
            CloseMenu();
            if (Sim.On && Sim.PopupItems != null) CancelSimPopup();
        }

        // Окошко вариантов в симуляции: закрыть его (и сказать тому, кто открыл) или только забыть.
        private static void CancelSimPopup() { var c = Sim.PopupCancel; ClearSimPopup(); c?.Invoke(); }
        private static void ClearSimPopup() { Sim.PopupItems = null; Sim.PopupPick = null; Sim.PopupCancel = null; }

        private int TokenStart()
        {
            int i = _tail.Length;
            while (i > 0 && !char.IsWhiteSpace(_tail[i - 1])) i--;
            return i;
        }

        private void Printable(char ch, ForegroundInfo fg)
        {
            if (_fresh)
            {
                // каретка могла уйти: что перед ней — читаем из поля; буква вплотную к слову его продолжает
                _fresh = false;
                _tail.Clear();
                string before = Win.UiaTextBeforeCaret(200, out _address, out _after);
                if (before != null)
                {
                    _tail.Append(before);
                    _tailStart = before.Length < 200;
                    _noFix = Features.Fragments && before.Length > 0 && !char.IsWhiteSpace(before[before.Length - 1]);
                }
            }
            Lang lang = Win.LangOf(Win.CurrentLayout(fg));
            if (TokenStart() == _tail.Length)
            {
                _tokLang = lang;
                _noFix = false; _own = -1;
            }
            // раскладку сам переключил пользователь: перед словом или внутри него
            if (_own < 0 && _lang != Lang.None && lang != _lang) _own = _tail.Length - TokenStart();
            _lang = lang;
            if (_hint != null) { _hintPast = _hint; CloseHint(true); }
            _tail.Append(ch);
        }

        private void Backspace()
        {
            if (_tail.Length == 0) { _fresh = true; return; }
            _tail.Length--;
            CloseHint(false);
            // стирают автоматическую правку — набранное заново не исправляется и предлагается запомнить
            if (_last != null && !_last.Manual && _tail.Length < _last.At + _last.Applied.Length) { _erased = _last; _last = null; }
            // стёртый пробел за правкой её не забывает: Pause и двойной Shift её ещё возвращают
            else if (!Features.BackKeepsLast) _last = null;
        }

        // ---------- конец слова ----------

        private sealed class Plan
        {
            public string Token, Cur, PrevFix, Sep;
            public int TokenStart, PrevStart, Own;
            public bool RuText, Comma, CommaPast, Ext;
            public ProcessResult R;
            public Lang Lang;
            public bool? Valid;                     // оставлено как набрано: знает ли слово словарь
        }

        private bool Boundary(int vk, ForegroundInfo fg, AppSettings s)
        {
            string sep = vk == 0x20 ? " " : "\n";
            // пробел перед расширением ещё ждёт: второй пробел тоже ждёт, Enter его убирает
            if (_extSpace) { if (vk == 0x20) { _swallowUp.Add(vk); return false; } Reset(); return true; }
            int ts = TokenStart();
            string token = _tail.ToString(ts, _tail.Length - ts);
            var erased = _erased; _erased = null;
            bool excluded = s.Exclusions.Any(x => string.Equals(x, fg.Process, StringComparison.OrdinalIgnoreCase));
            // имя файла: справа от каретки расширение (.docx) — пробел после слова ставится, только если имя продолжат
            bool ext = Features.ExtSpace && vk == 0x20 && token.Length > 0 && !excluded && _after != null
                && System.Text.RegularExpressions.Regex.IsMatch(_after, @"^\.[A-Za-z\d]{1,8}\b");
            if (token.Length == 0 || _noFix || !token.Any(char.IsLetter) || _tokLang == Lang.None || excluded)
                return Passed(sep, ext);
            if (erased != null && token == erased.Typed)
            {
                // стёрли правку и набрали слово снова: больше не трогать и предложить запомнить
                string w = WordProcessor.TrimNonLetters(token);
                LearnGate.Propose("Backspace", () => erased.Kind == ChangeKind.Switch ? WordLearner.Keep(w) : WordLearner.NoTypo(w), null);
                return Passed(sep, ext);
            }

            // пред. слова и начало предложения — по известному тексту перед словом
            string before = _tail.ToString(0, ts);
            string trimmed = before.TrimEnd();
            bool sentenceStart = trimmed.Length == 0 ? _tailStart : ".!?…".IndexOf(trimmed[trimmed.Length - 1]) >= 0 || before.Substring(trimmed.Length).Contains('\n');
            var words = trimmed.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string prev = words.Length > 0 ? words[words.Length - 1] : null, prev2 = words.Length > 1 ? words[words.Length - 2] : null;
            var p = new Plan { Token = token, Sep = sep, Ext = ext, TokenStart = ts, PrevStart = prev == null ? ts : trimmed.Length - prev.Length, Lang = _tokLang, Own = _own,
                RuText = trimmed.Substring(trimmed.LastIndexOfAny(new[] { '.', '!', '?', '\n' }) + 1).Any(ch => ch >= '\u0400' && ch <= '\u04FF') };
            var hintPast = _hintPast != null && prev != null && _hintPast.At == p.PrevStart ? _hintPast : null;
            _hintPast = null;
            p.CommaPast = prev != null && _commaAt == p.PrevStart;
            _commaAt = -1;
            bool adjacent = _typed > 0, address = _address;
            bool limited = License.State == LicenseState.Limited;

            _busy = true;
            _swallowUp.Add(vk);
            Task.Run(() =>
            {
                try { Decide(p, s, sentenceStart, prev, prev2, adjacent, address, limited, hintPast); }
                catch (Exception ex) { ErrorLog.Write(ex); p.R = null; p.Cur = token; p.PrevFix = null; }
            }).ContinueWith(t => Post(() => Apply(p, fg, s)));
            return false;
        }

        // Вне потока окна: решение по слову и правки предыдущего слова.
        private void Decide(Plan p, AppSettings s, bool sentenceStart, string prev, string prev2, bool adjacent, bool address, bool limited, Hint hintPast)
        {
            var r = WordProcessor.Process(p.Token, p.Lang, s, sentenceStart, prev, prev2);
            // без ключа после пробного периода и в адресной строке — только смена раскладки
            if (r != null && (limited || address && Features.AddressField && Features.AddressOnlyLayout) && (r.IsHint || r.Kind != ChangeKind.Switch)) r = null;
            // перед названием компании («ООО энергоситсемы») предположение становится написанием названия
            if (r != null && r.IsHint && (_org.Mode != 0 || prev != null && OrgNames.IsKnown(WordProcessor.TrimNonLetters(prev).ToLowerInvariant())))
                r = OrgNames.HintToNameFix(p.Token, r) ?? r;
            p.R = r;
            p.Cur = r == null || r.IsHint || string.IsNullOrEmpty(r.NewText) ? p.Token : r.NewText;
            // адрес почты или сайта в другой раскладке на Enter только переводится, без переноса строки
            if (Features.EnterAddrOnly && p.Sep == "\n" && r != null && !r.IsHint && r.Kind == ChangeKind.Switch
                && System.Text.RegularExpressions.Regex.IsMatch(p.Cur, @"^([\w.+-]+@)?([a-z\d-]+\.)+[a-z]{2,}(/\S*)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) p.Sep = "";
            if (address || limited) return;
            string orgPrev;
            string org = OrgNames.Resolve(_org, prev, prev2, adjacent, p.Token, r != null && r.IsHint ? null : r, s, out orgPrev, out bool drop);
            if (org != null) { p.Cur = org; if (r != null && r.IsHint) p.R = null; }
            else if (drop) { p.Cur = p.Token; p.R = null; }
            p.PrevFix = orgPrev ?? (prev == null ? null : ProperNames.PrevFix(prev, p.Cur, s));
            // подсказку у предыдущего слова выбирает это слово
            if (hintPast != null && p.PrevFix == null)
                p.PrevFix = WordProcessor.PickHintByNext(hintPast.Typed, hintPast.Variants, p.Cur, hintPast.Lang);
            // короткое слово перед словом, переведённым в другую раскладку, переводится вместе с ним, и большая
            // буква тоже: «Z ,ele» → «Я буду», «b отключить» → «И отключить»
            string pconv = prev == null ? null : LayoutConverter.Convert(prev, p.Lang);
            if (p.PrevFix == null && adjacent && pconv != null && p.R != null && !p.R.IsHint && p.R.SwitchTo != Lang.None && p.Cur != p.Token
                && prev.Length <= 4 && prev.All(char.IsLetter) && LayoutConverter.ScriptOf(prev) == p.Lang && WordProcessor.Validity(pconv, p.R.SwitchTo) == true)
                p.PrevFix = s.CapitalizeSentences && (prev2 == null ? _tailStart : ".!?…".IndexOf(prev2[prev2.Length - 1]) >= 0) ? Capital(pconv, prev2) : pconv;
            // знак, перед которым пользователь сам переключил раскладку, остаётся как набран
            string own = Features.OwnSwitch && p.Own > 0 ? p.Token.Substring(p.Own) : "";
            if (own.Length > 0 && !own.Any(char.IsLetter) && p.Cur != p.Token && p.Cur.Length > own.Length && !p.Cur.Substring(p.Cur.Length - own.Length).Any(char.IsLetter))
                p.Cur = p.Cur.Substring(0, p.Cur.Length - own.Length) + own;
            // «?» сразу после английского слова в русском тексте — запятая (одна клавиша), если раскладку
            // перед словом не переключали сами; новое предложение с большой русской буквы возвращает «?»
            string core = WordProcessor.TrimNonLetters(p.Cur);
            int q = p.Cur.LastIndexOf(core, StringComparison.Ordinal) + core.Length;
            if (Features.RuComma && p.RuText && !(Features.OwnSwitch && p.Own >= 0) && (r == null || !r.IsHint) && p.Lang == Lang.En
                && LayoutConverter.ScriptOf(core) == Lang.En && q < p.Cur.Length && p.Cur[q] == '?')
            { p.Cur = p.Cur.Remove(q, 1).Insert(q, ","); p.Comma = true; }
            int c = p.CommaPast ? prev.LastIndexOf(',') : -1;
            if (c >= 0 && p.PrevFix == null && core.Length > 0 && char.IsUpper(core[0]) && LayoutConverter.ScriptOf(core) == Lang.Ru)
                p.PrevFix = prev.Remove(c, 1).Insert(c, "?");
            // большая буква в начале предложения: «привет. как дела» → «Привет. Как дела»
            if (s.CapitalizeSentences && sentenceStart && (p.R == null || !p.R.IsHint)) p.Cur = Capital(p.Cur, prev);
            if (p.R == null && string.Equals(p.Cur, p.Token, StringComparison.OrdinalIgnoreCase))
                p.Valid = WordProcessor.Validity(WordProcessor.TrimNonLetters(p.Token), p.Lang);
        }

        // Слово с большой буквы. Не трогаются адреса, код и слова с заглавными; слово после сокращения («т.е.», «др.»),
        // инициала и многоточия; английское слово в начале поля или строки (не после точки).
        public static string Capital(string text, string prev)
        {
            string core = WordProcessor.TrimNonLetters(text), pc = WordProcessor.TrimNonLetters(prev);
            bool dot = prev != null && ".!?…".IndexOf(prev[prev.Length - 1]) >= 0;
            if (core.Length == 0 || !core.All(ch => char.IsLower(ch) || ch == '-' || ch == '\'')
                || dot && (prev.EndsWith("..") || prev.EndsWith("…") || pc.Contains('.') || pc.Length == 1 && char.IsUpper(pc[0])
                    || !pc.Any(ch => "аеёиоуыэюяaeiouy".IndexOf(char.ToLowerInvariant(ch)) >= 0))
                || !dot && Features.NoCapLatinStart && LayoutConverter.ScriptOf(core) == Lang.En)
                return text;
            int i = text.IndexOf(core, StringComparison.Ordinal);
            return text.Substring(0, i) + char.ToUpperInvariant(core[0]) + text.Substring(i + 1);
        }

        private void Post(Action a)
        {
            try { if (!_disposed) _host.BeginInvoke((Action)(() => { if (!_disposed) a(); })); }
            catch (Exception ex) { ErrorLog.Write(ex); }
        }

        // Пробел или Enter без правки; пробел перед расширением ждёт (false — клавиша поглощена).
        private bool Passed(string sep, bool ext)
        {
            _typed++;
            if (ext) { _extSpace = true; _swallowUp.Add(0x20); return false; }
            if (!_fresh) _tail.Append(sep);
            if (sep == "\n") { _tail.Clear(); _fresh = true; }
            return true;
        }

        private void Apply(Plan p, ForegroundInfo fg, AppSettings s)
        {
            var r = p.R;
            int from = p.PrevFix != null ? p.PrevStart : p.TokenStart;
            string between = p.PrevFix != null ? _tail.ToString(p.PrevStart, p.TokenStart - p.PrevStart) : "";
            // между словами — то, что было: пред. слово заменяется целиком до пробелов
            if (p.PrevFix != null)
            {
                string pw = between.TrimEnd();
                between = p.PrevFix + between.Substring(pw.Length);
            }
            string newText = between + p.Cur + (p.Ext ? "" : p.Sep);
            var b = new List<Native.INPUT>();
            bool changed = p.Cur != p.Token || p.PrevFix != null;
            if (changed && Features.AutoCompleteSel && !Sim.On && Win.UiaHasSelection(50)) Injector.Tap(b, 0x2E);
            string old = _tail.ToString(from, _tail.Length - from);
            int k = Replace(b, from, newText);
            // случайный Caps Lock («пРИВЕТ») — исправлен, выключить
            string core = WordProcessor.TrimNonLetters(p.Token);
            if (changed && s.FixCapsLock && core.Length > 1 && char.IsLower(core[0]) && core.Substring(1).All(ch => !char.IsLetter(ch) || char.IsUpper(ch)) && CapsOn())
                Injector.Tap(b, 0x14);
            Injector.Send(b);
            _typed++;
            if (changed) Verify(from, k, old);

            int at = from + between.Length;
            if (p.Cur != p.Token)
                _last = new Change { Typed = p.Token, Applied = p.Cur, At = at, Before = p.Lang, Kind = r == null ? ChangeKind.Case : r.Kind,
                    After = r != null && r.SwitchTo != Lang.None ? r.SwitchTo : p.Lang };
            else _last = null;
            // незнакомое словарю слово, оставленное как набрано, на третий раз — в «Не трогать»
            if (p.Valid == false) { string w = WordProcessor.TrimNonLetters(p.Token); LearnGate.Propose("набор", () => WordLearner.Typed(w, p.Valid), null); }
            _commaAt = p.Comma ? at : -1;
            if (r != null && r.IsHint && r.Hints != null && r.Hints.Length > 0) ShowHint(new Hint { Typed = p.Token, Variants = r.Hints, At = at, Lang = p.Lang }, s);
            if (p.Sep == "\n") { _tail.Clear(); _fresh = true; _last = null; _commaAt = -1; }
            else if (p.Ext) _extSpace = true;
            else if (p.Sep.Length == 0) _noFix = true;   // следующий Enter после адреса — как обычно

            Lang to = r != null && !r.IsHint && p.Cur != p.Token ? r.SwitchTo : Lang.None;
            if (to != Lang.None)
            {
                if (s.SoundOnSwitch && !Sim.On) SwitchSounds.Play(s);
                SwitchTo(to, fg);
            }
            else Release();
        }

        // Заменить известный текст с позиции from на text: Backspace по несовпадающему хвосту и новый текст.
        // Возвращает длину совпавшего начала.
        private int Replace(List<Native.INPUT> b, int from, string text)
        {
            string old = _tail.ToString(from, _tail.Length - from);
            int k = 0;
            while (k < old.Length && k < text.Length && old[k] == text[k]) k++;
            Injector.Backspaces(b, old.Length - k);
            Injector.Text(b, text.Substring(k));
            _tail.Length = from;
            _tail.Append(text);
            return k;
        }

        // Смена раскладки: задержанные клавиши ждут, пока поле действительно переключится (не дольше 0,5 с).
        private void SwitchTo(Lang to, ForegroundInfo fg)
        {
            _busy = true;
            _lang = to;
            if (!Win.SwitchLayout(to, FocusWindow(fg))) Win.SwitchToNextLayout(fg);
            var t0 = DateTime.UtcNow;
            _tick = () =>
            {
                if (Win.LangOf(Win.CurrentLayout(fg)) == to || (DateTime.UtcNow - t0).TotalMilliseconds > 500)
                {
                    if (Win.LangOf(Win.CurrentLayout(fg)) != to) Diag.Write("раскладка не сменилась вовремя: " + Win.LayoutReport(fg));
                    _timer.Stop(); _tick = null;
                    Release();
                }
            };
            _timer.Start();
        }

        private static IntPtr FocusWindow(ForegroundInfo fg)
        {
            if (Sim.On) return fg.Hwnd;
            try
            {
                var g = new Native.GUITHREADINFO { cbSize = Marshal.SizeOf(typeof(Native.GUITHREADINFO)) };
                if (Native.GetGUIThreadInfo(fg.Tid, ref g) && g.hwndFocus != IntPtr.Zero) return g.hwndFocus;
            }
            catch { }
            return fg.Hwnd;
        }

        // Отдать задержанные клавиши по порядку: каждая проходит ядро, как если бы её нажали сейчас.
        private void Release()
        {
            _busy = false;
            while (_queue.Count > 0 && !_busy && !_disposed)
            {
                var e = _queue[0];
                _queue.RemoveAt(0);
                if (!Core(e.Vk, e.Down, e.At)) continue;
                var b = new List<Native.INPUT>();
                Injector.Key(b, e.Vk, !e.Down);
                Injector.Send(b);
            }
        }

        // Слежение: через 150 мс перечитать поле. Если Backspace потерялись и перед новым текстом осталось
        // начало старого («fАналитическая»), стереть его и напечатать новое ещё раз.
        private void Verify(int from, int k, string old)
        {
            if (!Features.StrayFirst) return;
            Injector.StrayPending = true;
            string prefix = _tail.ToString(0, from + k);
            int tries = 0;
            var t = new Timer { Interval = 150 };
            t.Tick += delegate
            {
                t.Stop();
                string cur = _tail.ToString();
                int stray = 0;
                if (!_disposed && cur.StartsWith(prefix, StringComparison.Ordinal))
                {
                    string rest = cur.Substring(prefix.Length), field = Win.UiaTextBeforeCaret(cur.Length + old.Length + 8);
                    // слово начиналось после пробела или с начала поля: буква старого слова вплотную перед
                    // новым текстом — остаток
                    if (field != null)
                        for (int m = 1; k + m <= old.Length && stray == 0; m++)
                            if (field.EndsWith(prefix + old.Substring(k, m) + rest, StringComparison.Ordinal)) stray = m;
                    if (stray > 0 && tries++ < 3)
                    {
                        Diag.Write("слежение: осталось " + stray + " зн. старого слова — стираю");
                        var b = new List<Native.INPUT>();
                        Injector.Backspaces(b, stray + rest.Length);
                        Injector.Text(b, rest);
                        Injector.Send(b);
                        t.Start();
                        return;
                    }
                }
                t.Dispose();
                Injector.StrayPending = false;
            };
            t.Start();
        }

        // ---------- Pause и двойной Shift ----------

        private void ConvertWord(ForegroundInfo fg, AppSettings s)
        {
            if (_hint != null) { AcceptHint(_bubble != null ? _bubble.SelectedIndex : 0, fg); return; }
            EnsureTail();
            string tail = _tail.ToString();
            var c = _last;
            // последняя правка ещё стоит перед кареткой (за ней могут быть только пробелы)
            if (c != null && c.At + c.Applied.Length <= tail.Length && tail.Substring(c.At, c.Applied.Length) == c.Applied
                && tail.Substring(c.At + c.Applied.Length).All(char.IsWhiteSpace)
                && (Features.UndoAfterSpaces || tail.Length - c.At - c.Applied.Length <= 1))
            {
                string after = tail.Substring(c.At + c.Applied.Length);
                Edit(c.At, c.Typed + after);
                _last = new Change { Typed = c.Applied, Applied = c.Typed, At = c.At, Before = c.After, After = c.Before, Kind = c.Kind, Manual = true };
                string w = WordProcessor.TrimNonLetters(c.Typed);
                if (!c.Manual)
                    LearnGate.Propose("Pause", () => c.Kind == ChangeKind.Typo ? WordLearner.NoTypo(w) : WordLearner.Keep(w), null);
                else if (Features.LearnGuard) LearnGate.CancelPending("перевели обратно");   // перевели и сразу вернули — ничего не запоминать
                if (c.Before != c.After) SwitchTo(c.Before, fg);
                return;
            }
            // иначе — перевести последнее слово в другую раскладку
            int start, end = LastWord(tail, out start);
            if (start == end) return;
            string word = tail.Substring(start, end - start);
            Lang from = TypedIn(word, fg);
            if (from == Lang.None) return;
            string conv = LayoutConverter.Convert(word, from);
            Edit(start, conv + tail.Substring(end));
            _last = new Change { Typed = word, Applied = conv, At = start, Before = from, After = LayoutConverter.Other(from), Kind = ChangeKind.Switch, Manual = true };
            string typed = WordProcessor.TrimNonLetters(word);
            LearnGate.Propose("Pause", () => WordLearner.Convert(typed, from), null);
            SwitchTo(LayoutConverter.Other(from), fg);
        }

        // Последнее слово перед кареткой (за ним — только пробелы): его конец; start — начало.
        private static int LastWord(string tail, out int start)
        {
            int end = tail.Length;
            while (end > 0 && char.IsWhiteSpace(tail[end - 1])) end--;
            start = end;
            while (start > 0 && !char.IsWhiteSpace(tail[start - 1])) start--;
            return end;
        }

        // В какой раскладке набран текст: по его буквам, иначе — текущая раскладка окна.
        private static Lang TypedIn(string text, ForegroundInfo fg)
        {
            Lang l = LayoutConverter.ScriptOf(text);
            return l != Lang.None ? l : Win.LangOf(Win.CurrentLayout(fg));
        }

        private void Edit(int from, string text)
        {
            var b = new List<Native.INPUT>();
            string old = _tail.ToString(from, _tail.Length - from);
            int k = Replace(b, from, text);
            Injector.Send(b);
            Verify(from, k, old);
        }

        // ---------- подсказка ----------

        private void ShowHint(Hint h, AppSettings s)
        {
            CloseHint(false);
            _hint = h;
            try
            {
                _bubble = new HintBubble(h.Variants, HintBubble.SystemIsDark(), s.HkConvertWord == null ? null : s.HkConvertWord.ToString());
                _bubble.Chosen += i => AcceptHint(i, Win.GetForeground());
                var fg = Win.GetForeground();
                if (!Win.IsFullscreen(fg)) _bubble.ShowNear(Win.TryCaretPoint() ?? Win.CaretScreenPoint());
            }
            catch (Exception ex) { ErrorLog.Write(ex); }
            if (Sim.On)
            {
                Sim.PopupItems = h.Variants.ToList();
                Sim.PopupPick = i => AcceptHint(i, Win.GetForeground());
                Sim.PopupCancel = () => CloseHint(false);
            }
        }

        // ↑ ↓ — выбор, Enter — принять (Enter сообщение не отправляет), Esc — закрыть.
        private bool HintKey(int vk)
        {
            switch (vk)
            {
                case 0x26: _bubble?.MoveSelection(-1); return true;
                case 0x28: _bubble?.MoveSelection(1); return true;
                case 0x0D: AcceptHint(_bubble != null ? _bubble.SelectedIndex : 0, Win.GetForeground()); return true;
                case 0x1B: CloseHint(false); return true;
            }
            return false;
        }

        private void CloseHint(bool keepForNext)
        {
            if (!keepForNext) _hintPast = null;
            _hint = null;
            var bb = _bubble;
            _bubble = null;
            if (bb != null) try { bb.Close(); bb.Dispose(); } catch { }
            if (Sim.On && Sim.PopupItems != null) ClearSimPopup();
        }

        private void AcceptHint(int i, ForegroundInfo fg)
        {
            var h = _hint;
            if (h == null || i < 0 || i >= h.Variants.Length) return;
            CloseHint(false);
            string tail = _tail.ToString();
            if (h.At + h.Typed.Length > tail.Length || tail.Substring(h.At, h.Typed.Length) != h.Typed) return;
            string v = h.Variants[i];
            Edit(h.At, v + tail.Substring(h.At + h.Typed.Length));
            Lang vl = LayoutConverter.ScriptOf(v);
            _last = new Change { Typed = h.Typed, Applied = v, At = h.At, Before = h.Lang, After = vl == Lang.None ? h.Lang : vl, Kind = ChangeKind.Typo };
            string t = WordProcessor.TrimNonLetters(h.Typed), c = WordProcessor.TrimNonLetters(v);
            LearnGate.Propose("подсказка", () => WordLearner.Fix(t, c), null);
            if (vl != Lang.None && vl != h.Lang) SwitchTo(vl, fg);
        }

        // ---------- клавиши действий, двойной Backspace и меню ----------

        // Сработала клавиша действия (true — поглощена). Без ключа — только раскладка, «молчать» и автопереключение.
        private bool ActionKey(int vk, ForegroundInfo fg, AppSettings s)
        {
            if (Matches(s.HkSwitchLayout, vk) || vk == 0x14 && s.CapsLockSwitchesLayout && !_shift && !_ctrl && !_alt && !_win)
            { Win.SwitchToNextLayout(fg); Reset(); return true; }
            if (Matches(s.HkToggleAuto, vk)) { s.AutoSwitch = !s.AutoSwitch; SettingsStore.Save(); _app?.RefreshIcon(); return true; }
            if (Matches(s.HkConvertSelection, vk)) { Run(() => ConvertSelection(fg)); return true; }
            if (License.State == LicenseState.Limited) return false;
            if (Matches(s.HkCase, vk)) { Run(() => CaseList(fg)); return true; }
            if (Matches(s.HkTranslit, vk)) { Run(TranslitTarget); return true; }
            if (Matches(s.HkSpell, vk)) { Run(() => SpellTarget(fg)); return true; }
            if (Matches(s.HkClipboard, vk)) { Run(() => ShowClips(fg)); return true; }
            if (Matches(s.HkPastePlain, vk)) { Run(() => { string t = ClipText(); if (!string.IsNullOrEmpty(t)) Paste(t); }); return true; }
            return false;
        }

        // Действие — когда отпущены модификаторы, иначе они сложатся с вводом программы.
        private async void Run(Action action)
        {
            try { await Win.WaitModifiersReleased(); }
            catch (Exception ex) { ErrorLog.Write(ex); }
            Post(action);
        }

        private static Point CaretPoint() { return Win.TryCaretPoint() ?? Win.CaretScreenPoint(); }

        // Что меняет действие: выделение (Start < 0 — выделил пользователь) или слово в _tail, за ним After пробелов.
        private sealed class Target { public string Text; public int Start = -1, End, After; public bool Selected; }

        // Выделение или последнее слово перед кареткой (number — вместе со словами числа перед ним).
        private void WithTarget(bool number, Action<Target> then)
        {
            if (Win.UiaHasSelection(50))
            {
                CopySelection(t => { if (!string.IsNullOrEmpty(t)) then(new Target { Text = t, Selected = true }); });
                return;
            }
            EnsureTail();
            string tail = _tail.ToString();
            int start, end = LastWord(tail, out start);
            if (start == end) return;
            if (number) start = NumberWords.Start(tail, start);
            then(new Target { Text = tail.Substring(start, end - start), Start = start, End = end, After = tail.Length - end });
        }

        // Текст перед кареткой неизвестен (после сброса) — прочитать его из поля.
        private void EnsureTail()
        {
            if (!_fresh || _tail.Length > 0) return;
            string before = Win.UiaTextBeforeCaret(200, out _, out _after);
            if (before != null) { _tail.Append(before); _fresh = false; }
        }

        // Вписать text вместо цели: поверх выделения — набором (каретка возвращается за пробелы), слово — правкой.
        private void Put(Target t, string text)
        {
            _last = null;
            if (!t.Selected)
            {
                if (_tail.Length == t.End + t.After && _tail.ToString(t.Start, t.End - t.Start) == t.Text) Edit(t.Start, text + _tail.ToString(t.End, t.After));
                return;
            }
            var b = new List<Native.INPUT>();
            Injector.Text(b, text);
            for (int i = 0; i < t.After; i++) Injector.Tap(b, 0x27);
            Injector.Send(b);
            if (t.Start >= 0 && _tail.Length == t.End + t.After) { _tail.Remove(t.Start, t.End - t.Start); _tail.Insert(t.Start, text); }
            else { _tail.Clear(); _fresh = true; }
        }

        // Выделить n знаков влево от каретки (Shift+←).
        private static void SelectLeft(List<Native.INPUT> b, int n)
        {
            Injector.Key(b, 0xA0, false);
            for (int i = 0; i < n; i++) Injector.Tap(b, 0x25);
            Injector.Key(b, 0xA0, true);
        }

        // Снять выделение вправо и вернуть каретку за after пробелов.
        private static void Collapse(int after)
        {
            var b = new List<Native.INPUT>();
            for (int i = 0; i <= after; i++) Injector.Tap(b, 0x27);
            Injector.Send(b);
        }

        // Текст выделения пробой через буфер: метка, Ctrl+C, чтение (когда окно ответит, до 0,5 с), буфер возвращается.
        private void CopySelection(Action<string> then)
        {
            const string mark = "\u2063KeyReverse\u2063";
            string saved = ClipText();
            SetClip(mark);
            var b = new List<Native.INPUT>();
            Injector.Key(b, 0xA2, false); Injector.Tap(b, 0x43); Injector.Key(b, 0xA2, true);
            Injector.Send(b);
            var t0 = DateTime.UtcNow;
            var t = new Timer { Interval = 20 };
            t.Tick += delegate
            {
                string got = ClipText();
                if (got == mark && (DateTime.UtcNow - t0).TotalMilliseconds < 500) return;
                t.Stop(); t.Dispose();
                SetClip(saved);
                if (!_disposed) then(got == mark ? null : got);
            };
            t.Start();
        }

        private static string ClipText()
        {
            if (Sim.On) return Sim.Clipboard;
            try { return Clipboard.ContainsText() ? Clipboard.GetText() : ""; } catch { return ""; }
        }

        private static void SetClip(string text)
        {
            if (Sim.On) { Sim.Clipboard = text; return; }
            // свою запись история буфера (и чужие менеджеры) не берёт
            try
            {
                if (string.IsNullOrEmpty(text)) { Clipboard.Clear(); return; }
                var d = new DataObject(DataFormats.UnicodeText, text);
                d.SetData("ExcludeClipboardContentFromMonitorProcessing", true);
                Clipboard.SetDataObject(d, true);
            }
            catch (Exception ex) { ErrorLog.Write(ex); }
        }

        // Вставить текст через буфер: в буфер простым текстом, затем Ctrl+V (и выбор в окне буфера у значка).
        internal void Paste(string text)
        {
            SetClip(text);
            var b = new List<Native.INPUT>();
            Injector.Key(b, 0xA2, false); Injector.Tap(b, 0x56); Injector.Key(b, 0xA2, true);
            Injector.Send(b);
            Reset();
        }

        // Shift+Pause: выделение — в другую раскладку, раскладка — туда же.
        private void ConvertSelection(ForegroundInfo fg)
        {
            if (!Win.UiaHasSelection(50)) return;
            WithTarget(false, t =>
            {
                Lang from = TypedIn(t.Text, fg);
                if (from == Lang.None) return;
                Put(t, LayoutConverter.Convert(t.Text, from));
                SwitchTo(LayoutConverter.Other(from), fg);
            });
        }

        // Ctrl+Break: цель выделяется, список вариантов; выбор впечатывается, Esc снимает выделение.
        private void CaseList(ForegroundInfo fg)
        {
            WithTarget(true, t =>
            {
                var items = NumberWords.Variants(t.Text, Win.LangOf(Win.CurrentLayout(fg)));
                if (!t.Selected)
                {
                    var b = new List<Native.INPUT>();
                    for (int i = 0; i < t.After; i++) Injector.Tap(b, 0x25);
                    SelectLeft(b, t.Text.Length);
                    Injector.Send(b);
                    t.Selected = true;
                }
                PopupList.ShowAt(CaretPoint(), "Регистр и число", items, i => Put(t, items[i]), fg.Hwnd, () => Collapse(t.After));
            });
        }

        private void TranslitTarget()
        {
            WithTarget(false, t => { string r = Translit.Convert(t.Text); if (r != t.Text) Put(t, r); });
        }

        // Орфография: одно верное исправление — сразу, несколько вариантов — список, нет — ничего.
        private void SpellTarget(ForegroundInfo fg)
        {
            WithTarget(false, t => Task.Run(() => { bool sure; var v = SpellFixes(t.Text, out sure); return new { v, sure }; }).ContinueWith(r => Post(() =>
            {
                var v = r.Result.v;
                if (v.Count == 0) return;
                if (r.Result.sure) Put(t, v[0]);
                else PopupList.ShowAt(CaretPoint(), "Орфография", v, i => Put(t, v[i]), fg.Hwnd);
            })));
        }

        // Одно слово: верное исправление (sure) или подсказки словаря; несколько слов — верные исправления каждого.
        private static List<string> SpellFixes(string text, out bool sure)
        {
            var none = new List<string>();
            sure = false;
            var rx = new System.Text.RegularExpressions.Regex(@"\p{L}+");
            var words = rx.Matches(text);
            if (words.Count == 1)
            {
                var m = words[0];
                Lang l = LayoutConverter.ScriptOf(m.Value);
                if (l == Lang.None || SpellService.IsValid(m.Value, l) != false) return none;
                string fix = SpellService.AutoCorrect(m.Value, l, false);
                sure = fix != null;
                var v = sure ? new List<string> { fix } : SpellService.Suggest(m.Value, l);
                return v.Where(x => x != m.Value).Distinct().Select(x => text.Substring(0, m.Index) + x + text.Substring(m.Index + m.Length)).ToList();
            }
            string all = rx.Replace(text, m =>
            {
                Lang l = LayoutConverter.ScriptOf(m.Value);
                return l != Lang.None && SpellService.IsValid(m.Value, l) == false ? SpellService.AutoCorrect(m.Value, l, false) ?? m.Value : m.Value;
            });
            sure = all != text;
            return sure ? new List<string> { all } : none;
        }

        // Ctrl+Alt+V: окно буфера у каретки; без значка (симуляция) — только закреплённое, как у значка.
        private void ShowClips(ForegroundInfo fg)
        {
            if (_app != null) { _app.ShowClipboard(CaretPoint(), fg.Hwnd); return; }
            var rows = TrayApp.ClipRows(PinnedStore.Items, new List<ClipItem>());
            PopupList.ShowClipboard(CaretPoint(), TrayApp.ClipTitle, rows, row => Paste(row.Full), fg.Hwnd, null, null, null);
        }

        // Двойной Backspace: выделить последнее слово; с SelectionMenu — меню действий.
        private void SelectLastWord(ForegroundInfo fg, AppSettings s)
        {
            int start = TokenStart(), n = _tail.Length - start;
            if (n == 0) return;
            var b = new List<Native.INPUT>();
            SelectLeft(b, n);
            Injector.Send(b);
            Reset();
            if (!s.SelectionMenu) return;
            var items = MenuCatalog.Shown(s).Select(id => new ActionMenu.Item
                { Title = MenuCatalog.TitleOf(id), Group = MenuCatalog.GroupOf(id), Keys = KeyOf(id, s), Run = MenuAction(id, fg) }).ToList();
            if (items.Count == 0) return;
            var m = new ActionMenu(items);
            m.Chosen += it => { CloseMenu(); it.Run(); };
            m.CloseClicked += () => { CloseMenu(); Collapse(0); };
            _menu = m;
            var r = Win.UiaSelectionRect(100);
            m.ShowNear(r.HasValue ? new Point(r.Value.Left, r.Value.Bottom) : CaretPoint());
            if (Sim.On)
            {
                Sim.PopupItems = items.Select(x => x.Title).ToList();
                Sim.PopupPick = i => { CloseMenu(); items[i].Run(); };
                Sim.PopupCancel = () => { CloseMenu(); Collapse(0); };
            }
        }

        // Клавиша пункта — как в настройках (SettingsForm.MenuKeyIndex).
        private static string KeyOf(string id, AppSettings s)
        {
            Hotkey h = id == "layout" ? s.HkConvertWord : id == "cycle" ? s.HkCase : id == "translit" ? s.HkTranslit : id == "spell" ? s.HkSpell : null;
            return h == null || h.Vk == 0 ? "" : h.ToString();
        }

        private Action MenuAction(string id, ForegroundInfo fg)
        {
            switch (id)
            {
                case "layout": return () => ConvertSelection(fg);
                case "spell": return () => SpellTarget(fg);
                case "cycle": return () => CaseList(fg);
                case "translit": return TranslitTarget;
                case "remember":
                    return () => CopySelection(t =>
                    {
                        // явная команда: без вопроса, сразу в «не трогать»
                        foreach (var w in (t ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries)) WordLearner.Keep(WordProcessor.TrimNonLetters(w));
                        SettingsStore.Save();
                        Collapse(0);
                    });
                case "pin": return () => CopySelection(t => { if (!string.IsNullOrEmpty(t)) PinnedStore.Toggle(t); Collapse(0); });
            }
            return () => { };
        }

        // Меню: ↑ ↓ Enter Esc ← — его; другая клавиша закрывает меню и идёт дальше.
        private bool MenuKey(int vk)
        {
            if (_ctrl || _alt || _win) { CloseMenu(); return false; }
            switch (vk)
            {
                case 0x26: _menu.MoveSelection(-1); return true;
                case 0x28: _menu.MoveSelection(1); return true;
                case 0x0D: { var it = _menu.Selected; CloseMenu(); it?.Run(); return true; }
                case 0x1B: CloseMenu(); Collapse(0); return true;
                case 0x25:
                {
                    // ещё одно слово перед выделенным
                    var b = new List<Native.INPUT>();
                    Injector.Key(b, 0xA2, false); Injector.Key(b, 0xA0, false); Injector.Tap(b, 0x25); Injector.Key(b, 0xA0, true); Injector.Key(b, 0xA2, true);
                    Injector.Send(b);
                    return true;
                }
            }
            CloseMenu();
            return false;
        }

        private void CloseMenu()
        {
            var m = _menu;
            _menu = null;
            if (m != null) try { m.Close(); m.Dispose(); } catch { }
            if (Sim.On && Sim.PopupItems != null) ClearSimPopup();
        }
    }
}
