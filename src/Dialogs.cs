using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace KeyReverse
{
    /// <summary>Маленькие модальные окна ввода. null — «Отмена»; результат без крайних пробелов.</summary>
    internal static class Dialogs
    {
        /// <summary>Метка (группа) закреплённой записи: "" — без группы.</summary>
        public static string AskTag(IWin32Window owner, IEnumerable<string> groups, string current)
        {
            var cmb = new ComboBox { Left = 12, Top = 34, Width = 336, DropDownStyle = ComboBoxStyle.DropDown };
            cmb.Items.AddRange(groups.Cast<object>().ToArray());
            cmb.Text = current ?? "";
            return Ask(owner, "Группа", "Группа записи (пусто — без группы):", cmb, 360, 110);
        }

        /// <summary>Правка текста: многострочное поле, Enter — новая строка.</summary>
        public static string AskText(IWin32Window owner, string title, string text)
        {
            var box = new TextBox { Left = 12, Top = 12, Width = 496, Height = 220, Multiline = true, AcceptsReturn = true,
                                    ScrollBars = ScrollBars.Vertical, Text = (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n") };
            return Ask(owner, title, null, box, 520, 282);
        }

        // Окно с подписью, полем и кнопками OK / «Отмена» внизу справа
        static string Ask(IWin32Window owner, string title, string caption, Control input, int w, int h)
        {
            using (var f = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                                      ShowInTaskbar = false, ClientSize = new Size(w, h) })
            {
                if (caption != null) f.Controls.Add(new Label { Left = 12, Top = 10, Width = w - 24, Text = caption });
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = w - 184, Top = h - 38, Width = 82, Height = 28 };
                var cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Left = w - 94, Top = h - 38, Width = 82, Height = 28 };
                f.Controls.AddRange(new[] { input, ok, cancel });
                f.AcceptButton = input is TextBox ? null : ok;
                f.CancelButton = cancel;
                // Без владельца (окно буфера спрятано) — поверх всех и по центру экрана
                f.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                f.TopMost = owner == null;
                f.Shown += (s, e) => { f.Activate(); input.Focus(); };
                return f.ShowDialog(owner) == DialogResult.OK ? input.Text.Trim() : null;
            }
        }
    }
}
