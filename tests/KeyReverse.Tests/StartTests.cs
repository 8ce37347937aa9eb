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
    private static readonly DateTime Start = new DateTime(2001, 1, 1);

    public StartTests()
    {
        File.WriteAllText(Path.Combine(Dir, "portable.flag"), "");
    }

    [Fact]
    public void HistoryKeepsNewestFirstWithoutRepeatsTrimsAndRestoresEncrypted()
    {
        SettingsStore.SetForSim(new AppSettings { ClipboardMax = 3, ClipboardPersist = true });
        var h = new ClipHistory();
        h.Clear();
        foreach (var t in new[] { "one", "two", "  ", "three\r\n", "four", "three" }) h.Push(t);
        h.SaveNow();
        Assert.Equal(new[] { "three", "four", "two" }, h.Items.Select(c => c.Text));
        Assert.DoesNotContain("four", File.ReadAllText(Path.Combine(SettingsStore.DataDir, "clips.dat")));
        Assert.Equal(new[] { "three", "four", "two" }, new ClipHistory().Items.Select(c => c.Text));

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
        License.NowOverride = Start.AddDays(state == "Trial" ? 1 : 90);
        License.Invalidate();
        var app = new TrayApp(false, false);
        try
        {
            app.RefreshIcon();
            Assert.Equal(state, License.State.ToString());
            var st = state == "Trial" ? TrayState.Working : TrayState.Off;
            Assert.Equal(st, app.State());
            Assert.Same(Branding.TrayIcon(Lang.En, st), app.Tray.Icon);
            var open = new[] { "Настройки…", "Лицензия…", "Справка…", "Выход" };
            foreach (var it in app.Tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Where(i => i.Text != License.StatusText()))
                Assert.True(it.Enabled == (state == "Trial" || open.Contains(it.Text)), it.Text);
        }
        finally
        {
            app.ExitApp();
            app.ExitApp();
            License.NowOverride = null;
            License.Invalidate();
        }
    }

    // Программа как процесс: запускается, второй запуск открывает её настройки, выходит по просьбе установщика.
    [Fact]
    public void StartsSecondStartOpensSettingsExitsWhenAsked()
    {
        SettingsStore.SetForSim(new AppSettings { FirstRunDone = true, TourDone = true });
        SettingsStore.Save();
        string log = Path.Combine(Diag.LogDir, "keyreverse.log");
        File.Delete(log);
        Func<Process> run = () => Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "KeyReverse.exe") + "\"") { UseShellExecute = false });
        Func<string, bool> logged = w => Enumerable.Range(0, 300).Any(_ => { Thread.Sleep(100); return File.Exists(log) && File.ReadAllText(log).Contains(w); });
        Process first = run(), second = null;
        try
        {
            Assert.True(logged("запуск:"));
            Assert.False(first.HasExited);
            second = run();
            Assert.True(second.WaitForExit(30000));
            Assert.Equal(0, second.ExitCode);
            Assert.True(logged("окно настроек"));
            Installer.AskRunningInstanceToExit();
            Assert.True(first.WaitForExit(10000));
        }
        finally
        {
            foreach (var p in new[] { first, second })
                if (p != null && !p.HasExited) p.Kill();
        }
    }
}
