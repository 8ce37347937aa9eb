using System.Collections.Generic;
using System.Windows.Forms;

namespace KeyReverse
{
    /// <summary>Автозамена (сокращение → текст) или выученная пара «до→после».</summary>
    internal sealed class Snippet
    {
        public string Trigger { get; set; }
        public string Text { get; set; }   // может содержать {date}, {time}, {datetime} и переносы строк
    }

    /// <summary>Сочетание клавиш. Не меняется после создания: SettingsForm раздаёт одни и те же значения по умолчанию.</summary>
    internal sealed class Hotkey
    {
        public int Vk { get; set; }
        public bool Ctrl { get; set; }
        public bool Alt { get; set; }
        public bool Shift { get; set; }
        public bool Win { get; set; }

        public Hotkey() { }
        public Hotkey(int vk, bool ctrl, bool alt, bool shift, bool win)
        {
            Vk = vk; Ctrl = ctrl; Alt = alt; Shift = shift; Win = win;
        }

        /// <summary>Как в окне настроек: «Pause», «Shift+Pause», «Ctrl+Alt+V», «Ctrl+Break», «Scroll Lock».</summary>
        public override string ToString()
        {
            if (Vk == 0) return "";
            var k = (Keys)Vk;
            string name = k == Keys.Cancel ? "Break" : k == Keys.Scroll ? "Scroll Lock" : k == Keys.Capital ? "Caps Lock"
                : k == Keys.Return ? "Enter" : k >= Keys.D0 && k <= Keys.D9 ? ((char)Vk).ToString() : k.ToString();
            return (Ctrl ? "Ctrl+" : "") + (Alt ? "Alt+" : "") + (Shift ? "Shift+" : "") + (Win ? "Win+" : "") + name;
        }
    }

    /// <summary>
    /// Настройки. Хранятся в JSON (SettingsStore), имена свойств — ключи файла и случаев /sim: не переименовывать.
    /// Значения здесь — для ключей, которых нет в файле; новая установка получает ApplyNewInstallDefaults.
    /// </summary>
    internal sealed class AppSettings
    {
        public const int CurrentVersion = 5;
        public int SettingsVersion { get; set; }

        // --- основное ---
        public bool Enabled { get; set; } = true;
        public bool AutoSwitch { get; set; } = true;
        public int CorrectionMode { get; set; }                  // 0 только раскладка, 1 обычное, 2 смелое
        public bool SpellEnabled { get; set; } = true;           // прежние флаги, их читает Ranker; ставит ApplyMode
        public bool SpellAutoFix { get; set; }
        public int DoubtfulMode { get; set; }                    // 0 подсказка под словом, 1 исправить, 2 оставить
        public int LearnMode { get; set; } = (int)Learn.Ask;
        public bool FixCapsLock { get; set; } = true;
        public bool FixTwoCapitals { get; set; } = true;
        public bool CapitalizeSentences { get; set; }
        public bool OrgNames { get; set; } = true;
        public bool ProperNames { get; set; } = true;
        public int UserGender { get; set; }                      // 0 определять, 1 мужской, 2 женский, 3 не исправлять
        public int GenderMaleSeen { get; set; }
        public int GenderFemaleSeen { get; set; }
        public bool AutoLearnWords { get; set; } = true;
        public bool SoundOnSwitch { get; set; }
        public int SoundTheme { get; set; }
        public bool CapsLockSwitchesLayout { get; set; }
        public int MinWordLength { get; set; } = 4;

        // --- меню и клавиши ---
        public bool SelectionMenu { get; set; } = true;
        public bool DoubleBackspaceSelects { get; set; }
        public bool DoubleShiftConverts { get; set; } = true;
        public List<string> MenuOrder { get; set; } = new List<string>();
        public List<string> MenuHidden { get; set; } = new List<string>();
        // те же значения, что SettingsForm.HotkeyDefs
        public Hotkey HkConvertWord { get; set; } = new Hotkey((int)Keys.Pause, false, false, false, false);
        public Hotkey HkConvertSelection { get; set; } = new Hotkey((int)Keys.Pause, false, false, true, false);
        public Hotkey HkCase { get; set; } = new Hotkey((int)Keys.Cancel, true, false, false, false);
        public Hotkey HkTranslit { get; set; } = new Hotkey((int)Keys.Pause, false, true, false, false);
        public Hotkey HkSpell { get; set; } = new Hotkey((int)Keys.Cancel, true, false, true, false);
        public Hotkey HkClipboard { get; set; } = new Hotkey((int)Keys.V, true, true, false, false);
        public Hotkey HkPastePlain { get; set; } = new Hotkey((int)Keys.V, true, false, true, false);
        public Hotkey HkSilence { get; set; } = new Hotkey((int)Keys.Scroll, false, false, false, false);
        public Hotkey HkSwitchLayout { get; set; }
        public Hotkey HkToggleAuto { get; set; }

