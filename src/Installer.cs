using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace KeyReverse
{
    /// <summary>
    /// Установка, обновление и удаление. Папка по умолчанию — своя у пользователя (LocalAppData\Programs\KeyReverse),
    /// запись только в HKCU: прав администратора не нужно, поэтому без UAC, без запрета записи в папку и без
    /// SHA256.txt (их обещает журнал изменений от 10 октября; здесь — самый простой рабочий вариант).
    /// Копируются exe (словари и данные встроены), его .config и библиотеки, на которые он ссылается.
    /// Папка установки записана в HKCU\Software\KeyReverse\InstallDir; там же License держит TrialStart/LastSeen,
    /// поэтому удаление стирает только своё значение, а не раздел.
    /// </summary>
    internal static class Installer
    {
        private const string ExeName = "KeyReverse.exe";
        private const string RegKey = @"Software\KeyReverse";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\KeyReverse";
        private const string MutexName = "KeyReverse.SingleInstance";

        private static string ExeDir { get { return Path.GetDirectoryName(SettingsStore.ExePath); } }

        private static string DefaultDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "KeyReverse"); }
        }

        /// <summary>
        /// /copyto: копирование в папку; код выхода 0 или 1. Install зовёт то же копирование прямо в своём процессе:
        /// повышать права не нужно, а заменяемый файл — не свой exe, а exe установленной копии, которую просят закрыться.
        /// </summary>
        public static int HelperCopyTo(string dir)
        {
            return CopyFiles(dir) == null ? 0 : 1;
        }

        /// <summary>
        /// update: обновление поверх установленной копии — работающую копию сначала просят закрыться, автозапуск не трогается.
        /// Без update автозапуск включается, если попросили.
        /// </summary>
        public static bool Install(string dir, bool autostart, bool update, out string error)
        {
            error = null;
            try
            {
                if (string.IsNullOrWhiteSpace(dir)) { error = "Не указана папка установки."; return false; }
                dir = Path.GetFullPath(dir);
                if (update) AskRunningInstanceToExit();
                error = CopyFiles(dir);
                if (error != null) return false;
                string exe = Path.Combine(dir, ExeName);
                using (var k = Registry.CurrentUser.CreateSubKey(RegKey))
                    k.SetValue("InstallDir", dir);
                // «Программы и компоненты»: удаление зовёт режим /uninstall (/silent — без вопросов)
                using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    k.SetValue("DisplayName", "KeyReverse");
                    k.SetValue("DisplayVersion", BuildText());
                    k.SetValue("UninstallString", "\"" + exe + "\" /uninstall");
                    k.SetValue("QuietUninstallString", "\"" + exe + "\" /uninstall /silent");
                }
                if (autostart && !update) Autostart.Set(true, exe);
                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }

        // null — скопировано, иначе причина
        private static string CopyFiles(string dir)
        {
            try
            {
                dir = Path.GetFullPath(dir);
                Directory.CreateDirectory(dir);
                if (Same(dir, ExeDir)) return null;       // запущена сама установленная копия
                string src = SettingsStore.ExePath, dst = Path.Combine(dir, ExeName);
                for (int i = 0; ; i++)
                {
                    try
                    {
                        File.Copy(src, dst, true);
                        if (File.Exists(src + ".config")) File.Copy(src + ".config", dst + ".config", true);
                        foreach (string f in Libraries(src)) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)), true);
                        return null;
                    }
                    catch (IOException) when (i < 20)
                    {
                        Thread.Sleep(250);                 // закрывающаяся копия ещё держит файл
                    }
                }
            }
            catch (Exception e)
            {
                return "Не удалось скопировать программу в " + dir + ": " + e.Message;
            }
        }

        // Библиотеки, без которых программа не работает (проверка орфографии и её зависимости), — те, на которые
        // она ссылается и которые лежат рядом с ней; вне Windows ещё и заменители Windows (stubs/).
        private static IEnumerable<string> Libraries(string exe)
        {
            string dir = Path.GetDirectoryName(exe);
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var todo = new Stack<string>(new[] { exe });
            while (todo.Count > 0)
                foreach (var n in Assembly.ReflectionOnlyLoadFrom(todo.Pop()).GetReferencedAssemblies())
                {
                    string f = Path.Combine(dir, n.Name + ".dll");
                    if (File.Exists(f) && found.Add(f)) todo.Push(f);
                }
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                foreach (string f in new[] { "libuser32.dll.so", "WinHost.exe" })
                    if (File.Exists(Path.Combine(dir, f))) found.Add(Path.Combine(dir, f));
            return found;
        }

        public static bool UpdateInstalled(out string exe, out string error)
        {
            exe = null;
            string dir = InstallDir();
            if (dir == null || !File.Exists(Path.Combine(dir, ExeName)))
            {
                error = "Установленная копия не найдена.";
                return false;
            }
            if (!Install(dir, false, true, out error)) return false;
            exe = Path.Combine(dir, ExeName);
            return true;
        }

        /// <summary>Exe установленной копии, если её сборка старше этой; null, если запущена она сама или её нет.</summary>
        public static string OlderInstalledCopy()
        {
            if (IsRunningFromInstall()) return null;
            string dir = InstallDir();
            if (dir == null) return null;
            string exe = Path.Combine(dir, ExeName);
            if (!File.Exists(exe)) return null;
            return Stamp(exe) < Stamp(SettingsStore.ExePath) ? exe : null;
        }

        public static bool IsRunningFromInstall()
        {
            string dir = InstallDir();
            return dir != null && Same(dir, ExeDir);
        }

        /// <summary>Просит работающую копию закрыться и ждёт до 5 с, пока не исчезнет её мьютекс. Нет копии — сразу выход.</summary>
        public static void AskRunningInstanceToExit()
        {
            try
            {
                if (!EventWaitHandle.TryOpenExisting(TrayApp.ExitEventName, out var ev)) return;
                using (ev) ev.Set();
                var until = DateTime.UtcNow.AddSeconds(5);
                while (DateTime.UtcNow < until && Mutex.TryOpenExisting(MutexName, out var m))
                {
                    m.Dispose();
                    Thread.Sleep(200);
                }
            }
            catch { }
        }

        /// <summary>Автозапуск, регистрация и папка программы; данные — только если попросили. TrialStart/LastSeen остаются.</summary>
        public static void Uninstall(bool removeData)
        {
            string dir = InstallDir();
            bool fromInstall = IsRunningFromInstall();
            string data = SettingsStore.DataDir;
            Autostart.Set(false, null);
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RegKey, true))
                    if (k != null) k.DeleteValue("InstallDir", false);
            }
            catch { }
            // у переносной копии данные лежат рядом с exe: эту папку как «данные» не стираем
            if (removeData && !SettingsStore.IsPortable)
                try { Directory.Delete(data, true); } catch { }

            // проверка пути: только записанная папка, где лежит KeyReverse.exe, и не папка данных
            if (dir == null || !File.Exists(Path.Combine(dir, ExeName)) || Same(dir, data)) return;
            if (!fromInstall)
            {
                try { Directory.Delete(dir, true); } catch { }
                return;
            }
            // Удаляют из самой установленной копии («Программы и компоненты»): свой exe занят, пока процесс жив.
            // В Windows папку стирает скрытый cmd после паузы, когда процесс уже вышел; под Mono открытые файлы
            // удалять можно, но папку стираем лишь при выходе, чтобы не выдернуть её из-под работающей среды.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try
                {
                    Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 4 127.0.0.1 >nul & rmdir /s /q \"" + dir + "\"")
                    {
                        CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden,
                        WorkingDirectory = Path.GetTempPath()
                    });
                }
                catch { }
            }
            else
                AppDomain.CurrentDomain.ProcessExit += delegate { try { Directory.Delete(dir, true); } catch { } };
        }

        /// <summary>
        /// Окно установки. OK и newExe — установлено; Ignore — «Запустить без установки» (только при первом запуске);
        /// Cancel — отмена.
        /// </summary>
        public static DialogResult ShowInstallDialog(bool firstRun, out string newExe)
        {
            string installed = null;
            using (var f = new Form
            {
                Text = "Установка KeyReverse", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                StartPosition = FormStartPosition.CenterScreen, ClientSize = new System.Drawing.Size(560, 190), ShowInTaskbar = firstRun
            })
            {
                f.Controls.Add(new Label
                {
                    Left = 14, Top = 12, Width = 530, Height = 40,
                    Text = "Программа скопируется в папку ниже и будет запускаться оттуда. Настройки и данные хранятся отдельно и при обновлении сохраняются."
                });
                var path = new TextBox { Left = 14, Top = 58, Width = 420, Text = InstallDir() ?? DefaultDir };
                var browse = new Button { Left = 444, Top = 56, Width = 100, Height = 26, Text = "Обзор…" };
                browse.Click += delegate
                {
                    using (var d = new FolderBrowserDialog { SelectedPath = path.Text })
                        if (d.ShowDialog(f) == DialogResult.OK) path.Text = Path.Combine(d.SelectedPath, "KeyReverse");
                };
                var auto = new CheckBox { Left = 14, Top = 94, Width = 400, Text = "Запускать вместе с Windows", Checked = true };
                var ok = new Button { Left = 14, Top = 146, Width = 130, Height = 30, Text = "Установить" };
                var run = new Button { Left = 154, Top = 146, Width = 200, Height = 30, Text = "Запустить без установки", DialogResult = DialogResult.Ignore, Visible = firstRun };
                var cancel = new Button { Left = 444, Top = 146, Width = 100, Height = 30, Text = "Отмена", DialogResult = DialogResult.Cancel };
                ok.Click += delegate
                {
                    // при ошибке окно остаётся открытым
                    if (Install(path.Text, auto.Checked, false, out var err))
                    {
                        installed = Path.Combine(Path.GetFullPath(path.Text), ExeName);
                        f.DialogResult = DialogResult.OK;
                    }
                    else MessageBox.Show(f, "Не удалось установить:\n" + err, "KeyReverse", MessageBoxButtons.OK, MessageBoxIcon.Error);
                };
                f.Controls.AddRange(new Control[] { path, browse, auto, ok, run, cancel });
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                var r = f.ShowDialog();
                newExe = r == DialogResult.OK ? installed : null;
                return r;
            }
        }

        /// <summary>«версия 1.0.0, сборка 2612140637 (14.12.2026 06:37 UTC)»: номер сборки — дата и время сборки по Гринвичу.</summary>
        public static string BuildText()
        {
            string pv = ProductVersion(SettingsStore.ExePath);
            int plus = pv.IndexOf('+');
            string version = plus < 0 ? pv : pv.Substring(0, plus);
            long stamp = Stamp(SettingsStore.ExePath);
            string text = "версия " + (version.Length > 0 ? version : "?") + ", сборка " + stamp;
            if (DateTime.TryParseExact(stamp.ToString(), "yyMMddHHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var at))
                text += " (" + at.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) + " UTC)";
            return text;
        }

        // Номер сборки из ProductVersion («версия+ггММддЧЧмм», KeyReverse.csproj): читается без загрузки сборки; нет — 0
        private static long Stamp(string exe)
        {
            string pv = ProductVersion(exe);
            int plus = pv.IndexOf('+');
            return plus >= 0 && long.TryParse(pv.Substring(plus + 1), out var n) ? n : 0;
        }

        private static string ProductVersion(string exe)
        {
            try { return FileVersionInfo.GetVersionInfo(exe).ProductVersion ?? ""; }
            catch { return ""; }
        }

        private static string InstallDir()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RegKey))
                    return k?.GetValue("InstallDir") as string;
            }
            catch { return null; }
        }

        private static bool Same(string a, string b)
        {
            try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }                     // испорченный путь в реестре
        }
    }
}
