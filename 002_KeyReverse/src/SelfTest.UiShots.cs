using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace KeyReverse
{
    internal static partial class SelfTest
    {
        /// <summary>
        /// /uishots &lt;папка&gt;: PNG каждой вкладки настроек (без работающей программы), справки, окна лицензии,
        /// окна буфера обмена и вводного курса. 0 — всё снято, 1 — ошибка.
        /// </summary>
        public static int UiShots(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                using (var f = new SettingsForm(null))
                {
                    var tabs = f.Controls.OfType<TabControl>().First();
                    Present(f);
                    for (int i = 0; i < tabs.TabCount; i++)
                    {
                        tabs.SelectedIndex = i;
                        Snap(f, dir, "settings-" + (i + 1) + ".png");
                    }
                }
                using (var f = HelpForm.Build()) { Present(f); Snap(f, dir, "help.png"); }
                using (var f = new TourForm()) { Present(f); Snap(f, dir, "tour.png"); }
                var rows = TrayApp.ClipRows(
                    new List<PinnedItem> { new PinnedItem { Text = "С уважением,\nИван Петров" }, new PinnedItem { Text = "ул. Ленина, д. 1, кв. 2", Tag = "Адреса" } },
                    new List<ClipItem> { new ClipItem { Text = "https://example.org/" }, new ClipItem { Text = "Встреча в 15:00" } });
                using (var f = PopupList.ForShot(TrayApp.ClipTitle, rows)) { Present(f); Snap(f, dir, "clipboard.png"); }

                // Окно лицензии модальное и строится внутри ShowDialog: снимок — по таймеру, пока оно открыто.
                bool licence = false;
                var t = new Timer { Interval = 500 };
                t.Tick += (_, _) =>
                {
                    t.Stop();
                    var lf = Application.OpenForms.Cast<Form>().LastOrDefault();
                    if (lf != null) { Snap(lf, dir, "license.png"); licence = true; lf.Close(); }
                };
                t.Start();
                LicenseForm.ShowDialog(null);
                t.Dispose();
                return licence ? 0 : 1;
            }
            catch (Exception ex) { ErrorLog.Write(ex); return 1; }
        }

        private static void Present(Form f)
        {
            f.StartPosition = FormStartPosition.Manual;
            f.Location = new Point(0, 0);
            f.TopMost = true;
            f.Show();
        }

        // Снимок с экрана: DrawToBitmap под Mono рисует один фон формы, без дочерних элементов.
        private static void Snap(Form f, string dir, string name)
        {
            for (int i = 0; i < 20; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
            var r = f.RectangleToScreen(f.ClientRectangle);   // без рамки: без оконного менеджера её и не рисуют
            using (var bmp = new Bitmap(r.Width, r.Height))
            {
                using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                bmp.Save(Path.Combine(dir, name), ImageFormat.Png);
            }
        }
    }
}
