/*
 * Builds a modal license dialog entirely in code and reports whether a key was accepted. The
 * status label, paste box, activate and close buttons are always created, and a buy button is
 * added only when License.BuyUrl is non-empty. Clicking activate passes the box text to
 * License.Activate. On success it sets a local flag and closes the form, and ShowDialog returns
 * that flag once the modal loop ends. If the state is already Licensed, the key entry controls are
 * hidden, leaving only the status and close button.
 */
using System.Drawing;
using System.Windows.Forms;

namespace KeyReverse
{
    /// <summary>Диалог лицензии: показать состояние, ввести ключ, купить.</summary>
    internal static class LicenseForm
    {
        /// <summary>true, если ключ принят.</summary>
        public static bool ShowDialog(IWin32Window owner)
        {
            using (var f = new Form())
            {
                f.Text = "KeyReverse — лицензия";
                f.Font = new Font("Segoe UI", 10F);
                f.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false; f.MinimizeBox = false;
                // With no owner the dialog centres on the screen and gets its own taskbar button;
                // with an owner it centres on that window and stays off the taskbar.
                f.ShowInTaskbar = owner == null;
                f.ClientSize = new Size(620, 300);

                var status = new Label { Left = 14, Top = 12, Width = 590, Height = 64, Text = License.StatusText() };
                var hint = new Label
                {
                    Left = 14, Top = 80, Width = 590, Height = 22,
                    ForeColor = SystemColors.GrayText, Text = "Вставьте ключ, который пришёл после покупки (начинается с «" + LicenseKey.Prefix + "-»):"
                };
                var box = new TextBox { Left = 14, Top = 104, Width = 590, Height = 110, Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 10F) };
                var activate = new Button { Left = 374, Top = 254, Width = 110, Height = 32, Text = "Ввести ключ" };
                var close = new Button { Left = 494, Top = 254, Width = 110, Height = 32, Text = "Закрыть", DialogResult = DialogResult.Cancel };

                f.Controls.AddRange(new Control[] { status, hint, box, activate, close });

                if (!string.IsNullOrEmpty(License.BuyUrl))
                {
                    var buy = new Button { Left = 14, Top = 254, Width = 130, Height = 32, Text = "Купить…" };
                    // Any exception from opening the link is swallowed, so a failed launch shows
                    // nothing.
                    buy.Click += (s, e) => { try { System.Diagnostics.Process.Start(License.BuyUrl); } catch { } };
                    f.Controls.Add(buy);
                }

                // The click handler captures this flag; it stays false when the dialog ends
                // through Close, Esc or the window frame.
                bool accepted = false;
                activate.Click += (s, e) =>
                {
                    // Activate saves the trimmed key only after it verifies, so a rejected key
                    // leaves settings untouched and the dialog open for another try.
                    var info = License.Activate(box.Text);
                    if (info == null)
                    {
                        MessageBox.Show(f, "Ключ не подходит. Проверьте, что он скопирован целиком, от «" + LicenseKey.Prefix + "-» до конца.",
                            "KeyReverse", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }
                    accepted = true;
                    MessageBox.Show(f, "Спасибо! Лицензия: " + info.Name + ". Все функции работают.",
                        "KeyReverse", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    f.Close();
                };

                // The box is multiline without AcceptsReturn, so Enter inside it presses activate;
                // Esc presses close, whose Cancel result ends the modal loop.
                f.AcceptButton = activate;
                f.CancelButton = close;

                // Уже активировано — не мешаем ключом по ошибке.
                if (License.State == LicenseState.Licensed)
                {
                    box.Visible = false; hint.Visible = false; activate.Visible = false;
                }

                f.ShowDialog(owner);
                return accepted;
            }
        }
    }
}
