using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace KeyReverse
{
    /// <summary>
    /// Работающая программа: значок в трее с меню, скрытое окно для движка ввода, история буфера,
    /// окно настроек (одно), вводный курс, сигналы от второй копии и от установщика.
    /// </summary>
    internal sealed class TrayApp : ApplicationContext
    {
        public const string ShowSettingsEventName = "KeyReverse.ShowSettingsEvent";   // его ставит второй запуск (Program)
        public const string ExitEventName = "KeyReverse.ExitEvent";                   // его ставит Installer.AskRunningInstanceToExit

        public ClipHistory Clips { get; }
        internal NotifyIcon Tray { get; }

        private readonly Form _host;
        private readonly InputEngine _engine;
        /// <summary>
        /// Every 300 ms tick tracks the foreground window, polls the clipboard and redraws the
        /// icon.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 300 };
        private readonly EventWaitHandle _showEvent, _exitEvent;
        private readonly RegisteredWaitHandle _showWait, _exitWait;
        private readonly ToolStripMenuItem _status, _enabled, _auto, _mode, _exclude, _silence, _clips;
        private readonly List<ToolStripItem> _gated = new List<ToolStripItem>();   // при Blocked не работают
        private SettingsForm _settings;
        private TourForm _tour;
        private ForegroundInfo _fg;            // последнее чужое окно впереди (не своё и не панель задач)
        /// <summary>
        /// Stays En until a foreign window with a known layout has been seen.
        /// </summary>
        private Lang _lang = Lang.En;
        private uint _clipSeq;
        private bool _exiting;

        public TrayApp(bool openSettings, bool runTour)
        {
            Application.ThreadException += (_, e) => ErrorLog.Write(e.Exception);
            var s = SettingsStore.Current;
            SpellService.Warmup();
            Bigrams.LoadAsync();
            PersonalWords.Use(s);
            PasswordGuard.Start();

            Clips = new ClipHistory();
            // Starting from the current number keeps whatever is already on the clipboard at
            // startup out of the history.
            _clipSeq = Native.GetClipboardSequenceNumber();

            var menu = new ContextMenuStrip();
            _status = new ToolStripMenuItem { Enabled = false };
            _enabled = Item("Программа включена", () => Toggle(x => x.Enabled = !x.Enabled));
            _auto = Item("Автопереключение", () => Toggle(x => x.AutoSwitch = !x.AutoSwitch));
            _mode = new ToolStripMenuItem("Исправление опечаток");
            string[] modes = { "Только раскладка: опечатки не исправлять", "Обычное: исправлять явные опечатки (рекомендуется)",
                               "Смелое: исправлять и спорные случаи (берётся первая подсказка словаря)" };
            for (int i = 0; i < modes.Length; i++)
            {
                // Each item needs its own copy of the loop variable, so every lambda captures its
                // own mode.
                int m = i;
                _mode.DropDownItems.Add(new ToolStripMenuItem(modes[i], null, (_, _) => Toggle(x => x.ApplyMode(m))));
            }
            _exclude = Item("Не исправлять слова в этой программе", ToggleExclusion);
            _silence = Item("Молчать 2 минуты", () => { PasswordGuard.ToggleSilence(); RefreshIcon(); });
            _clips = Item("История буфера обмена…", () => ShowClipboard(Cursor.Position, _fg == null ? IntPtr.Zero : _fg.Hwnd));
            var tour = Item("Вводный курс…", ShowTour);
            // Clipboard, settings, license, help and exit are left out, so they stay usable when
            // blocked. The clipboard item follows its own rule in RefreshIcon.
            _gated.AddRange(new ToolStripItem[] { _enabled, _auto, _mode, _exclude, _silence, tour });
            menu.Items.AddRange(new ToolStripItem[]
            {
                _status, new ToolStripSeparator(), _enabled, _auto, _mode, _exclude, _silence, new ToolStripSeparator(),
                _clips, Item("Настройки…", ShowSettings), Item("Лицензия…", () => { LicenseForm.ShowDialog(null); RefreshIcon(); }),
                Item("Справка…", HelpForm.ShowHelp), tour, new ToolStripSeparator(), Item("Выход", ExitApp)
            });
            // Refreshing on open makes the check marks match the current foreground program.
            menu.Opening += (_, _) => RefreshIcon();
            Tray = new NotifyIcon { ContextMenuStrip = menu, Text = "KeyReverse" };
            Tray.DoubleClick += (_, _) => ShowSettings();
            RefreshIcon();
            Tray.Visible = true;

            // Скрытое окно (не показывается никогда): через него движок и сигналы попадают в поток интерфейса.
            // Движок создаётся последним: Clips и значок ему уже есть.
            _host = new Form { ShowInTaskbar = false, WindowState = FormWindowState.Minimized, Opacity = 0 };
            // Reading Handle creates the window. BeginInvoke in Post needs a created handle.
            var _ = _host.Handle;
            _engine = new InputEngine(_host, this);

            _timer.Tick += (_, _) => Tick();
            _timer.Start();

            // Второй запуск просит показать настройки, установщик — закрыться.
            _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowSettingsEventName);
            _exitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ExitEventName);
            // The callbacks run on pool threads, so Post moves the work onto the UI thread.
            // Because executeOnlyOnce is false, every later signal is handled too.
            _showWait = ThreadPool.RegisterWaitForSingleObject(_showEvent, (_, _) => Post(ShowSettings), null, -1, false);
            _exitWait = ThreadPool.RegisterWaitForSingleObject(_exitEvent, (_, _) => Post(ExitApp), null, -1, false);

            // строка о запуске — когда всё готово, сигналы тоже
            Diag.Write("запуск: " + Installer.BuildText() + (SettingsStore.IsPortable ? ", портативная копия" : "") + "; " + License.StatusText());
            // The message loop is not running yet, so the call is queued. The tour takes priority
            // over settings.
            if (runTour) Post(ShowTour);
            else if (openSettings) Post(ShowSettings);
        }

        private static ToolStripMenuItem Item(string text, Action click)
        {
            return new ToolStripMenuItem(text, null, (_, _) => click());
        }

        // В поток интерфейса, когда цикл сообщений уже идёт.
        private void Post(Action a)
        {
            try { if (!_exiting) _host.BeginInvoke(a); } catch (InvalidOperationException) { /* окно уже закрыто */ }
        }

        private void Toggle(Action<AppSettings> change)
        {
            change(SettingsStore.Current);
            // Every menu toggle is saved immediately.
            SettingsStore.Save();
            RefreshIcon();
        }

        private void Tick()
        {
            var fg = Win.GetForeground();
            // Zero handles, our own windows and the taskbar are skipped. That way, while the tray
            // menu is open, _fg still points at the program the user was in.
            if (fg.Hwnd != IntPtr.Zero && !fg.IsOwn && !IsTaskbar(fg.Hwnd))
            {
                _fg = fg;
                var l = Win.LangOf(Win.CurrentLayout(fg));
                // An unknown layout keeps the previous language for the icon.
                if (l != Lang.None) _lang = l;
            }
            PollClipboard();
            RefreshIcon();
        }

        // Панель задач и область значков: пока открыто меню значка, впереди они, а не окно, о котором речь.
        private static bool IsTaskbar(IntPtr hwnd)
        {
            var sb = new StringBuilder(64);
            Native.GetClassName(hwnd, sb, sb.Capacity);
            string c = sb.ToString();
            return c == "Shell_TrayWnd" || c == "Shell_SecondaryTrayWnd" || c == "NotifyIconOverflowWindow";
        }

        // Буфер читается, только когда Windows сменила его номер; пароли и помеченное менеджерами паролей — мимо.
        private void PollClipboard()
        {
            uint seq = Native.GetClipboardSequenceNumber();
            // The number is stored before the filters run, so a copy skipped for a password is not
            // picked up on a later tick.
            if (seq == _clipSeq) return;
            _clipSeq = seq;
            if (!SettingsStore.Current.ClipboardEnabled || !License.FullFeatures || PasswordGuard.ManualSilence || PasswordGuard.Check(_fg)) return;
            try
            {
                // These formats mark content that clipboard monitors are asked to skip.
                if (Clipboard.ContainsData("ExcludeClipboardContentFromMonitorProcessing") || Clipboard.ContainsData("Clipboard Viewer Ignore")
                    || !Clipboard.ContainsText()) return;
                Clips.Push(Clipboard.GetText());
                Clips.SaveNow();
            }
            catch (ExternalException) { /* буфер занят другой программой — возьмём в следующий раз */ }
        }

        internal TrayState State()
        {
            var s = SettingsStore.Current;
            // Disabled or blocked wins over the silent state.
            if (!s.Enabled || License.IsBlocked) return TrayState.Off;
            if (PasswordGuard.ManualSilence || PasswordGuard.Check(_fg)) return TrayState.Silent;
            return s.AutoSwitch ? TrayState.Working : TrayState.AutoOff;
        }

        /// <summary>Значок, подсказка и пункты меню — по настройкам, лицензии и окну впереди.</summary>
        public void RefreshIcon()
        {
            if (_exiting) return;
            var s = SettingsStore.Current;
            var st = State();
            var icon = Branding.TrayIcon(_lang, st);
            // Assigning only on change avoids resetting the tray icon and tooltip on every 300 ms
            // tick.
            if (Tray.Icon != icon) Tray.Icon = icon;
            string tip = Diag.Verbose ? "KeyReverse: включён подробный журнал клавиш!"
                : st == TrayState.Off ? (License.IsBlocked ? "KeyReverse не работает без ключа" : "KeyReverse выключена")
                : st == TrayState.Silent ? "KeyReverse молчит (ввод пароля)"
                : st == TrayState.AutoOff ? "KeyReverse: автопереключение выключено" : "KeyReverse работает";
            if (Tray.Text != tip) Tray.Text = tip;   // не длиннее 63 знаков, иначе NotifyIcon бросает

            _status.Text = License.StatusText();
            _enabled.Checked = s.Enabled;
            _auto.Checked = s.AutoSwitch;
            for (int i = 0; i < _mode.DropDownItems.Count; i++)
                ((ToolStripMenuItem)_mode.DropDownItems[i]).Checked = i == s.CorrectionMode;
            // Case-insensitive, matching how ToggleExclusion adds and removes entries.
            _exclude.Checked = _fg != null && s.Exclusions.Contains(_fg.Process, StringComparer.OrdinalIgnoreCase);
            _silence.Checked = PasswordGuard.ManualSilence;
            bool blocked = License.IsBlocked;
            foreach (var it in _gated) it.Enabled = !blocked;
            _clips.Enabled = License.FullFeatures;   // как Ctrl+Alt+V: в дни ограничения и без ключа — нет
        }

        // Последняя чужая программа впереди — в список «Где не вмешиваться» или из него.
        private void ToggleExclusion()
        {
            if (_fg == null || string.IsNullOrEmpty(_fg.Process)) return;
            var ex = SettingsStore.Current.Exclusions;
            // This removes every case variant of the name. The name is added only when nothing was
            // removed, so the call acts as a toggle.
            if (ex.RemoveAll(x => string.Equals(x, _fg.Process, StringComparison.OrdinalIgnoreCase)) == 0) ex.Add(_fg.Process);
            SettingsStore.Save();
            Diag.Write("исключения: " + string.Join(", ", ex));
        }

        /// <summary>Окно настроек — одно; повторный вызов поднимает открытое. После «Сохранить» новые настройки в силе.</summary>
        public void ShowSettings()
        {
            if (_exiting) return;
            if (_settings != null && !_settings.IsDisposed)
            {
                if (_settings.WindowState == FormWindowState.Minimized) _settings.WindowState = FormWindowState.Normal;
                _settings.Activate();
                return;
            }
            Diag.Write("окно настроек");
            // The handler uses the local f because _settings is cleared when the form closes.
            var f = _settings = new SettingsForm(this);
            f.FormClosed += (_, _) =>
            {
                _settings = null;
                // Cancelling, closing without saving, or exiting skips the reload.
                if (f.DialogResult != DialogResult.OK || _exiting) return;
                // Apply уже записал всё в SettingsStore.Current и сохранил; движок читает настройки сам
                PersonalWords.Use(SettingsStore.Current);
                SpellService.ClearCache();
                RefreshIcon();
                Diag.Write("настройки сохранены");
            };
            // «Отмена» и Esc закрывают и немодальное окно (DialogResult сам закрывает только модальное)
            ((Button)f.CancelButton).Click += (_, _) => f.Close();
            f.Show();
            f.Activate();
        }

        private void ShowTour()
        {
            if (_exiting) return;
            // Only one tour window exists at a time. A second call brings the open one forward.
            if (_tour != null && !_tour.IsDisposed) { _tour.Activate(); return; }
            _tour = new TourForm();
            _tour.FormClosed += (_, _) => { _tour = null; RefreshIcon(); };
            _tour.Show();
        }

        /// <summary>Окно истории буфера: закреплённое по группам, затем последнее скопированное. Выбор вставляет в returnTo.</summary>
        public void ShowClipboard(Point where, IntPtr returnTo)
        {
            var rows = ClipRows(PinnedStore.Items, Clips.Items);
            // With nothing pinned and no history, a balloon tip is shown instead of an empty
            // popup.
            if (rows.Count == 0) { Tray.ShowBalloonTip(3000, "KeyReverse", "История буфера обмена пуста.", ToolTipIcon.Info); return; }
            PopupList.ShowClipboard(where, ClipTitle, rows, row => _engine.Paste(row.Full), returnTo,
                row =>
                {
                    // открепили — текст возвращается в историю, как в настройках
                    if (!PinnedStore.Toggle(row.Full)) Clips.Push(row.Full);
                    return ClipRows(PinnedStore.Items, Clips.Items);
                },
                (row, d) => PinnedStore.Move(row.Full, d) ? ClipRows(PinnedStore.Items, Clips.Items) : null,
                row =>
                {
                    var cur = PinnedStore.Items.FirstOrDefault(x => PinnedStore.Norm(x.Text) == PinnedStore.Norm(row.Full));
                    var tag = Dialogs.AskTag(null, PinnedStore.Tags(), cur == null ? null : cur.Tag);
                    // A null tag from the dialog leaves the pin's group unchanged.
                    if (tag == null) return null;
                    PinnedStore.SetTag(row.Full, tag);
                    return ClipRows(PinnedStore.Items, Clips.Items);
                });
        }

        internal const string ClipTitle = "Буфер обмена: 1–9 — вставить, P — закрепить, G — группа, Ctrl+↑ ↓ — порядок";

        // Закреплённое без группы, затем группы под заголовками (в порядке первой записи), затем история без уже закреплённого.
        internal static List<PopupRow> ClipRows(List<PinnedItem> pins, List<ClipItem> recent)
        {
            var rows = new List<PopupRow>();
            // The ungrouped key "" sorts first. OrderBy is stable, so named groups keep the order
            // of their first entry: pins tagged B, "", A list as "", B, A.
            foreach (var g in pins.GroupBy(p => p.Tag ?? "").OrderBy(g => g.Key.Length == 0 ? 0 : 1))
            {
                if (g.Key.Length > 0) rows.Add(new PopupRow { Text = g.Key, Header = true });
                rows.AddRange(g.Select(p => new PopupRow { Text = InputEngine.Preview(p.Text), Full = p.Text, Pinned = true }));
            }
            // Comparing by Norm hides history entries that are only normalised copies of pinned
            // text.
            var pinned = new HashSet<string>(pins.Select(p => PinnedStore.Norm(p.Text)));
            rows.AddRange(recent.Where(c => !pinned.Contains(PinnedStore.Norm(c.Text)))
                                .Select(c => new PopupRow { Text = InputEngine.Preview(c.Text), Full = c.Text }));
            return rows;
        }

        /// <summary>Выход: можно звать из окна настроек и дважды.</summary>
        public void ExitApp()
        {
            if (_exiting) return;
            // This is set first, so a repeated call, Post, ShowSettings and RefreshIcon all stop
            // during shutdown.
            _exiting = true;
            try
            {
                _timer.Stop();
                // The waits are unregistered before their events are disposed.
                _showWait.Unregister(null);
                _exitWait.Unregister(null);
                _showEvent.Dispose();
                _exitEvent.Dispose();
                _settings?.Close();
                _tour?.Close();
                Tray.Visible = false;
                // Hiding the icon before disposing it keeps a dead icon from lingering in the
                // tray.
                Tray.Dispose();
                _engine.Dispose();
                PasswordGuard.Stop();
                LearnGate.CancelPending("выход");
                Clips.SaveNow();
                SettingsStore.Save();
                Diag.Write("выход");
                _host.Dispose();
            }
            catch (Exception ex) { ErrorLog.Write(ex); }
            // This is reached even if cleanup threw, so the message loop always ends.
            ExitThread();
        }
    }
}
