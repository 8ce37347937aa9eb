using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using KeyReverse;
using Xunit;

public class StartTests
{
    private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    // пробный период — с сегодняшнего дня: License переносит более раннее начало в реестр машины навсегда
    // (NowOverride действует только в потоке теста, а License читают и другие потоки)
    private static readonly DateTime Start = DateTime.Today;

    public StartTests()
    {
        File.WriteAllText(Path.Combine(Dir, "portable.flag"), "");
    }

    [Fact]
    public void HistoryKeepsNewestFirstWithoutRepeatsTrimsAndRestoresEncrypted()
    {
        // ClipboardMax 3 keeps only the three newest entries.
        SettingsStore.SetForSim(new AppSettings { ClipboardMax = 3, ClipboardPersist = true });
        var h = new ClipHistory();
        h.Clear();
        // "  " is skipped, "three\r\n" is trimmed, and the repeated "three" moves to the top
        // instead of appearing twice.
        foreach (var t in new[] { "one", "two", "  ", "three\r\n", "four", "three" }) h.Push(t);
        h.SaveNow();
        Assert.Equal(new[] { "three", "four", "two" }, h.Items.Select(c => c.Text));
        // The saved file must not hold clip text in the clear.
        Assert.DoesNotContain("four", File.ReadAllText(Path.Combine(SettingsStore.DataDir, "clips.dat")));
        // A fresh ClipHistory reads the saved file back in the same order.
        Assert.Equal(new[] { "three", "four", "two" }, new ClipHistory().Items.Select(c => c.Text));

        // Saving with persistence off must leave nothing to restore. The flag is switched back so
        // only that save sees it off.
        SettingsStore.Current.ClipboardPersist = false;
        h.SaveNow();
        SettingsStore.Current.ClipboardPersist = true;
        Assert.Empty(new ClipHistory().Items);
    }

    // Blocked: серый значок, работают только лицензия, настройки, справка и выход
    [Theory, InlineData("Trial"), InlineData("Blocked")]
    public void LicenceGatesTheTray(string state)
    {
        SettingsStore.SetForSim(new AppSettings { TrialStart = Start.Ticks });
        // Day 1 is Trial and day 90 is Blocked.
        License.NowOverride = Start.AddDays(state == "Trial" ? 1 : 90);
        License.Invalidate();
        var app = new TrayApp(false, false);
        try
        {
            app.RefreshIcon();
            Assert.Equal(state, License.State.ToString());
            var st = state == "Trial" ? TrayState.Working : TrayState.Off;
            Assert.Equal(st, app.State());
            // Branding.TrayIcon must hand out one shared instance per language and state, not a
            // new icon on each call.
            Assert.Same(Branding.TrayIcon(Lang.En, st), app.Tray.Icon);
            var open = new[] { "Настройки…", "Лицензия…", "Справка…", "Выход" };
            // The licence status line is left out of the check.
            foreach (var it in app.Tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Where(i => i.Text != License.StatusText()))
                Assert.True(it.Enabled == (state == "Trial" || open.Contains(it.Text)), it.Text);
        }
        finally
        {
            // The second ExitApp checks that a repeated exit does not throw.
            app.ExitApp();
            app.ExitApp();
            License.NowOverride = null;
            License.Invalidate();
        }
    }

    // Программа как процесс (через WinHost вне Windows): запускается и остаётся в трее.
    [Fact]
    public void ProgramStartsAndStaysUp()
    {
        SettingsStore.SetForSim(new AppSettings { SettingsVersion = 5, FirstRunDone = true, TourDone = true });
        SettingsStore.Save();
        string log = Path.Combine(Diag.LogDir, "keyreverse.log");
        File.Delete(log);
        bool win = Environment.OSVersion.Platform == PlatformID.Win32NT;
        // On Windows the exe runs itself. Elsewhere mono runs WinHost.exe, with its path quoted in
        // case it contains spaces.
        var p = Process.Start(new ProcessStartInfo(win ? Path.Combine(Dir, "KeyReverse.exe") : "mono", win ? "" : "\"" + Path.Combine(Dir, "WinHost.exe") + "\"") { UseShellExecute = false });
        try
        {
            // Polls up to 300 × 100 ms = 30 s for the start line, then waits 1 s more to catch an
            // early crash.
            Assert.Contains(Enumerable.Range(0, 300), _ => { Thread.Sleep(100); return File.Exists(log) && File.ReadAllText(log).Contains("запуск:"); });
            Thread.Sleep(1000);
            Assert.False(p.HasExited);
        }
        finally { if (!p.HasExited) p.Kill(); }
    }

    // Второй запуск ставит событие «показать настройки» — открывается одно окно настроек; событие выхода закрывает программу.
    // (Под Mono именованные события не видны другому процессу, поэтому здесь — внутри одного.)
    [Fact]
    public void SecondStartOpensOneSettingsWindowAndExitEventExits()
    {
        // FirstRunDone and TourDone are set so no first-run window opens and the only settings
        // form is the one from the event.
        SettingsStore.SetForSim(new AppSettings { SettingsVersion = 5, FirstRunDone = true, TourDone = true });
        var app = new TrayApp(false, false);
        bool exited = false;
        app.ThreadExit += delegate { exited = true; };
        try
        {
            // OpenExisting throws unless the named event already exists once TrayApp is
            // constructed.
            using (var show = EventWaitHandle.OpenExisting(TrayApp.ShowSettingsEventName))
            {
                // The second signal must bring up the same window, not a second one.
                show.Set(); Pump(1000);
                show.Set(); Pump(1000);
                Assert.Single(Application.OpenForms.OfType<SettingsForm>());
                // окно немодальное: «Отмена» его всё равно закрывает
                ((Button)Application.OpenForms.OfType<SettingsForm>().Single().CancelButton).PerformClick(); Pump(300);
                Assert.Empty(Application.OpenForms.OfType<SettingsForm>());
                // After the window is closed, a new signal must open a fresh one.
                show.Set(); Pump(1000);
            }
            Assert.Single(Application.OpenForms.OfType<SettingsForm>());
            using (var exit = EventWaitHandle.OpenExisting(TrayApp.ExitEventName)) exit.Set();
            Pump(1000);
            Assert.True(exited);
            Assert.Empty(Application.OpenForms.OfType<SettingsForm>());
        }
        finally { app.ExitApp(); }
    }

    // Справка из меню: второй вызов поднимает то же окно; немодальное окно закрывает его же кнопка «Закрыть» (и Esc)
    [Fact]
    public void HelpOpensOnceAndItsButtonClosesIt()
    {
        // Two calls before pumping must still leave only one help form.
        HelpForm.ShowHelp(); HelpForm.ShowHelp(); Pump(300);
        var help = Application.OpenForms.Cast<Form>().Where(f => f.Text == "KeyReverse — справка").ToList();
        Assert.Single(help);
        ((Button)help[0].CancelButton).PerformClick(); Pump(300);
        Assert.True(help[0].IsDisposed);
    }

    /// <summary>
    /// Processes window messages for ms milliseconds so handlers and form closes run on this
    /// thread. Sleeping alone would not deliver them.
    /// </summary>
    private static void Pump(int ms)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
    }
}
