using System;

namespace KeyReverse
{
    internal enum LicenseState
    {
        /// <summary>Ключ введён — всё работает без ограничений.</summary>
        Licensed,
        /// <summary>Первые 30 дней — всё работает (демо).</summary>
        Trial,
        /// <summary>С 31-го дня: только автопереключение раскладки. Ещё 30 дней.</summary>
        Limited,
        /// <summary>После 60 дней без ключа программа ничего не делает, пока ключ не введут.</summary>
        Blocked,
    }

    /// <summary>
    /// Лицензированный пробный период.
    /// <list type="bullet">
    ///   <item>0–30 дней: полная работа (демо);</item>
    ///   <item>до 60 дней: работает только авто-смена раскладки;</item>
    ///   <item>после 60 дней: программа не работает, пока не введён подписанный ключ.</item>
    /// </list>
    /// Ключ — <c>KR1-XXXXX-XXXXX-...</c>, его выдаёт продавец.
    /// Подделать нельзя: проверка — ECDSA.
    /// </summary>
    internal static class License
    {
        public const int TrialDays = 30;
        /// <summary>
        /// Limited runs from elapsed day 30 up to day 59, and Blocked starts from day 60.
        /// </summary>
        public const int LimitedDays = 30;   // с 31-го дня до этого срока — только авто-смена раскладки
        /// <summary>Ссылка на покупку. Пока пусто — кнопки «Купить» нет, ключ приходит вручную.</summary>
        public const string BuyUrl = "";

        private const string RegKey = @"Software\KeyReverse";
        private static readonly object _lock = new object();
        private static LicenseState _state;
        private static int _daysLeft;
        private static LicenseKey.Info _info;
        private static string _checkedKey;
        private static DateTime _checkedAt = DateTime.MinValue;

        /// <summary>Тест: подменить «сегодня», не трогая системные часы.</summary>
        [ThreadStatic] public static DateTime? NowOverride;

        // ---------- состояние ----------
        public static LicenseState State { get { Refresh(); return _state; } }
        public static int DaysLeft { get { Refresh(); return _daysLeft; } }
        public static LicenseKey.Info Owner { get { Refresh(); return _info; } }

        public static bool FullFeatures { get { var s = State; return s == LicenseState.Licensed || s == LicenseState.Trial; } }
        public static bool IsBlocked { get { return State == LicenseState.Blocked; } }

        private static void Refresh()
        {
            string key = SettingsStore.Current.LicenseKey ?? "";
            // Краткий кэш: не трогать реестр и не проверять ключ при каждом обращении.
            var now0 = DateTime.Now;
            // A cached result is reused for up to 60 seconds while the key stays the same. Setting
            // _checkedAt to MinValue forces a new check.
            if (key == _checkedKey && (now0 - _checkedAt).TotalSeconds < 60 && _checkedAt != DateTime.MinValue) return;
            lock (_lock)
            {
                _checkedKey = key; _checkedAt = now0;
                _info = key.Length > 0 ? LicenseKey.Verify(key) : null;
                // Both TrialStart and Today may write to the settings and the registry during this
                // step.
                _state = Compute(_info != null, TrialStart(), Today(), out _daysLeft);
            }
        }

        /// <summary>Сбросить кэш — после смены даты или ключа (тест и диалог ключа).</summary>
        public static void Invalidate()
        {
            lock (_lock) { _checkedAt = DateTime.MinValue; }
        }

        /// <summary>Чистая логика окна — для тестов.</summary>
        public static LicenseState Compute(bool licensed, DateTime start, DateTime today, out int daysLeft)
        {
            daysLeft = 0;
            if (licensed) return LicenseState.Licensed;
            // If the start date is in the future, elapsed is held at 0 rather than a negative
            // value. For example, elapsed 29 gives Trial with 1 day left, and elapsed 30 gives
            // Limited with 30 days left.
            int elapsed = Math.Max(0, (int)(today.Date - start.Date).TotalDays);
            if (elapsed < TrialDays) { daysLeft = TrialDays - elapsed; return LicenseState.Trial; }
            if (elapsed < TrialDays + LimitedDays) { daysLeft = TrialDays + LimitedDays - elapsed; return LicenseState.Limited; }
            return LicenseState.Blocked;
        }

