using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace KeyReverse
{
    /// <summary>
    /// Служебные режимы для разработчика (только при KR_DIAG=1): самопроверка, оценки, снимки.
    /// Отчёт — в файл или папку из аргументов; код выхода — число ошибок, как у SimRunner.
    /// </summary>
    internal static class SelfTest
    {
        // Примеры из справки и журнала изменений: «предыдущие слова | набранное → ожидаемое».
        private static readonly string[] Examples =
        {
            "ghbdtn → привет", "vtcnj. → место.", "jr/ → ок.", "еру → the", "ult → где", "првиет → привет",
            "вообщем → в общем", "наработу → на работу", "пРИВЕТ → Привет", "мвд → МВД", "gpt/ → GPT.",
            "она | сказал → сказала", "Пшпфсрфе → Gigachat",
        };

        // /selftest [отчёт]: части на месте (словари, данные языка, списки) и примеры из справки через движок.
        public static int Run(string file)
        {
            string path = file ?? Path.Combine(Diag.LogDir, "selftest.txt");
            if (Refused(path)) return 3;
            Warm(null, null);
            var log = new StringBuilder();
            var sw = Stopwatch.StartNew();
            int failed = 0, count = 0;
            void Check(string name, bool ok, string info)
            {
                count++;
                if (ok) log.AppendLine("OK    " + name);
                else { failed++; log.AppendLine("FAIL  " + name + "   " + info); }
            }
            foreach (var l in new[] { Lang.Ru, Lang.En })
            {
                Check("словарь " + l, SpellService.IsAvailable(l), "словарь не загрузился");
                Check("пары слов " + l, Bigrams.IsLoaded(l), "таблица не загрузилась");
                Check("список ошибок " + l + ": " + SpellRules.ListCount(l), SpellRules.ListCount(l) > 0, "список пуст");
            }
            Check("буквенные 4-граммы", NgramModel.IsAvailable, "не загрузились");
            int rank = FreqModel.Rank("привет", Lang.Ru);
            Check("частоты: «привет» на месте " + rank, rank > 0, "слова нет в частотах");
            log.AppendLine("      функции: " + Features.Describe());
            var s = Fresh();
            foreach (var c in Examples)
            {
                string err = Case(c, s);
                Check(c, err == null, err);
            }
            return Finish(log, failed, count, sw, path);
        }

        // /valid: слово в строке → «слово<TAB>1|0|?» (язык по письму слова); код выхода — число «?» (нет ответа словаря).
        public static int ValidList(string wordsFile, string report)
        {
            Warm(null, null);
            var o = new StringBuilder();
            int unknown = 0;
            foreach (var w in File.ReadAllLines(wordsFile, Encoding.UTF8).Select(x => x.Trim()).Where(x => x.Length > 0))
            {
                bool? v = WordProcessor.Validity(w, LayoutConverter.ScriptOf(w));
                if (v == null) unknown++;
                o.Append(w).Append('\t').AppendLine(v == true ? "1" : v == false ? "0" : "?");
            }
            File.WriteAllText(report, o.ToString(), new UTF8Encoding(false));
            return unknown;
        }

        // /evaltypos: пары «опечатка<TAB>верно» из файлов каталога (язык по письму верного) через Process
        // с настройками новой установки без автопереключения; доли в dir/evaltypos.txt. off — «без знания
        // набранного»: набор без клавиатурной модели (SpellService.Legacy — соседние клавиши по краям и
        // общие кандидаты не в счёт), рядом с дублем и позицией, которые этот режим тоже переопределяет.
        // Код выхода — число исправленных неверно.
        public static int EvalTypos(string dir, bool off)
        {
            string path = Path.Combine(dir, "evaltypos.txt");
            if (Refused(path)) return 3;
            Warm(null, null);
            SpellService.Legacy = off;
            var s = Fresh();
            s.AutoSwitch = false;
            int right = 0, wrong = 0, left = 0;
            var o = new StringBuilder();
            foreach (var f in Directory.GetFiles(dir).Where(x => Path.GetFileName(x) != "evaltypos.txt").OrderBy(x => x))
                foreach (var line in File.ReadAllLines(f, Encoding.UTF8))
                {
                    var p = line.Split('\t');
                    if (p.Length < 2 || p[0].Trim().Length == 0) continue;
                    string typo = p[0].Trim(), want = p[1].Trim();
                    string got = Decide(typo, LayoutConverter.ScriptOf(want), s, null, null);
                    if (got == want) right++;
                    else if (got != typo) { wrong++; o.AppendLine("неверно  " + typo + " → " + got + " (надо " + want + ")"); }
                    else left++;
                }
            int n = Math.Max(1, right + wrong + left);
            o.Insert(0, "пар: " + (right + wrong + left) + (off ? ", без клавиатурной модели" : "") + ", дубль " + SpellService.DupCost
                + ", позиция " + SpellService.PosWeight + "\nисправлено верно: " + Pct(right, n) + "\nисправлено неверно: " + Pct(wrong, n)
                + "\nоставлено: " + Pct(left, n) + "\n\n");
            File.WriteAllText(path, o.ToString(), new UTF8Encoding(false));
            SpellService.Legacy = false;
            return wrong;
        }

        // /ctxeval: ruPairs и enPairs — таблицы пар ru/en вместо встроенных («-» — встроенная), casesFile — случаи
        // «предыдущие слова | набранное → ожидаемое», report — отчёт. Таблицы читаются один раз за процесс.
        public static int CtxEval(string ruPairs, string enPairs, string casesFile, string report)
        {
            if (Refused(report)) return 3;
            Warm(ruPairs, enPairs);
            var log = new StringBuilder("таблицы пар: ru " + (Bigrams.OverrideRu ?? "встроенная") + (Bigrams.IsLoaded(Lang.Ru) ? "" : " (не загрузилась)")
                + ", en " + (Bigrams.OverrideEn ?? "встроенная") + (Bigrams.IsLoaded(Lang.En) ? "" : " (не загрузилась)") + "\n\n");
            var sw = Stopwatch.StartNew();
            var s = Fresh();
            int failed = 0, count = 0;
            foreach (var line in File.ReadAllLines(casesFile, Encoding.UTF8).Select(x => x.Trim()).Where(x => x.Length > 0 && x[0] != '#'))
            {
                count++;
                string err = Case(line, s);
                if (err == null) log.AppendLine("OK    " + line);
                else { failed++; log.AppendLine("FAIL  " + line + "   " + err); }
            }
            return Finish(log, failed, count, sw, report);
        }

        // /replay: строки «слово …» подробного журнала (их пишет WordProcessor.Process) снова через движок
        // с настройками новой установки (журнал настроек не хранит); в report — слова, чей итог теперь другой
        // (итог без пометки причины в скобках). Слова, записанные только длиной, пропускаются и считаются.
        public static int Replay(string logFile, string report)
        {
            if (Refused(report)) return 3;
            Warm(null, null);
            var s = Fresh();
            var re = new Regex("  слово «(.*?)» \\[(\\w+)(, начало)?\\] после «(.*?)» «(.*?)» → (.*)$");
            int words = 0, hidden = 0, diff = 0;
            var o = new StringBuilder();
            foreach (var line in File.ReadAllLines(logFile, Encoding.UTF8))
            {
                if (line.Contains("  слово (")) { hidden++; continue; }
                var m = re.Match(line);
                if (!m.Success) continue;
                words++;
                string word = m.Groups[1].Value, p2 = m.Groups[4].Value, p1 = m.Groups[5].Value, was = m.Groups[6].Value;
                Enum.TryParse(m.Groups[2].Value, out Lang cur);
                if (was.StartsWith("«") && was.LastIndexOf("» (") > 0) was = was.Substring(0, was.LastIndexOf("» (") + 1);
                var r = WordProcessor.Process(word, cur, s, m.Groups[3].Success, p1.Length == 0 ? null : p1, p2.Length == 0 ? null : p2);
                string now = r == null ? "оставить" : r.IsHint ? "подсказка " + string.Join(" | ", (r.Hints ?? new string[0]).Select(h => "«" + h + "»"))
                    : "«" + r.NewText + "»";
                if (now == was) continue;
                diff++;
                o.AppendLine("«" + word + "» [" + cur + "] после «" + p2 + "» «" + p1 + "»: было " + was + ", стало " + now
                    + (r != null && !r.IsHint ? " (" + r.Kind + ", " + r.Feat + ")" : ""));
            }
            o.AppendLine().AppendLine("слов: " + words + ", отличий: " + diff + ", пропущено (в журнале только длина): " + hidden);
            File.WriteAllText(report, o.ToString(), new UTF8Encoding(false));
            return diff;
        }

        // /hintshots: PNG подсказки (1–3 варианта, светлая и тёмная) и вопроса «Запомнить?» — без показа окон.
        public static int HintShots(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                string[] v = { "привет", "приват", "пирвет" };
                foreach (bool dark in new[] { false, true })
                {
                    string t = dark ? "dark" : "light";
                    for (int n = 1; n <= 3; n++)
                        using (var h = new HintBubble(v.Take(n).ToArray(), dark, null)) Shot(h, Path.Combine(dir, "hint_" + t + "_" + n + ".png"));
                    using (var f = new LearnAskForm("«ghbdtn» больше не переводить", dark)) Shot(f, Path.Combine(dir, "learnask_" + t + ".png"));
                }
                return 0;
            }
            catch (Exception ex) { ErrorLog.Write(ex); return 1; }
        }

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
                var t = new System.Windows.Forms.Timer { Interval = 500 };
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

        // /dragtest: меню действий и окно буфера обмена тянутся за заголовок (нажатие в полосе заголовка,
        // как мышью); снимки экрана до и после и отчёт dragtest.txt в dir. Код 0 — оба окна сдвинулись,
        // 1 — нет или что-то упало: без Windows перенос делать некому, это и пишется.
        public static int DragTest(string dir)
        {
            Directory.CreateDirectory(dir);
            var o = new StringBuilder();
            bool allMoved = true;
            var menu = new ActionMenu(MenuCatalog.All.Select(kv => new ActionMenu.Item { Title = kv.Value, Group = MenuCatalog.GroupOf(kv.Key) }).ToList());
            bool movedEvt = false;
            menu.Moved += () => movedEvt = true;
            var list = PopupList.ForShot("Буфер обмена", new List<PopupRow> { new PopupRow { Text = "первая запись" }, new PopupRow { Text = "вторая запись" } });
            try
            {
                menu.ShowNear(new Point(40, 40));
                list.Location = new Point(40, 320);
                list.Show();
                Pump(300);
                ScreenShot(Path.Combine(dir, "drag_before.png"), o);
                allMoved &= Drag("меню действий", menu, menu, o);
                o.AppendLine("  событие Moved: " + (movedEvt ? "да" : "нет"));
                allMoved &= Drag("буфер обмена", list, list.Controls.OfType<Label>().First(), o);
                ScreenShot(Path.Combine(dir, "drag_after.png"), o);
            }
            catch (Exception ex) { allMoved = false; o.AppendLine("исключение: " + ex.GetType().Name + ": " + ex.Message); }
            finally { menu.Close(); list.Close(); }
            File.WriteAllText(Path.Combine(dir, "dragtest.txt"), o.ToString(), new UTF8Encoding(false));
            return allMoved ? 0 : 1;
        }

        // --- общее -----------------------------------------------------------

        // Как SimRunner: настройки подменяются, а движок может их сохранить (Gender.Observe) — только в переносной копии.
        private static bool Refused(string report)
        {
            if (SettingsStore.IsPortable) return false;
            File.WriteAllText(report, "проверка — только в переносной копии (рядом с exe нужен portable.flag): настоящие настройки не трогаем\n",
                new UTF8Encoding(false));
            return true;
        }

        // Как SimRunner: окружение, словари (до 30 с), таблицы пар; ru/en — подмена таблиц («-» — встроенная).
        private static void Warm(string ru, string en)
        {
            Features.ApplyEnvironment();
            if (ru != null) Bigrams.OverrideRu = ru == "-" ? null : ru;
            if (en != null) Bigrams.OverrideEn = en == "-" ? null : en;
            SpellService.Warmup();
            var warm = Stopwatch.StartNew();
            while (warm.Elapsed.TotalSeconds < 30 && !(SpellService.IsAvailable(Lang.Ru) && SpellService.IsAvailable(Lang.En)))
                Thread.Sleep(100);
            Bigrams.WaitLoaded(30000);
        }

        // Настройки новой установки становятся текущими только в памяти.
        private static AppSettings Fresh()
        {
            var s = new AppSettings { SettingsVersion = AppSettings.CurrentVersion };
            s.ApplyNewInstallDefaults();
            SettingsStore.SetForSim(s);
            return s;
        }

        // Итог движка для слова: замена или набранное как есть (подсказка слово не меняет).
        private static string Decide(string word, Lang cur, AppSettings s, string prev, string prev2)
        {
            var r = WordProcessor.Process(word, cur, s, false, prev, prev2);
            return r == null || r.IsHint ? word : r.NewText;
        }

        // «предыдущие слова | набранное → ожидаемое»; раскладка набора — по письму набранного. null — совпало.
        private static string Case(string line, AppSettings s)
        {
            int arrow = line.IndexOf('→'), bar = arrow < 0 ? -1 : line.LastIndexOf('|', arrow);
            if (arrow < 0) return "нет «→»";
            var prev = line.Substring(0, bar + 1).Split(new[] { ' ', '|' }, StringSplitOptions.RemoveEmptyEntries);
            string typed = line.Substring(bar + 1, arrow - bar - 1).Trim(), want = line.Substring(arrow + 1).Trim();
            string got = Decide(typed, LayoutConverter.ScriptOf(typed), s,
                prev.Length > 0 ? prev[prev.Length - 1] : null, prev.Length > 1 ? prev[prev.Length - 2] : null);
            return got == want ? null : "получилось «" + got + "»";
        }

        private static int Finish(StringBuilder log, int failed, int count, Stopwatch sw, string path)
        {
            log.AppendLine();
            log.AppendLine(failed == 0 ? "ВСЕ ПРОВЕРКИ ПРОЙДЕНЫ" : "ОШИБОК: " + failed);
            log.AppendLine("случаев: " + count + ", время: " + sw.Elapsed.TotalSeconds.ToString("0.0") + " с");
            File.WriteAllText(path, log.ToString(), new UTF8Encoding(false));
            return failed;
        }

        private static string Pct(int k, int n) { return k + " (" + (100.0 * k / n).ToString("0.0") + " %)"; }

        private static void Shot(Control c, string file)
        {
            c.CreateControl();
            using (var bmp = new Bitmap(c.Width, c.Height))
            {
                c.DrawToBitmap(bmp, new Rectangle(0, 0, c.Width, c.Height));
                bmp.Save(file, ImageFormat.Png);
            }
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
            for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(10); }
            var r = f.RectangleToScreen(f.ClientRectangle);   // без рамки: без оконного менеджера её и не рисуют
            using (var bmp = new Bitmap(r.Width, r.Height))
            {
                using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                bmp.Save(Path.Combine(dir, name), ImageFormat.Png);
            }
        }

        private static void ScreenShot(string file, StringBuilder o)
        {
            try
            {
                var b = Screen.PrimaryScreen.Bounds;
                using (var bmp = new Bitmap(b.Width, b.Height))
                {
                    using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(b.Location, Point.Empty, b.Size);
                    bmp.Save(file, ImageFormat.Png);
                }
            }
            catch (Exception ex) { o.AppendLine("снимок " + Path.GetFileName(file) + " не снят: " + ex.GetType().Name + ": " + ex.Message); }
        }

        // Нажатие левой кнопкой в полосе заголовка (обработчик окна начинает перенос), затем сравнение места.
        private static bool Drag(string name, Form f, Control title, StringBuilder o)
        {
            var before = f.Location;
            try
            {
                typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(title, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 60, 10, 0) });
            }
            catch (TargetInvocationException ex)
            {
                o.AppendLine(name + ": перенос не начался: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message);
            }
            Pump(300);
            bool moved = f.Location != before;
            o.AppendLine(name + ": было " + before + ", стало " + f.Location + " — " + (moved ? "сдвинулось" : "не сдвинулось"));
            return moved;
        }

        private static void Pump(int ms)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        }
    }
}
