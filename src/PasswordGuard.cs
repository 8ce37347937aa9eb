using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Automation;

namespace KeyReverse
{
    /// <summary>
    /// Не дать программе записать то, что вводят в поле пароля.
    ///
    /// Признаки:
    ///  • фокус в поле пароля браузера — через UI Automation (IsPassword=true);
    ///  • заголовок окна содержит слово из настроек — «вход», «login», «Sign in» и т.п.;
    ///  • разовое «молчать 2 минуты» из меню.
    /// Любой признак — в журнал не пишется ни буква.
    ///
    /// Опрос не на каждую букву: фоновый поток раз в 250 мс (или сразу по просьбе из Touch)
    /// читает заголовок окна и, для браузера, UIA; проверки на нажатии смотрят только в кэш.
    /// </summary>
    internal static class PasswordGuard
    {
        public const int SilenceMinutes = 2;

        static long _silentUntil;

        // «молчать 2 минуты»: всё, что напечатается в этом окне — на диск не упадёт
        public static bool ManualSilence
        {
            // Ticks are compared against a stored deadline; 0 means no silence, and a deadline in
            // the past ends it with nothing needed to reset it.
            get { return DateTime.UtcNow.Ticks < Interlocked.Read(ref _silentUntil); }
        }

        public static bool ToggleSilence()
        {
            bool now = !ManualSilence;
            // Turning silence on sets the deadline to now plus SilenceMinutes (2 minutes ahead);
            // turning it off writes 0. Interlocked keeps the 64-bit value whole across threads.
            Interlocked.Exchange(ref _silentUntil, now ? DateTime.UtcNow.AddMinutes(SilenceMinutes).Ticks : 0);
            return now;
        }

        public static bool IsBrowser(string process)
        {
            // A null process name becomes empty and never matches, so unknown windows are treated
            // as non-browsers. The match is exact and case-sensitive.
            return Array.IndexOf(UiaProcesses, process ?? "") >= 0;
        }

        // браузеры: поле пароля через UI Automation спрашиваю только у них
        readonly static string[] UiaProcesses = { "chrome.exe", "msedge.exe", "firefox.exe",
            "opera.exe", "brave.exe", "vivaldi.exe", "browser.exe", "comet.exe", "iexplore.exe",
            "yandex.exe", "chromium.exe", "arc.exe", "waterfox.exe", "librewolf.exe", "tor.exe" };

        static Thread _thread;
        static volatile bool _stop;
        static volatile IntPtr _touchHwnd;
        static volatile string _touchProc = "";

        // — результат последнего опроса (пишет фоновый поток, читает движок) —
        static volatile bool _uiaPassword;
        static IntPtr _uiaHwnd;
        static int _uiaTick;
        static IntPtr _titleHwnd;
        static volatile string _title = "";
        static volatile int _touchPid;
        static int _touchTick;

        readonly static AutoResetEvent Kick = new AutoResetEvent(false);

        // — слова заголовка, собранные в одно выражение —
        static Regex _titleRx;
        static bool _lastTitleResult;
        static string _wordsKey = "";
        static string _lastTitleChecked = "";
        readonly static object TitleLock = new object();

        public static void Start()
        {
            // Start is idempotent only while the thread field is set; Stop does not clear it, so a
            // stopped guard cannot be started again.
            if (_thread != null) return;
            _stop = false;
            _thread = new Thread(Loop) { IsBackground = true, Name = "KeyReverse.PasswordGuard" };
            // UI Automation client calls are made from this thread, so it gets a multithreaded
            // apartment rather than the UI thread's STA.
            _thread.SetApartmentState(ApartmentState.MTA);
            _thread.Start();
        }

        public static void Stop()
        {
            _stop = true;
            // The event is set so a thread waiting up to 250 ms sees the stop flag at once.
            Kick.Set();
        }

        /// <summary>
        /// Вызывается с UI-потока на каждое нажатие: пишу, куда фокус (дёшево),
        /// и — если просят — бужу фоновый поток сразу.
        /// </summary>
        public static void Touch(ForegroundInfo fg, bool kickNow = false)
        {
            // Own windows, null or empty handles and simulation mode leave the last recorded
            // target unchanged, so the poller keeps checking the previous foreign window.
            if (fg == null || fg.Hwnd == IntPtr.Zero || fg.IsOwn || Sim.On) return;
            _touchHwnd = fg.Hwnd;
            _touchProc = fg.Process ?? "";
            _touchPid = (int)fg.Pid;
            // This tick gates polling: after 10 s without a keystroke Poll does nothing.
            _touchTick = Environment.TickCount;
            if (kickNow) Kick.Set();
        }

