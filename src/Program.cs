using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace KeyReverse;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Only the first argument is the mode. Flags such as /norun or /silent are matched
        // anywhere with Contains.
        string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        // Служебные режимы (самопроверка, снимки, симуляция) доступны только при KR_DIAG=1; иначе сразу выход с кодом 2.
        if (Environment.GetEnvironmentVariable("KR_DIAG") != "1" &&
            mode is "/selftest" or "/dragtest" or "/replay" or "/valid" or "/evaltypos" or "/ctxeval" or "/hintshots" or "/uishots" or "/iconshots" or "/sim")
            return 2;
        // Режимы, решающие о словах, — как движок: только при полной лицензии, иначе её строка и выход с кодом 2.
        if (mode is "/selftest" or "/replay" or "/valid" or "/evaltypos" or "/ctxeval" && !License.FullFeatures)
        { Console.Error.WriteLine(License.StatusText()); return 2; }
        // Симуляция и самопроверки идут до проверки единственной копии: работающей копии они не мешают.
        if (mode == "/sim" && args.Length > 2)
        {
            Application.EnableVisualStyles();
            return SimRunner.Run(args[1], args[2]);
        }
        if (mode == "/selftest")
            return SelfTest.Run(args.Length > 1 ? args[1] : null);
        if (mode == "/dragtest" && args.Length > 1)
        {
            Application.EnableVisualStyles();
            return SelfTest.DragTest(args[1]);
        }
        if (mode == "/replay" && args.Length > 2)
            return SelfTest.Replay(args[1], args[2]);
        if (mode == "/valid" && args.Length > 2)
            return SelfTest.ValidList(args[1], args[2]);
        if (mode == "/hintshots" && args.Length > 1)
        {
            Application.EnableVisualStyles();
            return SelfTest.HintShots(args[1]);
        }
        if (mode == "/ctxeval" && args.Length > 4)
            return SelfTest.CtxEval(args[1], args[2], args[3], args[4]);
        if (mode == "/evaltypos" && args.Length > 1)
        {
            // /evaltypos <каталог> [off [дубль [позиция]]]: off — оценка опечаток без знания набранного;
            // дубль и позиция переопределяют штрафы дубля и позиционного веса
            if (args.Length > 3 && double.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var dup))
                SpellService.DupCost = dup;
            if (args.Length > 4 && double.TryParse(args[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var pos))
                SpellService.PosWeight = pos;
            return SelfTest.EvalTypos(args[1], args.Length > 2 && args[2].ToLowerInvariant() == "off");
        }

        // Must be called before any window is created in this process, including the MessageBoxes
        // below.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        if (mode == "/uishots" && args.Length > 1)
        {
            return SelfTest.UiShots(args[1]);
        }
        if (mode == "/iconshots" && args.Length > 1)
            return Branding.Shots(args[1]);
        if (mode == "/copyto" && args.Length > 1)        // служебно: установщик копирует и обновляет программу через скрытого помощника
            return Installer.HelperCopyTo(args[1]);
        if (mode == "/install" && args.Length > 1)
        {
            // The third argument and ierr go unused here. The exit code alone reports success: 0
            // or 1.
            bool ok = Installer.Install(args[1], !args.Contains("/noautostart"), false, out var ierr);
            if (ok && !args.Contains("/norun"))
                try { System.Diagnostics.Process.Start(Path.Combine(args[1], "KeyReverse.exe")); } catch { }
            return ok ? 0 : 1;
        }
        if (mode == "/update")
        {
            bool ok = Installer.UpdateInstalled(out var exe, out var err);
            if (ok && !args.Contains("/norun"))
                try { System.Diagnostics.Process.Start(exe); } catch { }
            return ok ? 0 : 1;
        }
        // Удаление без вопросов (/uninstall /silent): данные остаются, запущенную копию просят закрыться.
        if (mode == "/uninstall" && args.Contains("/silent"))
        {
            // The running copy is asked to exit first, so its files are not locked during removal.
            Installer.AskRunningInstanceToExit();
            Installer.Uninstall(false);
            return 0;
        }
        if (mode == "/uninstall")
        {
            var r = MessageBox.Show("Удалить KeyReverse?\n\nДа — удалить вместе с настройками и историей.\nНет — удалить, но оставить данные.",
                "Удаление KeyReverse", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (r == DialogResult.Cancel) return 0;
            Installer.AskRunningInstanceToExit();
            Installer.Uninstall(r == DialogResult.Yes);
            return 0;
        }

        // Найдена установленная копия старее этой — предложить обновить её.
        if (Installer.OlderInstalledCopy() is { } older)
        {
            var r = MessageBox.Show($"Найдена установленная копия KeyReverse более старой версии.\n\n" +
                $"Обновить её этой версией? Настройки и всё, чему программа научилась, сохранятся. " +
                $"Удалять и устанавливать заново не нужно.\n\n" +
                $"Да — обновить и запустить.\nНет — запустить как есть, без обновления.",
                "KeyReverse — обновление", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (r == DialogResult.Cancel) return 0;
            if (r == DialogResult.Yes)
            {
                if (Installer.UpdateInstalled(out var exe, out var err))
                {
                    try { System.Diagnostics.Process.Start(exe); } catch { }
                    return 0;
                }
                MessageBox.Show("Не удалось обновить:\n" + err, "KeyReverse", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // The mutex is held for the whole Main through using, so the running copy keeps ownership
        // until Application.Run returns.
        using var mutex = new Mutex(true, "KeyReverse.SingleInstance", out bool firstInstance);
        // Второй запуск сообщений не выводит: просит уже работающую копию показать своё окно.
        if (!firstInstance)
        {
            try
            {
                // The named event is only opened, never created, here. If no copy has created it
                // yet, this does nothing and exits quietly.
                if (EventWaitHandle.TryOpenExisting(TrayApp.ShowSettingsEventName, out var showSettings))
                {
                    showSettings.Set();
                    showSettings.Dispose();
                }
            }
            catch { }
            return 0;
        }

        // Первый запуск не из установленной папки и не в портативном режиме: предложить установку.
        bool newInstall = !SettingsStore.SettingsFileExists;
        bool openSettings = false;
        if (!SettingsStore.SettingsFileExists && !SettingsStore.IsPortable && !Installer.IsRunningFromInstall())
        {
            var r = Installer.ShowInstallDialog(firstRun: true, out var newExe);
            if (r == DialogResult.OK && newExe != null)
            {
                try { System.Diagnostics.Process.Start(newExe); } catch { }   // запускается установленная копия вместо этой
                return 0;
            }
            if (r == DialogResult.Cancel) return 0;
            // The user chose to run without installing, so the tray app is asked to open the
            // settings. The tour overrides this below.
            openSettings = true;
        }

        var s = SettingsStore.Current;
        if (newInstall) s.ApplyNewInstallDefaults();
        if (!s.FirstRunDone || newInstall)
        {
            s.FirstRunDone = true;
            SettingsStore.Save();
        }

        bool runTour = newInstall && !s.TourDone;
        // An empty handler suppresses the default WinForms error dialog for unhandled UI-thread
        // exceptions.
        Application.ThreadException += (_, _) => { };
        Application.Run(new TrayApp(openSettings && !runTour, runTour));
        return 0;
    }
}
