using System;
using System.IO;
using System.Web.Script.Serialization;

namespace KeyReverse
{
    /// <summary>
    /// Где лежат данные и как читаются и пишутся настройки (settings.json, обычный JSON).
    /// Данные — рядом с exe, если там лежит portable.flag, иначе в папке пользователя: так их
    /// делят скачанная и установленная копии и они переживают обновление.
    /// Загрузка не пишет в Diag: Diag сам читает Current.
    /// </summary>
    internal static class SettingsStore
    {
        private const string FileName = "settings.json";
        private static readonly object Lock = new object();
        private static AppSettings _current;

        private static string ExeDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        public static string ExePath { get { return typeof(SettingsStore).Assembly.Location; } }

        public static bool IsPortable { get { return File.Exists(Path.Combine(ExeDir, "portable.flag")); } }

        public static string DataDir
        {
            get
            {
                string d = IsPortable ? ExeDir
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KeyReverse");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        private static string FilePath { get { return Path.Combine(DataDir, FileName); } }

        public static bool SettingsFileExists { get { return File.Exists(FilePath); } }

        public static AppSettings Current
        {
            get
            {
                var s = _current;
                if (s != null) return s;
                lock (Lock) return _current ??= Load();
            }
        }

        private static AppSettings Load()
        {
            string path = FilePath;
            if (!File.Exists(path)) return new AppSettings { SettingsVersion = AppSettings.CurrentVersion };
            try
            {
                var s = Parse(File.ReadAllText(path));
                bool old = s.SettingsVersion < AppSettings.CurrentVersion;
                s.Normalize();
                if (old) Write(s);
                return s;
            }
            catch
            {
                // испорченный файл откладывается в сторону, программа начинает с чистых настроек
                try { File.Copy(path, path + ".bad", true); } catch { }
                var s = new AppSettings();
                s.Normalize();
                return s;
            }
        }

        private static AppSettings Parse(string json)
        {
            var j = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return string.IsNullOrWhiteSpace(json) ? new AppSettings() : j.Deserialize<AppSettings>(json) ?? new AppSettings();
        }

        /// <summary>Записывает Current целиком (через .tmp); можно звать из любого потока.</summary>
        public static void Save()
        {
            Write(Current);
        }

        private static void Write(AppSettings s)
        {
            lock (Lock)
            {
                try
                {
                    string path = FilePath, tmp = path + ".tmp";
                    File.WriteAllText(tmp, new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(s));
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(tmp, path);
                }
                catch { /* диск занят или только для чтения: настройки остаются в памяти */ }
            }
        }

        /// <summary>Настройки случая /sim: как при загрузке файла, но без диска.</summary>
        public static AppSettings ParseForSim(string json)
        {
            var s = Parse(json);
            s.Normalize();
            return s;
        }

        /// <summary>Именно этот объект становится Current: случай проверяет выученное на нём.</summary>
        public static void SetForSim(AppSettings s)
        {
            lock (Lock) _current = s;
        }
    }
}
