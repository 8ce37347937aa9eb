using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace KeyReverse
{
    /// <summary>
    /// Список строк с подписью и кнопками «Добавить…» / «Удалить» справа (колонка x 476: под ними
    /// SettingsForm ставит свою кнопку на Top + 114). Items — копия: «Отмена» правки отбрасывает.
    /// </summary>
    internal sealed class ListEditor : Panel
    {
        private readonly ListBox _list;

        /// <summary>Записи — имена программ: «game.exe», строчными, путь сокращается до имени файла.</summary>
        public bool ProcessMode { get; set; }

        // sorted: список по алфавиту (исключения — true); слова заголовков (false) остаются в порядке ввода
        public ListEditor(string caption, bool sorted, int height)
        {
            Width = 850;
            Height = height;
            Controls.Add(new Label { Left = 0, Top = 0, Width = 840, Height = 40, Text = caption });
            _list = new ListBox { Left = 0, Top = 44, Width = 460, Height = height - 44, IntegralHeight = false, Sorted = sorted };
            Controls.Add(_list);
            HoverTips.Attach(_list);
            var add = new Button { Left = 476, Top = 44, Width = 170, Height = 30, Text = "Добавить…" };
            add.Click += (s, e) =>
            {
                string t = Dialogs.AskText(FindForm(), "Добавить в список (по одной записи в строке)", "");
                if (t != null) foreach (string line in t.Split('\n')) Add(line);
            };
            var del = new Button { Left = 476, Top = 79, Width = 170, Height = 30, Text = "Удалить" };
            del.Click += (s, e) => { if (_list.SelectedIndex >= 0) _list.Items.RemoveAt(_list.SelectedIndex); };
            Controls.Add(add);
            Controls.Add(del);
        }

        public List<string> Items
        {
            get { return _list.Items.Cast<string>().ToList(); }
            set
            {
                _list.Items.Clear();
                foreach (string s in value ?? new List<string>()) Add(s);
            }
        }

        // Пустые и повторы не добавляются
        private void Add(string s)
        {
            s = (s ?? "").Trim().Trim('"').Trim();
            if (ProcessMode && s.Length > 0)
            {
                s = s.Substring(s.LastIndexOfAny(new[] { '\\', '/' }) + 1).ToLowerInvariant();
                if (s.Length > 0 && !s.EndsWith(".exe")) s += ".exe";
            }
            if (s.Length == 0 || _list.Items.Cast<string>().Any(x => String.Equals(x, s, StringComparison.OrdinalIgnoreCase))) return;
            _list.Items.Add(s);
        }
    }
}