        // --- слова ---
        public List<string> UserWords { get; set; } = new List<string>();
        public List<string> LearnedKeep { get; set; } = new List<string>();
        public List<string> LearnedNoTypo { get; set; } = new List<string>();
        public List<string> LearnedConvert { get; set; } = new List<string>();   // «En:jr» — раскладка, в которой набрано
        public List<Snippet> LearnedFixes { get; set; } = new List<Snippet>();
        public bool SnippetsEnabled { get; set; } = true;
        public List<Snippet> Snippets { get; set; } = new List<Snippet>();

        // --- буфер обмена ---
        public bool ClipboardEnabled { get; set; } = true;
        public int ClipboardMax { get; set; } = 50;
        public bool ClipboardPersist { get; set; } = true;

        // --- где не вмешиваться ---
        public bool SkipFullscreen { get; set; } = true;
        public List<string> Exclusions { get; set; } = new List<string>();
        public bool PasswordGuardEnabled { get; set; } = true;
        public List<string> PasswordTitleWords { get; set; } = new List<string>
            { "вход", "войти", "пароль", "авторизация", "login", "log in", "sign in", "password" };

        // --- журнал ---
        public bool LogEnabled { get; set; } = true;
        public bool LogWords { get; set; }
        public bool LogVerbose { get; set; }
        public int LogKeepDays { get; set; } = 7;
        public int LogMaxMb { get; set; } = 20;

        // --- улучшатель текста, лицензия, первый запуск ---
        public bool ImproverEnabled { get; set; }
        public string ImproverProvider { get; set; }
        public string LicenseKey { get; set; }
        public long TrialStart { get; set; }                     // ticks; 0 — не задан
        public bool FirstRunDone { get; set; }
        public bool TourDone { get; set; }

        /// <summary>«Исправление опечаток» — три положения поверх прежних флагов SpellEnabled/SpellAutoFix.</summary>
        public void ApplyMode(int mode)
        {
            CorrectionMode = mode < 0 ? 0 : mode > 2 ? 2 : mode;
            SpellEnabled = true;
            SpellAutoFix = CorrectionMode >= 1;
        }

        /// <summary>Новая установка сразу исправляет опечатки в полную силу, а в сомнении показывает варианты.</summary>
        public void ApplyNewInstallDefaults()
        {
            ApplyMode(2);
            DoubtfulMode = 0;
            SettingsVersion = CurrentVersion;
        }

        /// <summary>После чтения: пустые списки вместо null; файл старше версии 5 обновляется.</summary>
        internal void Normalize()
        {
            MenuOrder ??= new List<string>(); MenuHidden ??= new List<string>();
            UserWords ??= new List<string>(); LearnedKeep ??= new List<string>();
            LearnedNoTypo ??= new List<string>(); LearnedConvert ??= new List<string>();
            LearnedFixes ??= new List<Snippet>(); Snippets ??= new List<Snippet>();
            Exclusions ??= new List<string>(); PasswordTitleWords ??= new List<string>();
            if (SettingsVersion >= CurrentVersion) return;
            // Прежние файлы: опечатки задавались двумя флагами; двойной Backspace больше не выделяет
            // слово; программа больше не запоминает сама, а спрашивает.
            ApplyMode(CorrectionMode == 0 && SpellEnabled && SpellAutoFix ? 1 : CorrectionMode);
            DoubleBackspaceSelects = false;
            LearnMode = (int)Learn.Ask;
            SettingsVersion = CurrentVersion;
        }
    }
}
