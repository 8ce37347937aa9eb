/*
 * Reports on the window that has focus and acts on it through Win32, WinForms input languages and
 * UI Automation. It finds the owning process and thread, the layout of the thread with input
 * focus, password, fullscreen and address fields, the caret position and the text around the
 * caret. Layouts are mapped to Lang values by the primary-language bits of the handle, and a
 * switch is requested by posting WM_INPUTLANGCHANGEREQUEST. When Sim.On is set, the foreground,
 * layout, caret, selection and modifier queries answer from Sim.Field or fixed values instead of
 * the desktop. Process names and layout handles are cached in static fields, and most failures are
 * caught and turned into an empty, null or false result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.Text;
using System.Windows.Forms;
using Application = System.Windows.Forms.Application;
using Point = System.Drawing.Point;

namespace KeyReverse
{
    /// <summary>
    /// All members are static, so the caches below live as long as the process.
    /// </summary>
    internal static class Win
    {
        /// <summary>
        /// Read once; GetForeground compares the foreground process id with it to set IsOwn.
        /// </summary>
        private static readonly uint OwnPid = (uint)Process.GetCurrentProcess().Id;

        /// <summary>
        /// Filled lazily by LayoutHandle; zero means not yet found, so a layout that is not
        /// installed is searched for again on every call.
        /// </summary>
        private static nint _ruHkl = IntPtr.Zero;
        private static nint _enHkl = IntPtr.Zero;

        /// <summary>
        /// Maps a process id to its lowercase exe name and the UTC time of the lookup.
        /// </summary>
        private static readonly Dictionary<uint, KeyValuePair<string, DateTime>> NameCache = new Dictionary<uint, KeyValuePair<string, DateTime>>();

        // --- foreground ---
        public static ForegroundInfo GetForeground()
        {
            // In simulation the foreground is the virtual field with fixed pid and thread id 1,
            // and IsOwn stays false.
            if (Sim.On) return new ForegroundInfo { Hwnd = Sim.Hwnd, Pid = 1, Tid = 1, Process = Sim.Field.Process };
            var info = new ForegroundInfo();
            info.Hwnd = Native.GetForegroundWindow();
            // With no foreground window only the zero Hwnd is set and no process lookup happens.
            if (info.Hwnd == IntPtr.Zero) return info;
            uint pid;
            // This thread owns the top-level window; FocusThread later refines it to the thread
            // that holds keyboard focus.
            info.Tid = Native.GetWindowThreadProcessId(info.Hwnd, out pid);
            info.Pid = pid;
            info.IsOwn = pid == OwnPid;
            info.Process = ProcessName(pid);
            return info;
        }

        public static string ProcessName(uint pid)
        {
            KeyValuePair<string, DateTime> cached;
            // A cached name is used only while it is younger than 10 seconds; older entries fall
            // through to a fresh lookup.
            if (NameCache.TryGetValue(pid, out cached) && (DateTime.UtcNow - cached.Value).TotalSeconds < 10)
                return cached.Key;
            string name = "";
            // The name is lowercased and given ".exe", e.g. "Notepad" becomes "notepad.exe"; if
            // the process is gone the lookup throws, and an empty name is cached for the next 10
            // seconds.
            try { name = (Process.GetProcessById((int)pid).ProcessName ?? "").ToLowerInvariant() + ".exe"; }
            catch { /* процесс мог завершиться */ }
            // The whole map is cleared instead of evicting single entries, and the check runs
            // before insertion, so it can hold up to 201 entries.
            if (NameCache.Count > 200) NameCache.Clear();
            NameCache[pid] = new KeyValuePair<string, DateTime>(name, DateTime.UtcNow);
            return name;
        }

        /// <summary>Поток с фокусом ВВОДА (а не верхнего окна): в Explorer/несвязанных окнах
        /// раскладку шлют туда — иначе цель не меняется, а GetKeyboardLayout верхнего
        /// показывает «en-US» и зацикливает коррекцию.</summary>
        public static uint FocusThread(ForegroundInfo fg)
        {
            try
            {
                // cbSize must hold the struct size before GetGUIThreadInfo is called.
                var g = new Native.GUITHREADINFO();
                g.cbSize = Marshal.SizeOf(typeof(Native.GUITHREADINFO));
                // If the call fails or no control has focus, the method falls back to the
                // top-level window's thread.
                if (Native.GetGUIThreadInfo(fg.Tid, ref g) && g.hwndFocus != IntPtr.Zero)
                {
                    // The focused window may belong to a thread other than fg.Tid, so its owner is
                    // queried separately.
                    uint t = Native.GetWindowThreadProcessId(g.hwndFocus, out _);
                    if (t != 0) return t;
                }
            }
            catch { }
            return fg.Tid;
        }

        public static nint CurrentLayout(ForegroundInfo fg)
        {
            if (Sim.On) return Sim.Field.Layout;
            return Native.GetKeyboardLayout(FocusThread(fg));
        }

        // диагностика: раскладка окна верхнего уровня и потока с фокусом ввода
        public static string LayoutReport(ForegroundInfo fg)
        {
            if (Sim.On) return "виртуальное поле=" + LayoutName(Sim.Field.Layout);
            // Both layouts are read so that a mismatch between the top-level thread and the focus
            // thread shows in the report; the suffix appears only when the threads differ.
            nint top = Native.GetKeyboardLayout(fg.Tid);
            uint ft = FocusThread(fg);
            nint inp = Native.GetKeyboardLayout(ft);
            return "окно=" + LayoutName(top) + ", фокус=" + LayoutName(inp)
                + (ft != fg.Tid ? " (другой поток)" : "");
        }

        public static string LayoutName(nint hkl)
        {
            Lang l = LangOf(hkl);
            // For example, hkl 0x04190419 gives "Ru(0x04190419)"; the mask keeps the low 32 bits,
            // so a sign-extended handle still prints eight hex digits.
            return (l == Lang.None ? "?" : l.ToString()) + "(0x" + ((long)hkl & 0xFFFFFFFFL).ToString("X8") + ")";
        }

        /// <summary>Язык по hkl: низкое слово = LANGID (0x0419 ru, 0x0409 en-US, 0x0809 en-GB)
        /// или старый hkl вида 04190419 — нижняя часть тоже даёт язык.</summary>
        public static Lang LangOf(nint hkl)
        {
            // The low word is the LANGID and its low 10 bits are the primary language, so 0x0419 &
            // 0x3FF = 0x19 gives Ru, and both 0x0409 and 0x0809 reduce to 0x09 and give En.
            int primary = ((int)hkl & 0xFFFF) & 0x3FF;
            if (primary == 0x19) return Lang.Ru;
            if (primary == 0x09) return Lang.En;
            return Lang.None;
        }

        /// <summary>
        /// Returns the cached handle when it is set; otherwise it scans the installed input
        /// languages.
        /// </summary>
        public static nint LayoutHandle(Lang lang)
        {
            if (lang == Lang.Ru && _ruHkl != IntPtr.Zero) return _ruHkl;
            if (lang == Lang.En && _enHkl != IntPtr.Zero) return _enHkl;
            nint found = IntPtr.Zero;
            try
            {
                foreach (InputLanguage il in InputLanguage.InstalledInputLanguages)
                {
                    int primary = il.Culture.LCID & 0x3FF;
                    // Ru takes the first Russian entry found.
                    if (lang == Lang.Ru && primary == 0x19)
                    {
                        found = il.Handle;
                        break;
                    }
                    if (lang == Lang.En && primary == 0x09)
                    {
                        // En keeps the first English entry but replaces it with exact en-US; with
                        // en-GB before en-US, en-GB is taken first and then overwritten when en-US
                        // appears.
                        if (found == IntPtr.Zero || il.Culture.LCID == 0x0409) found = il.Handle;
                        if (il.Culture.LCID == 0x0409) break;
                    }
                }
            }
            catch { }
            // A zero result is stored as well, which leaves the cache empty so the next call scans
            // again.
            if (lang == Lang.Ru) _ruHkl = found;
            else if (lang == Lang.En) _enHkl = found;
            return found;
        }

        /// <summary>Заказать раскладку у фокуса ввода через WM_INPUTLANGCHANGEREQUEST.
        /// true — заказ отправлен и цель валидна (это не проверка, что раскладка сменилась).</summary>
        public static bool SwitchLayout(Lang target, nint hwnd)
        {
            nint hkl = LayoutHandle(target);
            // A zero handle means the language is not installed and a zero hwnd gives no target;
            // either way nothing is posted.
            if (hkl == IntPtr.Zero || hwnd == IntPtr.Zero) return false;
            // виртуальное поле — то же через RequestLayout
            if (Sim.On) { Sim.Field.RequestLayout(hkl); return true; }
            // The layout handle goes in lParam with wParam zero, and the receiving window decides
            // whether to accept it.
            return Native.PostMessage(hwnd, Native.WM_INPUTLANGCHANGEREQUEST, IntPtr.Zero, hkl);
        }

        /// <summary>Запасной путь (язык набора неизвестен): следующая установленная
        /// раскладка через WM_INPUTLANGCHANGEREQUEST на окно фокуса.</summary>
        public static void SwitchToNextLayout(ForegroundInfo fg)
        {
            // In simulation the layout toggles: Ru becomes En, and any other layout, including an
            // unknown one, becomes Ru.
            if (Sim.On) { Sim.Field.RequestLayout(LayoutHandle(LangOf(Sim.Field.Layout) == Lang.Ru ? Lang.En : Lang.Ru)); return; }
            try
            {
                var list = InputLanguage.InstalledInputLanguages.Cast<InputLanguage>().ToList();
                // With fewer than two layouts there is nothing to cycle to.
                if (list.Count < 2) return;
                nint cur = CurrentLayout(fg);
                // Only the low word (the language part) is compared, so the first installed layout
                // of the same language matches; if none matches, idx is -1 and the next line picks
                // index 0.
                int idx = list.FindIndex(l => ((long)l.Handle & 0xFFFF) == ((long)cur & 0xFFFF));
                // Wraps around: with three layouts and the current one at index 2, the next one is
                // index 0.
                var next = list[(idx + 1) % list.Count];
                // The request is posted to the top-level foreground window handle fg.Hwnd.
                Native.PostMessage(fg.Hwnd, Native.WM_INPUTLANGCHANGEREQUEST, IntPtr.Zero, next.Handle);
            }
            catch { }
        }

        // --- пароль / полноэкранные ---
        public static bool IsPasswordFocus(ForegroundInfo fg)
        {
            if (Sim.On) return false;   // поле тестов не бывает паролем
            try
            {
                var g = new Native.GUITHREADINFO();
                g.cbSize = Marshal.SizeOf(typeof(Native.GUITHREADINFO));
                // Failing to read the focus info counts as "not a password field".
                if (!Native.GetGUIThreadInfo(fg.Tid, ref g)) return false;
                IntPtr h = g.hwndFocus;
                if (h == IntPtr.Zero) return false;
                IntPtr r;
                // ES_PASSWORD: EM_GETPASSWORDCHAR возвращает символ. Быстрый тайм-аут — клавиатура не тормозит.
                IntPtr ok = Native.SendMessageTimeout(h, Native.EM_GETPASSWORDCHAR, IntPtr.Zero, IntPtr.Zero,
                    Native.SMTO_ABORTIFHUNG, 40, out r);
                // The send must succeed (non-zero result) and the returned character must be
                // non-zero; a hung window or a timeout therefore reads as not a password.
                return ok != IntPtr.Zero && r != IntPtr.Zero;
            }
            catch { return false; }
        }

        /// <summary>
        /// A window counts as fullscreen when it is not a desktop or taskbar window, covers its
        /// whole monitor and lacks the full caption style.
        /// </summary>
        public static bool IsFullscreen(ForegroundInfo fg)
        {
            if (Sim.On) return false;   // симуляция: скрыть подсказку нельзя
            try
            {
                if (fg.Hwnd == IntPtr.Zero) return false;
                var cls = new StringBuilder(64);
                Native.GetClassName(fg.Hwnd, cls, cls.Capacity);
                string c = cls.ToString();
                // Desktop and taskbar windows can also span the screen, so they are excluded
                // before the size test.
                if (c == "Progman" || c == "WorkerW" || c == "Shell_TrayWnd") return false; // рабочий стол
                Native.RECT wr;
                if (!Native.GetWindowRect(fg.Hwnd, out wr)) return false;
                // Uses the bounds of the monitor that holds the window, so fullscreen on a
                // secondary monitor is detected as well.
                Rectangle b = Screen.FromHandle(fg.Hwnd).Bounds;
                // The window rectangle must reach or pass every monitor edge, so a rectangle
                // larger than the screen still counts.
                bool covers = wr.Left <= b.Left && wr.Top <= b.Top && wr.Right >= b.Right && wr.Bottom >= b.Bottom;
                if (!covers) return false;
                long style = Native.GetWindowLong(fg.Hwnd, Native.GWL_STYLE);
                // WS_CAPTION spans two style bits and both must be set, so a window with only one
                // of them counts as captionless.
                return (style & Native.WS_CAPTION) != Native.WS_CAPTION; // без заголовка = полноэкранное
            }
            catch { return false; }
        }

        // --- каретка и селекшн ---
        public static Point CaretScreenPoint()
        {
            // A point far off-screen keeps the hint outside every monitor.
            if (Sim.On) return new Point(-32000, -32000);   // симуляция: подсказка за пределами экрана
            try
            {
                var fg = GetForeground();
                var g = new Native.GUITHREADINFO();
                g.cbSize = Marshal.SizeOf(typeof(Native.GUITHREADINFO));
                if (Native.GetGUIThreadInfo(fg.Tid, ref g) && g.hwndCaret != IntPtr.Zero)
                {
                    // Takes the bottom-left corner of the caret rectangle, in client coordinates
                    // of hwndCaret.
                    var pt = new Native.POINT { X = g.rcCaret.Left, Y = g.rcCaret.Bottom };
                    // A screen point of (0,0) is treated as no caret; the 2-pixel offset places
                    // the point just below the caret line.
                    if (Native.ClientToScreen(g.hwndCaret, ref pt) && (pt.X != 0 || pt.Y != 0))
                        return new Point(pt.X, pt.Y + 2);
                }
            }
            catch { }
            // Falls back to the mouse position, so unlike TryCaretPoint this method always returns
            // a point.
            return Cursor.Position;
        }

        /// <summary>Реальная позиция каретки через ClientToScreen. Пустая каретка или точка (0,0)
        /// (скрытая каретка) → null.</summary>
        public static Point? TryCaretPoint()
        {
            if (Sim.On) return new Point(-32000, -32000);
            try
            {
                var fg = GetForeground();
                var g = new Native.GUITHREADINFO();
                g.cbSize = Marshal.SizeOf(typeof(Native.GUITHREADINFO));
                // Unlike CaretScreenPoint, this also rejects a caret rectangle with zero or
                // negative height.
                if (Native.GetGUIThreadInfo(fg.Tid, ref g) && g.hwndCaret != IntPtr.Zero && g.rcCaret.Bottom > g.rcCaret.Top)
                {
                    var pt = new Native.POINT { X = g.rcCaret.Left, Y = g.rcCaret.Bottom };
                    if (Native.ClientToScreen(g.hwndCaret, ref pt) && (pt.X != 0 || pt.Y != 0))
                        return new Point(pt.X, pt.Y + 2);
                }
            }
            catch { }
            // Returning null lets the caller choose its own fallback.
            return null;
        }

        /// <summary>Первый прямоугольник UIA-выделения в фокусном элементе (экран, пиксели). Любая ошибка → null.</summary>
        public static Rectangle? UiaSelectionRect(int timeoutMs)
        {
            if (Sim.On) return null;   // симуляция: прямоугольника выделения нет
            try
            {
                // The UI Automation calls run on a worker task, so a provider that does not answer
                // cannot hold the caller past timeoutMs.
                var task = Task.Run(() =>
                {
                    var el = AutomationElement.FocusedElement;
                    if (el == null) return (Rectangle?)null;
                    object tp;
                    if (!el.TryGetCurrentPattern(TextPattern.Pattern, out tp)) return null;
                    var ranges = ((TextPattern)tp).GetSelection();
                    if (ranges == null || ranges.Length == 0) return null;
                    var rects = ranges[0].GetBoundingRectangles();
                    if (rects == null || rects.Length == 0) return null;
                    Rect r = rects[0];
                    // Empty, infinite-width or zero-height rectangles count as no selection.
                    if (r.IsEmpty || double.IsInfinity(r.Width) || r.Height <= 0) return null;
                    // Coordinates are truncated toward zero, e.g. an X of 10.7 becomes 10.
                    return new Rectangle((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height);
                });
                if (!task.Wait(timeoutMs)) return null;            // тайм-аут — зависший провайдер окно не держит
                // If the task faulted, Result rethrows its exception, and the catch below turns
                // that into null.
                return task.Result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Есть ли непустое UIA-выделение в фокусном элементе. Пароль, ошибка или тайм-аут → false.</summary>
        public static bool UiaHasSelection(int timeoutMs)
        {
            if (Sim.On) return Sim.Field.HasSelection;
            try
            {
                var task = Task.Run(() =>
                {
                    var el = AutomationElement.FocusedElement;
                    // Password fields are never read.
                    if (el == null || el.Current.IsPassword) return false;
                    object tp;
                    if (!el.TryGetCurrentPattern(TextPattern.Pattern, out tp)) return false;
                    // Each selected range is asked for at most one character; a bare caret is an
                    // empty range, so it yields false.
                    return ((TextPattern)tp).GetSelection().Any(r => !string.IsNullOrEmpty(r.GetText(1)));
                });
                // On timeout the method returns false while the task keeps running in the
                // background, and its result is ignored.
                return task.Wait(timeoutMs) && task.Result;
            }
            catch { return false; }
        }

        /// <summary>Сколько текста перед кареткой через UIA — без буфера обмена.
        /// Любая ошибка, пароль или отсутствие TextPattern → null.</summary>
        public static string UiaTextBeforeCaret(int maxChars)
        {
            bool dummy;
            // The shorter overloads discard the extra outputs and all share the full
            // implementation below.
            return UiaTextBeforeCaret(maxChars, out dummy);
        }

        /// <summary>То же + признак поля адреса/почты (см. IsAddressField) — такой текст перед
        /// кареткой никогда не контекст.</summary>
        public static string UiaTextBeforeCaret(int maxChars, out bool addressField)
        {
            string dummyAfter;
            return UiaTextBeforeCaret(maxChars, out addressField, out dummyAfter);
        }

        /// <summary>Полный вариант: addressField + afterText — до 16 символов ПОСЛЕ каретки.</summary>
        public static string UiaTextBeforeCaret(int maxChars, out bool addressField, out string afterText)
        {
            // The outputs are set first, so every early return leaves them as false and null.
            addressField = false;
            afterText = null;
            if (Sim.On)
            {
                addressField = Sim.Field.AddressField;
                // In simulation the after-text comes from the field with the same 16-character cap
                // as the real path.
                afterText = Sim.Field.After(16);
                return Sim.Field.Before(maxChars);
            }
            try
            {
                var el = AutomationElement.FocusedElement;
                // Unlike the selection queries, this runs UI Automation on the calling thread
                // without a timeout.
                if (el == null || el.Current.IsPassword) return null;
                // Computed before the TextPattern check, so addressField is still reported when
                // null is returned for a field without text support.
                addressField = IsAddressField(el);
                object tp;
                if (!el.TryGetCurrentPattern(TextPattern.Pattern, out tp)) return null;
                var ranges = ((TextPattern)tp).GetSelection();
                if (ranges == null || ranges.Length == 0) return null;
                var r = ranges[0].Clone();                              // нулевая длина = каретка
                // Collapses the range onto the start of the selection, so selected text is never
                // part of the text before the caret.
                r.MoveEndpointByRange(TextPatternRangeEndpoint.End, r, TextPatternRangeEndpoint.Start);
                // Moves the start back by maxChars characters; fewer are taken when the text
                // before the caret is shorter.
                r.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, -maxChars);
                // начало диапазона не раньше начала документа
                if (Features.ClipProbe)
                {
                    // Only when Features.ClipProbe is on is the start clamped to the document
                    // start; if clamping fails, the unclamped range is read.
                    try
                    {
                        var docRange = ((TextPattern)tp).DocumentRange;
                        if (r.CompareEndpoints(TextPatternRangeEndpoint.Start, docRange, TextPatternRangeEndpoint.Start) < 0)
                            r.MoveEndpointByRange(TextPatternRangeEndpoint.Start, docRange, TextPatternRangeEndpoint.Start);
                    }
                    catch { }
                }
                // The read limit is maxChars + 1, so maxChars 30 returns at most 31 characters.
                string s = r.GetText(maxChars + 1);
                // Null text from the provider becomes "", so callers can tell an empty field ("")
                // apart from a failure (null).
                if (s == null) s = "";
                // текст ПОСЛЕ каретки: до 16 символов, не дальше конца документа
                try
                {
                    var af = ranges[0].Clone();
                    // Collapses onto the end of the selection, so the after-text starts past any
                    // selected text.
                    af.MoveEndpointByRange(TextPatternRangeEndpoint.Start, af, TextPatternRangeEndpoint.End);
                    af.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, 16);
                    var doc = ((TextPattern)tp).DocumentRange;                       // верхняя граница конца — конец документа
                    // If moving 16 characters overshot the end of the document, the end is pulled
                    // back to the document end.
                    if (af.CompareEndpoints(TextPatternRangeEndpoint.End, doc, TextPatternRangeEndpoint.End) > 0)
                        af.MoveEndpointByRange(TextPatternRangeEndpoint.End, doc, TextPatternRangeEndpoint.End);
                    afterText = af.GetText(17);
                }
                catch { afterText = null; }
                return s;
            }
            catch { return null; }
        }

        /// <summary>
        /// Lowercase fragments matched as substrings of the field name; "почт" matches inflected
        /// forms such as "почта" or "почты".
        /// </summary>
        private static readonly string[] AddressFieldWords = { "адрес", "address", "url", "e-mail", "email", "почт", "mail", "логин", "login", "сайт", "website" };

        private static bool IsAddressField(AutomationElement el)
        {
            try
            {
                var info = el.Current;
                // Browser address bars are recognised by class name or automation id whatever
                // their control type.
                if (info.ClassName == "OmniboxViewViews" || info.AutomationId == "urlbar-input" || info.AutomationId == "urlbar")
                    return true;                                       // адресная строка браузера
                if (info.ControlType != ControlType.Edit) return false;
                string name = (info.Name ?? "").ToLowerInvariant();
                // Only names between 1 and 80 characters are scanned.
                if (name.Length == 0 || name.Length > 80) return false;
                // For example, a field named "Your E-mail" lowercases to "your e-mail", which
                // contains "e-mail", so it counts as an address field.
                return AddressFieldWords.Any(name.Contains);           // поле ввода с именем «Адрес»/«Email»
            }
            catch { return false; }
        }

        // --- фокус ---
        public static void ForceForeground(nint hwnd)
        {
            if (Sim.On) return;   // в полигоне окон нет — фокус не переключаем
            try
            {
                var fg = Native.GetForegroundWindow();
                uint fgPid;
                // With no foreground window the thread id is 0, which skips attaching.
                uint fgTid = fg == IntPtr.Zero ? 0 : Native.GetWindowThreadProcessId(fg, out fgPid);
                uint ourTid = Native.GetCurrentThreadId();
                bool attached = false;
                // Links this thread's input with the foreground thread so that SetForegroundWindow
                // can take focus from it; this is skipped when the foreground already belongs to
                // this thread.
                if (fgTid != 0 && fgTid != ourTid)
                    attached = Native.AttachThreadInput(ourTid, fgTid, true);
                Native.SetForegroundWindow(hwnd);
                // Detaches only when the attach succeeded, so the input queues stay linked only
                // for the duration of this call.
                if (attached)
                    Native.AttachThreadInput(ourTid, fgTid, false);
            }
            catch { }
        }

        // --- модификаторы ---
        public static bool AnyModifierDown()
        {
            if (Sim.On) return Sim.Shift || Sim.Ctrl || Sim.Alt || Sim.Win;
            // Virtual-key codes of the left and right Shift, Ctrl and Alt keys and both Windows
            // keys.
            int[] keys = { 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0x5B, 0x5C };
            // The high bit 0x8000 of GetAsyncKeyState means the key is down at the moment of the
            // call.
            return keys.Any(m => (Native.GetAsyncKeyState(m) & 0x8000) != 0);
        }

        /// <summary>
        /// Polls every 15 ms until no modifier is down or the budget runs out, then returns
        /// normally; with maxMs 1000 there are at most 67 delays (waited goes 0, 15, …, 990, then
        /// 1005).
        /// </summary>
        public static async Task WaitModifiersReleased(int maxMs = 1000)
        {
            int waited = 0;
            while (AnyModifierDown() && waited < maxMs)
            {
                await Task.Delay(15);
                // Counts the nominal delay rather than the real elapsed time, so slow timers can
                // stretch the wait beyond maxMs.
                waited += 15;
            }
        }
    }
}
