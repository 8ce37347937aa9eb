/*
 * Builds and shows one modeless help window whose text is generated from the current settings.
 * ShowHelp keeps the open window in _open and brings it forward instead of making a second one.
 * Build assembles the form from a read-only RichTextBox and a bottom panel with a close button,
 * then calls Fill. Fill reads SettingsStore.Current once and writes headed sections through Head,
 * Line and KeyLine, so hotkey names and settings-dependent paragraphs match the settings at the
 * moment the window is built. A window that is already open keeps the text it was built with,
 * because reactivating it does not call Fill again.
 */
using System.Drawing;
using System.Windows.Forms;

namespace KeyReverse
{
    // Короткое окно с описанием программы для тех, кто видит её впервые.
    internal static class HelpForm
    {
        /// <summary>
        /// The help window currently on screen, or null; set by ShowHelp and cleared by the
        /// FormClosed handler, and a disposed form is treated the same as none.
        /// </summary>
        private static Form _open;

        // Повторный вызов не открывает второе окно, а поднимает уже открытое.
        public static void ShowHelp()
        {
            // An existing window is restored from a minimized state and activated as it is; its
            // text is not rebuilt, so settings changed since it opened are not reflected until it
            // is closed and opened again.
            if (_open != null && !_open.IsDisposed)
            {
                _open.WindowState = FormWindowState.Normal;
                _open.Activate();
                return;
            }
            var f = Build();
            // The handler is attached before Show, so closing the window in any way clears _open
            // and the next ShowHelp builds a fresh window with current text.
            f.FormClosed += delegate { _open = null; };
            _open = f;
            f.Show();
        }

