using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace KeyReverse
{
    /// <summary>
    /// «Вводный курс»: несколько шагов с главными настройками и примерами. Открывается сам при первом
    /// запуске и из меню значка. «Готово» записывает выбранное и отмечает TourDone.
    /// </summary>
    internal sealed class TourForm : Form
    {
        /// <summary>
        /// Panels are added in the order of the Step calls below; Go, the step counter and the
        /// last-step "Готово" button all index into this list.
        /// </summary>
        private readonly List<Panel> _steps = new List<Panel>();
        private readonly Button _back, _next;
        private readonly Label _count;
        private readonly ComboBox _mode, _doubt, _gender;
        private readonly CheckBox _sentence, _names, _org, _doubleShift, _autostart;
        private int _at;

        public TourForm()
        {
            var s = SettingsStore.Current;
            Text = "KeyReverse — вводный курс";
            Font = new Font("Segoe UI", 10f);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            ClientSize = new Size(640, 360);
            // If the icon cannot be extracted, the form keeps its default icon and the tour still
            // opens.
            try { Icon = Icon.ExtractAssociatedIcon(SettingsStore.ExePath); } catch { }

            var p = Step("Опечатки", "Программа исправляет слово после пробела: «превет» → «привет», «ghbdtn» → «привет». Насколько смело исправлять опечатки?");
            // Finish writes SelectedIndex straight back, so each item's position is its stored
            // value; reordering the items changes what gets saved.
            _mode = Combo(p, s.CorrectionMode, "Только раскладка: опечатки не исправлять", "Обычное: исправлять явные опечатки",
                          "Смелое: исправлять и спорные случаи");
            p = Step("Если программа не уверена", "Редкое слово или несколько ошибок сразу: «сабака» можно показать вариантами под словом, исправить или оставить.");
            _doubt = Combo(p, s.DoubtfulMode, "Подсказывать под словом", "Исправлять сами", "Не трогать");
            p = Step("Большие буквы", "Какие большие буквы программа ставит сама?");
            _sentence = Check(p, 0, "В начале предложения: «привет. как дела» → «Привет. Как дела»", s.CapitalizeSentences);
            _names = Check(p, 1, "Имена и названия: «иван петров» → «Иван Петров», «москва» → «Москва»", s.ProperNames);
            _org = Check(p, 2, "Аббревиатуры и организации: «мвд» → «МВД», «ООО ромашка» → «ООО «Ромашка»»", s.OrgNames);
            p = Step("Ваш род", "Программа поправит глагол о вас: «я сказал» ⇄ «я сказала».");
            // The item order is the stored UserGender value, because Finish saves SelectedIndex as
            // is.
            _gender = Combo(p, s.UserGender, "определять по тому, как вы пишете о себе", "мужской", "женский", "не исправлять род");
            p = Step("Клавиша отмены", "Исправление не то? Нажмите " + Key(s.HkConvertWord) + " сразу после слова — оно вернётся как было, " +
                     "а неисправленное слово переведётся в другую раскладку: «ghbdtn» → «привет». Клавишу можно сменить в настройках.");
            _doubleShift = Check(p, 0, "Двойное нажатие Shift делает то же (для клавиатур без Pause)", s.DoubleShiftConverts);
            p = Step("Запуск с Windows", "Программа работает из значка у часов: правый щелчок — меню, настройки и этот курс.");
            // This box reads the real autostart state, not a stored setting, and Finish applies it
            // through Autostart.Set.
            _autostart = Check(p, 0, "Запускать вместе с Windows", Autostart.IsEnabled());

            _count = new Label { Left = 14, Top = 318, Width = 200, Height = 28, ForeColor = SystemColors.GrayText };
            _back = new Button { Left = 394, Top = 314, Width = 110, Height = 32, Text = "Назад" };
            _next = new Button { Left = 514, Top = 314, Width = 110, Height = 32 };
            _back.Click += (_, _) => Go(_at - 1);
            // On the last step the same button finishes the tour, and so does Enter, since it is
            // the AcceptButton.
            _next.Click += (_, _) => { if (_at < _steps.Count - 1) Go(_at + 1); else Finish(); };
            Controls.AddRange(new Control[] { _count, _back, _next });
            AcceptButton = _next;
            // This runs after every Step call, so the counter shows the full number of steps.
            Go(0);
        }

        private static string Key(Hotkey h)
        {
            // A missing hotkey, or one with Vk 0, gets a generic phrase instead of a key name.
            return h == null || h.Vk == 0 ? "клавишу отмены" : h.ToString();
        }

        private Panel Step(string title, string text)
        {
            var p = new Panel { Left = 0, Top = 0, Width = 640, Height = 300, Visible = false };
            p.Controls.Add(new Label { Left = 14, Top = 14, Width = 610, Height = 30, Text = title, Font = new Font("Segoe UI", 13f, FontStyle.Bold) });
            p.Controls.Add(new Label { Left = 14, Top = 52, Width = 610, Height = 66, Text = text });
            _steps.Add(p);
            Controls.Add(p);
            return p;
        }

        private static ComboBox Combo(Panel p, int value, params string[] items)
        {
            var c = new ComboBox { Left = 14, Top = 126, Width = 610, DropDownStyle = ComboBoxStyle.DropDownList };
            c.Items.AddRange(items);
            // An out-of-range stored value is clamped into the list. With 3 items, 5 becomes index
            // 2 and -1 becomes index 0.
            c.SelectedIndex = Math.Max(0, Math.Min(items.Length - 1, value));
            p.Controls.Add(c);
            return c;
        }

        private static CheckBox Check(Panel p, int row, string text, bool value)
        {
            // Rows sit 34 px apart, so row 2 is at Top 194.
            var c = new CheckBox { Left = 14, Top = 126 + row * 34, Width = 610, Height = 30, Text = text, Checked = value };
            p.Controls.Add(c);
            return c;
        }

        private void Go(int i)
        {
            // Clamping makes Back on the first step and Next past the end harmless.
            _at = Math.Max(0, Math.Min(_steps.Count - 1, i));
            for (int k = 0; k < _steps.Count; k++) _steps[k].Visible = k == _at;
            _back.Enabled = _at > 0;
            _next.Text = _at == _steps.Count - 1 ? "Готово" : "Далее";
            _count.Text = "Шаг " + (_at + 1) + " из " + _steps.Count;
        }

        private void Finish()
        {
            var s = SettingsStore.Current;
            s.ApplyMode(_mode.SelectedIndex);
            s.DoubtfulMode = _doubt.SelectedIndex;
            s.CapitalizeSentences = _sentence.Checked;
            s.ProperNames = _names.Checked;
            s.OrgNames = _org.Checked;
            s.UserGender = _gender.SelectedIndex;
            s.DoubleShiftConverts = _doubleShift.Checked;
            Autostart.Set(_autostart.Checked, SettingsStore.ExePath);
            // TourDone is set only here, so closing the window with its close button saves nothing
            // and the tour is not marked as done.
            s.TourDone = true;
            SettingsStore.Save();
            Close();
        }
    }
}