        /// <summary>Ввести ключ. null — не подошёл; иначе сведения о владельце.</summary>
        public static LicenseKey.Info Activate(string key)
        {
            var info = LicenseKey.Verify(key);
            if (info == null) return null;
            // The key is saved trimmed. The cache is cleared so the next State read reflects it at
            // once.
            SettingsStore.Current.LicenseKey = key.Trim();
            SettingsStore.Save();
            Invalidate();
            Diag.Write("лицензия: ключ принят");
            return info;
        }

        /// <summary>Короткая строка о состоянии — для меню и окна.</summary>
        public static string StatusText()
        {
            switch (State)
            {
                case LicenseState.Licensed:
                    return "Лицензия: " + Owner.Name;
                case LicenseState.Trial:
                    return "Пробный период: осталось " + Days(DaysLeft) + ". Потом без ключа будет работать только смена раскладки.";
                case LicenseState.Limited:
                    return "Пробный период закончился. Работает только смена раскладки. Через " + Days(DaysLeft) + " программа перестанет работать без ключа.";
                default:
                    return "Пробный период закончился. Программа не работает, пока не введён ключ.";
            }
        }

        public static string Days(int n)
        {
            // русское склонение: 1 день, 2 дня, 5 дней
            int m10 = n % 10, m100 = n % 100;
            // The Russian word for "day" changes with the number: 21 gives "день", 23 gives "дня",
            // and 11 to 14 always give "дней".
            string w = (m10 == 1 && m100 != 11) ? "день" : (m10 >= 2 && m10 <= 4 && (m100 < 12 || m100 > 14)) ? "дня" : "дней";
            return n + " " + w;
        }

        // ---------- дата и защита от перевода часов назад ----------
        /// <summary>Сегодня, но не раньше последней виденной даты: если часы назад — считаем по самой поздней дате.</summary>
        private static DateTime Today()
        {
            var n = (NowOverride ?? DateTime.Now).Date;
            if (NowOverride.HasValue) return n;     // тест: не трогать сохранённую дату
            var last = ReadDate("LastSeen");
            // The latest date ever seen is returned, so setting the clock back does not lengthen
            // the trial. LastSeen only ever moves forward.
            if (last > n) return last;             // часы перевели назад
            if (last < n) WriteDate("LastSeen", n);
            return n;
        }

        /// <summary>Дата начала — та, которая <b>раньше</b> (ни часы, ни реестр её не сдвинут вперёд).</summary>
        private static DateTime TrialStart()
        {
            var s = SettingsStore.Current;
            var fromSettings = s.TrialStart > 0 ? new DateTime(s.TrialStart).Date : DateTime.MaxValue;
            var fromRegistry = ReadDate("TrialStart");
            // A missing registry value reads as MinValue. Treating it as MaxValue here keeps it
            // from winning the "earlier date" choice.
            if (fromRegistry == DateTime.MinValue) fromRegistry = DateTime.MaxValue;
            var start = fromSettings < fromRegistry ? fromSettings : fromRegistry;
            // When neither store has a date, the first run starts the trial today.
            if (start == DateTime.MaxValue) start = (NowOverride ?? DateTime.Now).Date;
            if (!NowOverride.HasValue)
            {
                // Both stores are set to the earlier date, so deleting one of them does not reset
                // the trial.
                if (s.TrialStart != start.Ticks) { s.TrialStart = start.Ticks; SettingsStore.Save(); }
                if (fromRegistry != start) WriteDate("TrialStart", start);
            }
            return start;
        }

        private static DateTime ReadDate(string name)
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegKey))
                {
                    var v = k == null ? null : k.GetValue(name);
                    if (v != null)
                    {
                        long ticks;
                        // The value is stored as ticks in a string. Anything unreadable or out of
                        // range counts as missing.
                        if (long.TryParse(v.ToString(), out ticks) && ticks > 0 && ticks < DateTime.MaxValue.Ticks)
                            return new DateTime(ticks).Date;
                    }
                }
            }
            catch { }
            return DateTime.MinValue;
        }

        private static void WriteDate(string name, DateTime d)
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegKey))
                    k.SetValue(name, d.Date.Ticks.ToString());
            }
            catch { }
        }
    }
}