        // Окно отдельно от показа; кнопка «Закрыть» — на своей панели внизу.
        internal static Form Build()
        {
            // A client size of 800 by 640 is the starting size; MinimumSize stops the user
            // shrinking it below 480 by 360.
            var f = new Form
            {
                Text = "KeyReverse — справка",
                StartPosition = FormStartPosition.CenterScreen,
                Font = new Font("Segoe UI", 10f),
                ClientSize = new Size(800, 640),
                MinimumSize = new Size(480, 360),
                ShowInTaskbar = true
            };
            // Any failure to take the icon from the executable is swallowed, leaving the form's
            // default icon.
            try { f.Icon = System.Drawing.Icon.ExtractAssociatedIcon(SettingsStore.ExePath); } catch { }

            // DetectUrls is off so the site and mail examples written in the text, such as
            // «rambler.ru», stay plain text and do not become clickable links; TabStop is off so
            // focus does not land in the text.
            var box = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = SystemColors.Window,
                DetectUrls = false,
                TabStop = false,
                Padding = new Padding(8)
            };
            // The Anchor given here is replaced two lines below with Top | Right, because the
            // button sits at a fixed offset from the panel's top edge.
            var close = new Button { Text = "Закрыть", Width = 110, Height = 32, Anchor = AnchorStyles.Bottom | AnchorStyles.Right, DialogResult = DialogResult.Cancel };
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 48 };
            // The offset 126 is the 110 button width plus a 16 pixel right margin; a y of 8 with a
            // 32 pixel button in a 48 pixel panel leaves 8 pixels above and below. The panel's
            // width here is still its initial width, so the Resize handler recomputes Left once
            // docking gives the panel its real width.
            close.Location = new Point(bottom.Width - 126, 8);
            close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            bottom.Controls.Add(close);
            // Order matters: WinForms docks the last added control first, so the bottom panel
            // takes its 48 pixels before the Fill-docked text box takes the rest; swapping these
            // two lines would let the text box cover the panel.
            f.Controls.Add(box);
            f.Controls.Add(bottom);
            // Esc presses the close button; the window is modeless, so the click closes it.
            f.CancelButton = close;
            close.Click += delegate { f.Close(); };
            // The button is kept 126 pixels from the panel's right edge on every resize, including
            // the first one caused by docking.
            bottom.Resize += delegate { close.Left = bottom.Width - 126; };
            // The text is filled once per built window, after all controls exist.
            Fill(box);
            return f;
        }

        /// <summary>
        /// An unassigned hotkey (null) is shown as «не назначено» rather than as an empty string.
        /// </summary>
        private static string Key(Hotkey h)
        {
            return h == null ? "не назначено" : h.ToString();
        }

        /// <summary>
        /// Font and colour are set on the selection before AppendText so the appended text takes
        /// them; the leading newline leaves a blank line above each heading, and the style is reset
        /// to regular text afterwards so later appends that do not set colour are not blue.
        /// </summary>
        private static void Head(RichTextBox b, string text)
        {
            b.SelectionFont = new Font("Segoe UI", 11.5f, FontStyle.Bold);
            b.SelectionColor = Color.FromArgb(37, 99, 235);
            b.AppendText("\n" + text + "\n");
            b.SelectionFont = new Font("Segoe UI", 10f);
            b.SelectionColor = SystemColors.WindowText;
        }

        /// <summary>
        /// Font and colour are reset on every line so a line never inherits bold from a preceding
        /// KeyLine or the heading style.
        /// </summary>
        private static void Line(RichTextBox b, string text)
        {
            b.SelectionFont = new Font("Segoe UI", 10f);
            b.SelectionColor = SystemColors.WindowText;
            b.AppendText(text + "\n");
        }

        /// <summary>
        /// Prints the key name in bold with a three-space indent, then the description in regular
        /// weight; colour is not set here, so it relies on Head and Line having left it at
        /// WindowText.
        /// </summary>
        private static void KeyLine(RichTextBox b, Hotkey h, string what)
        {
            b.SelectionFont = new Font("Segoe UI", 10f, FontStyle.Bold);
            b.AppendText("   " + Key(h));
            b.SelectionFont = new Font("Segoe UI", 10f);
            b.AppendText(" — " + what + "\n");
        }

        /// <summary>
        /// Clear runs first so that filling the same box twice would not duplicate the text;
        /// settings are read once and every conditional paragraph and hotkey name below comes from
        /// this one snapshot.
        /// </summary>
        private static void Fill(RichTextBox b)
        {
            AppSettings s = SettingsStore.Current;
            b.Clear();

            Head(b, "Что делает программа");
            Line(b, "Следит за набором и после пробела или Enter сама исправляет слово:");
            Line(b, "   • слово не в той раскладке: «ghbdtn» → «привет», «'nj» → «это», «vtcnj.» → «место.», «еру» → «the»;");
            Line(b, "   • опечатку: «превет» → «привет», «буду псиат» → «буду писать», короткие слова: «вси» → «все»;");
            Line(b, "   • орфографию: «оформленый» → «оформленный», «кудато» → «куда-то», «неверю» → «не верю»,");
            Line(b, "     «мне нравиться» → «мне нравится»;");
            Line(b, "   • окончание по предыдущему слову: «со скидко» → «со скидкой»;");
            // The four gender lines are written only when UserGender is not 3.
            if (s.UserGender != 3)
            { Line(b, "   • род после «он», «она», «они», «мы», «вы»: «она сказал» → «она сказала», «они пришёл» → «они пришли»;"); Line(b, "     после «я» — ваш род: «я сказала» → «я сказал» у того, кто пишет о себе в мужском роде (и наоборот)."); Line(b, "     Род программа узнаёт сама по тому, как вы пишете о себе, или его можно выбрать:"); Line(b, "     «Основное» → «Дополнительно» → «Ваш род»;"); }
            Line(b, "   • два слова без пробела: «наработу» → «на работу», «Z,ele» → «Я буду»,");
            Line(b, "     «истратегическое» → «и стратегическое»;");
            Line(b, "   • адрес сайта или почты в русской раскладке: «кфьидукюкг» → «rambler.ru»,");
            Line(b, "     «шмфт\"пьфшдюсщь» → «ivan@gmail.com»; в адресной строке браузера — и имя сайта без");
            Line(b, "     домена («пщыгыдгпш» → «gosuslugi»), а русские слова там остаются русскими; опечатки,");
            Line(b, "     большие буквы и подсказки в адресной строке не нужны — там программа только меняет раскладку;");
            Line(b, "   • регистр: случайный Caps Lock, две заглавные в начале слова;");
            // The abbreviation, organization and ИП paragraphs appear only when OrgNames is on.
            if (s.OrgNames)
            {
                Line(b, "   • аббревиатуры: «мвд» → «МВД», «снилс» → «СНИЛС», «коап» → «КоАП»;");
                Line(b, "   • организации: «ооо ромашка» → «ООО «Ромашка»» (так же после АО, ПАО, АНО, ТСЖ и других форм);");
                Line(b, "     второе слово названия, обычное для компаний (альянс, групп, строй, плюс…) или набранное с большой,");
                Line(b, "     тоже попадёт в кавычки: «ооо ринко альянс» → «ООО «Ринко Альянс»»; другое длинное название");
                Line(b, "     возьмите в кавычки сами: «ООО \"ромашка и партнёры\"» → «ООО «Ромашка и партнёры»»;");
                Line(b, "     название и фамилию после формы программа не исправляет и подсказку под ними не показывает;");
                Line(b, "   • ИП: «ип иванов иван иванович» → «ИП Иванов Иван Иванович», «ИП кузнецов и.и.» → «ИП Кузнецов И.И.»;");
                Line(b, "   • аббревиатуры из энергетики, платежей, ЖКХ, медицины: «дгу» → «ДГУ», «ктп» → «КТП», «сбп» → «СБП»;");
            }
            // The capitalized-names paragraph appears only when ProperNames is on.
            if (s.ProperNames)
            {
                Line(b, "   • имена и названия с большой буквы: «иван петров» → «Иван Петров», «москва» → «Москва»,");
                Line(b, "     «english» → «English», «i» → «I». Имя, похожее на обычное слово («вера», «роман»), — только рядом");
                Line(b, "     с другими частями имени: «вера ивановна» → «Вера Ивановна», «зовут роман» → «зовут Роман»;");
                Line(b, "     слово из «Моих слов», записанное с большой буквы («Лысенко»), пишется так, как записано;");
            }
            Line(b, "   • автозамену: ваши сокращения превращаются в готовый текст (вкладка «Автозамена»).");
            Line(b, "Tab слово не исправляет. Имена и названия программа не считает опечатками, а слова из кода");
            Line(b, "   (getUserName, config.json, --help) старается не трогать. Не трогает и сокращения");
            Line(b, "   заглавными (TLS, VPN, МГУ), единицы измерения и сокращения после чисел («15кВт/ч», «28 тыс»),");
            Line(b, "   а знак после слова, перед которым вы сами переключили раскладку, оставляет как набран.");
            Line(b, "«?» сразу после английского слова в русском тексте программа считает запятой (это одна клавиша):");
            Line(b, "   «модели Deepseek? Qwen» → «модели Deepseek, Qwen». Если дальше начнётся новое предложение");
            Line(b, "   с большой русской буквы, «?» вернётся. Набранную «ё» исправление сохраняет: «ртрёх» → «трёх».");
            Line(b, "Всё работает на этом компьютере. В интернет ничего не отправляется.");

            Head(b, "Подсказка под словом");
            Line(b, "Если программа не уверена (редкое слово, несколько ошибок сразу, длинное незнакомое слово");
            Line(b, "   в одной букве от знакомого: «дубликак» → «дубликат», незнакомое слово, которое скорее всего");
            Line(b, "   набрано в другой раскладке: «Пшпфсрфе» → «Gigachat», не хватает последней буквы, а форм");
            Line(b, "   несколько: «Подума» → «Подумал | Подумай | Подумаю»), она не меняет слово,");
            Line(b, "   а показывает под ним до трёх вариантов. Enter — принять выделенный вариант (первый");
            // The current binding of HkConvertWord is inserted into the sentence, so the text
            // names whatever key the user has set, or «не назначено».
            Line(b, "   выделен сразу), ↑ ↓ — выбрать другой; " + Key(s.HkConvertWord) + " тоже принимает выделенный; щелчок мышью — любой.");
            Line(b, "   Пока видна подсказка, Enter не отправляет сообщение — отправит следующий Enter.");
            Line(b, "   Продолжили печатать — подсказка исчезнет, слово останется как есть.");
            Line(b, "   Но если следующее слово ясно показывает, какой вариант нужен («возрастны групп»),");
            Line(b, "   программа после пробела сама поставит его («возрастных групп»).");
            Line(b, "Как поступать с сомнительными словами — «Основное» → «Сомнительные исправления»:");
            Line(b, "   подсказывать, исправлять сами или не трогать.");

            Head(b, "Если программа ошиблась");
            KeyLine(b, s.HkConvertWord, "вернуть последнее слово или перевести его вручную.");
            // The double-Shift sentence is shown only when DoubleShiftConverts is enabled.
            if (s.DoubleShiftConverts)
                Line(b, "   Двойное нажатие Shift делает то же самое (для клавиатур без Pause).");
            Line(b, "   Это работает и после лишних пробелов за словом, и если пробел после слова уже стёрт Backspace.");
            Line(b, "   Стёрли исправление и набрали слово по-своему — то же самое.");
            // The Ask explanation is split over two lines guarded by the same check; together with
            // the Always and Never checks below, at most one learning description is printed, and
            // a LearnMode matching none of the three prints none of them.
            if (s.LearnMode == (int)Learn.Ask)
                Line(b, "   После этого под словом появится «Запомнить?»: «Запомнить» — в следующий раз программа так не сделает,");
            if (s.LearnMode == (int)Learn.Ask)
                Line(b, "   «Не надо» или нет ответа 25 секунд — ничего не запоминается. Печатать можно, не отвечая.");
            if (s.LearnMode == (int)Learn.Always)
                Line(b, "   Программа запоминает это сама и в следующий раз так не сделает.");
            if (s.LearnMode == (int)Learn.Never)
                Line(b, "   Самообучение выключено: программа ничего не запоминает.");
            Line(b, "   Как поступать — «Основное» → «Самообучение»: спрашивать, запоминать само или не запоминать.");
            KeyLine(b, s.HkConvertSelection, "перевести выделенный текст в другую раскладку.");
            // One of two alternative paragraphs is printed: how to use the double-Backspace menu
            // when the gesture is on, or how to turn it on when it is off.
            if (s.DoubleBackspaceSelects)
            {
                Line(b, "   Двойной Backspace после пробела выделяет последнее слово и открывает меню действий:");
                Line(b, "   стрелки ↑ ↓ выбирают, Enter выполняет, Esc закрывает. Стрелка ← добавляет предыдущие слова.");
                Line(b, "   В меню: исправить раскладку, орфографию, регистр и число, транслитерация,");
                Line(b, "   «Запомнить: больше не трогать эти слова», «Закрепить в буфере обмена».");
                Line(b, "   Какие пункты показывать и в каком порядке — вкладка «Меню и клавиши».");
            }
            else
            {
                Line(b, "   Меню действий над последним словом (раскладка, орфография, регистр, транслитерация…)");
                Line(b, "   открывается двойным Backspace после пробела. Жест выключен: при быстром наборе он мешал");
                Line(b, "   обычному стиранию. Включить — вкладка «Меню и клавиши», галочка «Двойной Backspace…».");
            }

            Head(b, "Ваши слова");
            Line(b, "Вкладка «Слова» показывает всё, что программа знает о ваших словах: добавленное вами");
            // The clause about answering «Запомнить» is added to this sentence only in Ask mode.
            Line(b, "   и выученное (после " + Key(s.HkConvertWord) + ", стирания исправления, выбора подсказки, трёх верных наборов" + (s.LearnMode == (int)Learn.Ask ? " — если вы ответили «Запомнить»" : "") + ").");
            Line(b, "   Там можно добавить слово («не трогать», «не считать опечаткой», «переводить в другую");
            Line(b, "   раскладку», «исправлять на…»), найти и удалить лишнее.");

            Head(b, "Другие клавиши");
            KeyLine(b, s.HkCase, "список вариантов для слова: регистр, число цифрами или прописью («двенадцать тысяч двести пятьдесят» ⇄ «12 250»).");
            KeyLine(b, s.HkTranslit, "транслитерация («привет» ↔ «privet»).");
            KeyLine(b, s.HkSpell, "исправить орфографию выбранного слова.");
            KeyLine(b, s.HkClipboard, "история буфера обмена: закреплённое и последнее скопированное.");
            Line(b, "   В её окне: 1–9 — вставить сразу, P — закрепить или открепить, G — группа, Ctrl+↑ ↓ — порядок закреплённого.");
            KeyLine(b, s.HkPastePlain, "вставить без форматирования.");
            KeyLine(b, s.HkSilence, "молчать 2 минуты (если идёт ввод пароля).");
            // These two hotkeys are skipped entirely when unassigned, while the KeyLine calls
            // above always print, showing «не назначено» for a null key.
            if (s.HkSwitchLayout != null) KeyLine(b, s.HkSwitchLayout, "переключить раскладку.");
            if (s.HkToggleAuto != null) KeyLine(b, s.HkToggleAuto, "включить или выключить автопереключение.");
            // The Caps Lock sentence is shown only when CapsLockSwitchesLayout is enabled.
            if (s.CapsLockSwitchesLayout)
                Line(b, "   Caps Lock переключает раскладку; Shift + Caps Lock — обычный Caps Lock.");
            Line(b, "Все клавиши меняются на вкладке «Меню и клавиши» в настройках.");

            Head(b, "Где что находится");
            Line(b, "Значок в правом нижнем углу (иногда под стрелкой «^»). На нём язык: RU или EN.");
            Line(b, "   Цвет плашки: тёмно-синий — работает, жёлтый — автопереключение выключено,");
            Line(b, "   серый — программа выключена (или не работает без ключа), красный — программа молчит (ввод пароля).");
            Line(b, "Правый щелчок по значку: включить и выключить программу и автопереключение, режим");
            Line(b, "   исправления опечаток, «Не исправлять слова в этой программе», «Молчать 2 минуты»,");
            Line(b, "   история буфера, настройки, лицензия, справка, вводный курс, выход.");
            Line(b, "Вводный курс — несколько шагов с главными настройками: опечатки, что делать, если программа");
            Line(b, "   не уверена, большие буквы, ваш род, клавиша отмены, запуск с Windows. Открывается сам при первом");
            Line(b, "   запуске; потом — правый щелчок по значку → «Вводный курс…».");
            Line(b, "Новая установка сразу исправляет опечатки в полную силу (режим «Смелое»), а если программа");
            Line(b, "   не уверена — показывает варианты под словом. Поменять — «Основное» → «Исправление опечаток».");
            Line(b, "Настройки: «Основное», «Меню и клавиши», «Слова», «Автозамена», «Буфер»,");
            Line(b, "   «Где не вмешиваться», «О программе» (версия, что нового, лицензия, диагностика).");
            Line(b, "«Основное» → «Дополнительно»: Caps Lock и две заглавные, большая буква в начале предложения,");
            Line(b, "   аббревиатуры и организации, запоминание новых слов, звук при смене раскладки,");
            Line(b, "   Caps Lock как переключатель раскладки.");
            Line(b, "   Большая буква в начале: английское слово в начале поля или строки (логин, адрес на сайте)");
            Line(b, "   остаётся с маленькой; в адресной строке и полях почты большой буквы нет совсем.");
            Line(b, "Адрес почты или сайта в другой раскладке и Enter: адрес переводится, перенос строки не ставится;");
            Line(b, "   следующий Enter — как обычно (перенос строки, отправка, переход на сайт).");
            Line(b, "Имя файла («Сохранить как», переименование): если справа от курсора расширение (.docx),");
            Line(b, "   пробел после слова ставится, только если вы продолжаете имя, — перед расширением его нет.");
            Line(b, "«Где не вмешиваться»: программы, в которых слова не исправляются, полноэкранные окна.");
            Line(b, "Программа не может печатать в окнах, запущенных от имени администратора, если сама");
            Line(b, "   запущена без этих прав.");

            Head(b, "Лицензия");
            Line(b, "Первые 30 дней программа работает полностью. Затем без ключа 30 дней работает только");
            Line(b, "   смена раскладки, а потом программа перестаёт работать до ввода ключа.");
            Line(b, "Ключ вводится: правый щелчок по значку → «Лицензия…» или «О программе» → «Ввести ключ…».");
            Line(b, "   Интернет для этого не нужен.");

            Head(b, "Пароли и личные данные");
            Line(b, "В полях пароля и на страницах входа программа молчит и ничего не запоминает.");
            Line(b, "   Слова в заголовке окна, при которых она молчит, — вкладка «Где не вмешиваться».");
            Line(b, "История буфера хранится на диске в зашифрованном виде и не записывает то,");
            Line(b, "   что менеджеры паролей пометили как секретное.");
            Line(b, "Подробный журнал записывает каждую клавишу: включайте его только для разбора ошибок");
            Line(b, "   («О программе» → «Диагностика…»). Пока он включён, подсказка у значка в трее об этом предупреждает.");

            // AppendText leaves the caret at the end of the text; moving it to the start and
            // scrolling makes the window open at the top.
            b.SelectionStart = 0;
            b.ScrollToCaret();
        }
    }
}