        static void Loop()
        {
            while (!_stop)
            {
                // либо разбудили на смене фокуса, либо раз в 250 мс (UIA — это пинг процесса,
                // спамить им чаще незачем: проверка по заголовку идёт вместе с ним)
                Kick.WaitOne(250);
                if (_stop) break;
                // Any exception from a foreign focused process is swallowed so one bad window
                // cannot end the loop.
                try { Poll(); }
                catch { /* чужие процессы с фокусом бывают какие угодно */ }
            }
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

        static void Poll()
        {
            if (!SettingsStore.Current.PasswordGuardEnabled) return;
            // TickCount wraps after about 49 days; the subtraction stays correct across the wrap
            // because it is done in int arithmetic.
            if (Environment.TickCount - _touchTick > 10000) return;       // никуда не печатал — нечего и спрашивать
            IntPtr hwnd = _touchHwnd;
            if (hwnd == IntPtr.Zero) return;

            // 1) заголовок — всегда: переходы типа «Вход → На сайт» до детей окна
            //    добираются с задержкой
            StringBuilder sb = new StringBuilder(256);
            // Titles longer than 255 characters are cut; only a prefix is matched against the
            // words.
            GetWindowText(hwnd, sb, sb.Capacity);
            _title = sb.ToString();
            // The handle is stored after the title so Reason pairs a title with the window it came
            // from; a reader between the two writes may briefly see a mismatched pair.
            _titleHwnd = hwnd;

            // 2) поле пароля — UI Automation ходит в процесс, поэтому только для браузера;
            //    его же дёргает фоновый поток, с UI-потока в UIA не лезу (залипает на чужих программах)
            if (!IsBrowser(_touchProc)) return;

            // If no same-process element is focused, the result is written as "not a password"
            // with a fresh timestamp.
            bool pwd = false;
            try
            {
                AutomationElement el = AutomationElement.FocusedElement;
                if (el != null
                    // UIA может отдать фокус элементу другого процесса —
                    // беру только элементы той же программы, что на экране
                    && (_touchPid == 0 || el.Current.ProcessId == _touchPid))
                {
                    object v = el.GetCurrentPropertyValue(AutomationElement.IsPasswordProperty, true);
                    pwd = v is bool && (bool)v;
                }
                // These fields are updated only when the UIA call succeeds; on failure the old
                // values stay and age out after 2.5 s.
                _uiaPassword = pwd;
                _uiaHwnd = hwnd;
                _uiaTick = Environment.TickCount;
            }
            catch { /* окно закрылось / процесс не отвечает */ }
        }

        //  --- то, что спрашивает перехват клавиатуры ---

        public static string Reason(ForegroundInfo fg)
        {
            // Manual silence is checked before simulation mode and the enabled setting, so it
            // blocks logging even when the guard is switched off.
            if (ManualSilence) return "включено «молчать»";
            if (Sim.On) return "";
            AppSettings s = SettingsStore.Current;
            if (!s.PasswordGuardEnabled || fg == null) return "";

            // A UIA answer counts only for the same window and only for 2.5 s, so a stale
            // "password" result does not block a different window.
            if ((_uiaHwnd == fg.Hwnd) && _uiaPassword && (Environment.TickCount - _uiaTick < 2500))
                return "поле пароля в браузере";

            if ((_titleHwnd == fg.Hwnd) && TitleHasWord(_title, s))
                return "страница входа («" + Shorten(_title) + "»)";

            return "";
        }

        public static bool Check(ForegroundInfo fg)
        {
            return Reason(fg).Length > 0;
        }

        // нажатие разрешено, но в браузере буквы пишу, только если свежий ответ UIA подтвердил, что фокус не в пароле
        public static bool CharsLoggable(ForegroundInfo fg)
        {
            if (Check(fg)) return false;
            AppSettings s = SettingsStore.Current;
            // Outside browsers, a keystroke that passed Check is logged with no further
            // confirmation.
            if (!s.PasswordGuardEnabled || fg == null || !IsBrowser(fg.Process)) return true;
            // в браузере UIA отвечает — есть чем подтвердить, что фокус не в пароле
            return (_uiaHwnd == fg.Hwnd) && (Environment.TickCount - _uiaTick < 2500);
        }

        static string Shorten(string t)
        {
            // For example, a 55-character title becomes its first 40 characters plus "…".
            return t.Length <= 40 ? t : t.Substring(0, 40) + "…";
        }

        internal static bool TitleHasWord(string title, AppSettings s)
        {
            if (string.IsNullOrEmpty(title) || s.PasswordTitleWords == null || s.PasswordTitleWords.Count == 0) return false;
            lock (TitleLock)
                return TitleHasWordLocked(title, s);
        }

        // выражение пересобираю, только когда сменился список слов; последний заголовок помню
        static bool TitleHasWordLocked(string title, AppSettings s)
        {
            // The joined word list is the cache key; any edit, reorder or added word forces a
            // rebuild.
            string key = string.Join("\n", s.PasswordTitleWords);
            if (key != _wordsKey)
            {
                _wordsKey = key;
                List<string> parts = new List<string>();
                foreach (string w in s.PasswordTitleWords)
                {
                    if (!string.IsNullOrWhiteSpace(w))
                        parts.Add(Regex.Escape(w.Trim()).Replace("\\ ", "\\s+"));
                }
                // слово целиком: по краям не буква и не цифра
                _titleRx = parts.Count == 0 ? null
                    : new Regex(@"(?<![\p{L}\p{N}])(" + string.Join("|", parts) + @")(?![\p{L}\p{N}])",
                                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                // Clearing the last checked title keeps a result cached for the old word list from
                // being reused.
                _lastTitleChecked = "";
            }
            if (_titleRx == null) return false;
            // The single-entry cache helps because the same title is checked on every keystroke.
            if (title == _lastTitleChecked) return _lastTitleResult;
            _lastTitleChecked = title;
            _lastTitleResult = _titleRx.IsMatch(title);
            return _lastTitleResult;
        }
    }
}
