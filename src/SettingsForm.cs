/*
 * Builds a tabbed settings dialog from the live settings object `SettingsStore.Current` and writes
 * the edits back only when Save is pressed. Each Build* method fills one tab. Pins, word rules,
 * hotkeys and menu order are edited in working copies held in fields: `_pinList`, `_wordRows`,
 * `_hkBoxes` and the items of `_menuList`. `Apply` then copies every control and working list into
 * the settings, replaces the pinned store, pushes unpinned texts back into the clipboard history
 * and saves. The constructor must run every Build* method before `MakeContentStretchable` and
 * `FitToContent`, because both walk the controls those methods create. The diagnostics dialog and
 * "forget everything learned" act outside `Apply`: one writes into the settings at once, the other
 * clears `WordLearner` at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace KeyReverse
{
    sealed class SettingsForm : Form
    {
        private readonly TrayApp _app;
        /// <summary>
        /// The live settings object itself, not a copy. Cancel works only because nothing touches
        /// it before `Apply`, apart from the diagnostics dialog on OK.
        /// </summary>
        private readonly AppSettings _s;

        private CheckBox _chkEnabled, _chkAuto, _chkCaps, _chkTwo, _chkSentence, _chkOrg, _chkNames, _chkSound, _chkCapsSwitch, _chkAutostart, _chkLearnWords;
        private ComboBox _cmbMode, _cmbSound, _cmbDoubt, _cmbGender, _cmbLearn;
        private Button _btnInstall;
        private CheckBox _chkDoubleShift, _chkDblBs, _chkMenu;
        private CheckBox _chkFull, _chkPwd;
        private ListEditor _exclusions, _pwdWords;
        private CheckBox _chkSnippets;
        private DataGridView _grid;
        private NumericUpDown _numClip;
        private CheckBox _chkClip, _chkClipPersist;
        /// <summary>
        /// Working copy of the pinned store, built from `Copy()` of each item. Reorder, edit, group
        /// and delete all act here, and the store sees the result only through
        /// `PinnedStore.Replace` in `Apply`.
        /// </summary>
        private List<PinnedItem> _pinList;
        private ListView _pinView, _histView;
        private TextBox _pinInput;
        private CheckedListBox _menuList;   // пункты меню действий (порядок, видимость)
        private HotkeyBox _selKeyBox;
        private Label _selKeyInfo;
        /// <summary>
        /// These values are also the item indices of `_wordRule` and the first sort key of the word
        /// list, so the combo items and the constants must stay in the same order.
        /// </summary>
        private const int KKeep = 0;        // виды правил для слов
        private const int KNoTypo = 1;
        private const int KConvert = 2;
        private const int KFix = 3;
        /// <summary>
        /// Every word rule from five settings lists merged into one list. `Apply` splits it back by
        /// `Kind` and `Learned`.
        /// </summary>
        private List<WordRow> _wordRows;
        private ListView _wordView;
        private TextBox _wordInput, _wordFix, _wordFilter;
        private ComboBox _wordRule;
        private Label _wordHint, _wordArrow;
        private readonly TabControl _tabs = new TabControl();
        /// <summary>
        /// One box per `HotkeyDefs` entry, at the same index. They are never placed on a page and
        /// only hold the values edited through `_selKeyBox` and the "other keys" boxes; `Apply`
        /// reads them from here.
        /// </summary>
        private readonly List<HotkeyBox> _hkBoxes = new List<HotkeyBox>();
        /// <summary>
        /// In `Apply` each text here is pushed into clipboard history, unless it was pinned again
        /// before Save.
        /// </summary>
        private readonly List<string> _unpinned = new List<string>();   // откреплённое: попадёт обратно в историю

        /// <summary>
        /// Клавиши действий: подпись, чтение и запись в настройках, клавиша по умолчанию.
        /// </summary>
        private static readonly HotkeyDef[] HotkeyDefs =
        {
            new HotkeyDef("Исправить раскладку последнего слова (после автоисправления — отменить его)",
                          s => s.HkConvertWord, (s, h) => s.HkConvertWord = h, new Hotkey((int)Keys.Pause, false, false, false, false)),
            new HotkeyDef("Исправить раскладку выделенного текста",
                          s => s.HkConvertSelection, (s, h) => s.HkConvertSelection = h, new Hotkey((int)Keys.Pause, false, false, true, false)),
            new HotkeyDef("Регистр и число: список вариантов для слова или выделения",
                          s => s.HkCase, (s, h) => s.HkCase = h, new Hotkey((int)Keys.Cancel, true, false, false, false)),
            new HotkeyDef("Транслитерация слова или выделения (привет ↔ privet)",
                          s => s.HkTranslit, (s, h) => s.HkTranslit = h, new Hotkey((int)Keys.Pause, false, true, false, false)),
            new HotkeyDef("Проверить орфографию слова или выделения",
                          s => s.HkSpell, (s, h) => s.HkSpell = h, new Hotkey((int)Keys.Cancel, true, false, true, false)),
            new HotkeyDef("Открыть историю буфера обмена",
                          s => s.HkClipboard, (s, h) => s.HkClipboard = h, new Hotkey((int)Keys.V, true, true, false, false)),
            new HotkeyDef("Вставить текст без форматирования",
                          s => s.HkPastePlain, (s, h) => s.HkPastePlain = h, new Hotkey((int)Keys.V, true, false, true, false)),
            new HotkeyDef("Молчать 2 минуты (для ввода пароля)",
                          s => s.HkSilence, (s, h) => s.HkSilence = h, new Hotkey((int)Keys.Scroll, false, false, false, false)),
            new HotkeyDef("Переключить раскладку (следующая из списка Windows)",
                          s => s.HkSwitchLayout, (s, h) => s.HkSwitchLayout = h, null),
            new HotkeyDef("Включить / выключить автопереключение",
                          s => s.HkToggleAuto, (s, h) => s.HkToggleAuto = h, null)
        };

        /// <summary>
        /// One action hotkey. The position of each entry in `HotkeyDefs` is its identity:
        /// `MenuKeyIndex`, the index list of the "other keys" block and `_hkBoxes` all refer to
        /// entries by that position.
        /// </summary>
        sealed class HotkeyDef
        {
            public string Caption;
            public Func<AppSettings, Hotkey> Get;
            public Action<AppSettings, Hotkey> Set;
            public Hotkey Default;   // null — без сочетания по умолчанию
            public HotkeyDef(string c, Func<AppSettings, Hotkey> g, Action<AppSettings, Hotkey> st, Hotkey d)
            {
                Caption = c;
                Get = g;
                Set = st;
                Default = d;
            }
        }

        // Пункты меню, у которых есть своя клавиша: номер строки в HotkeyDefs
        static readonly Dictionary<string, int> MenuKeyIndex = new Dictionary<string, int>
        {
            { "layout", 0 }, { "cycle", 2 }, { "translit", 3 }, { "spell", 4 }
        };

        /// <summary>
        /// One row of the menu list. `CheckedListBox` draws the item text through `ToString`, and
        /// `Key` is a closure set by `FillMenuList`.
        /// </summary>
        sealed class MenuListItem
        {
            public string Id, Title;
            public Func<string> Key;

            public override string ToString()
            {
                string k = Key == null ? "" : Key();   // клавиша читается при каждой отрисовке строки
                // With no key the row shows only the title. With key text "X" it shows the title,
                // five spaces and "[X]".
                return String.IsNullOrEmpty(k)
                    ? Title
                    : Title + "     [" + k + "]";
            }
        }

        /// <summary>
        /// Builds every tab from `_s`, then the bottom buttons, then anchoring and sizing. The
        /// Build* order also gives the order of the tabs.
        /// </summary>
        public SettingsForm(TrayApp app)
        {
            _app = app;
            _s = SettingsStore.Current;
            Text = "KeyReverse — настройки";
            Font = new Font("Segoe UI", 9.5f);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimumSize = new Size(760, 520);
            ClientSize = new Size(930, 640);
            // If the icon can't be extracted from the executable, the error is swallowed and the
            // form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(SettingsStore.ExePath); } catch { }
            // `KeyPreview` lets the form see F1 before the focused control does, so help opens
            // from any tab.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.F1) { HelpForm.ShowHelp(); e.Handled = true; } };

            // Fixed starting bounds. The tabs become anchored on all four sides only after all
            // pages exist.
            _tabs.SetBounds(8, 8, 914, 580);
            _tabs.Multiline = false;
            Controls.Add(_tabs);

            // `BuildMenuAndKeys` fills `_hkBoxes`, and the key closures in the menu list read from
            // it.
            BuildGeneral();
            BuildMenuAndKeys();
            BuildWords();
            BuildSnippets();
            BuildClipboard();
            BuildWhere();
            BuildAbout();

            var ok = new Button { Left = 694, Top = 598, Width = 110, Height = 32, Text = "Сохранить", Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            var cancel = new Button { Left = 812, Top = 598, Width = 110, Height = 32, Text = "Отмена", DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            // Save runs `Apply` before closing. Cancel closes through its own `DialogResult`
            // without touching settings.
            ok.Click += (s, e) => { Apply(); DialogResult = DialogResult.OK; Close(); };
            var help = new Button { Left = 8, Top = 598, Width = 130, Height = 32, Text = "Справка (F1)", Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            help.Click += (s, e) => HelpForm.ShowHelp();
            Controls.AddRange(new Control[] { help, ok, cancel });
            // Enter clicks Save and Esc clicks Cancel, unless a control takes the key first.
            AcceptButton = ok;
            CancelButton = cancel;

            // По ширине растягиваются только таблицы-списки и кнопки у правого края;
            // подписи и флажки не трогаем
            _tabs.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // Anchors go on before `FitToContent` enlarges the client area, so the extra width and
            // height flow into the anchored lists and buttons.
            MakeContentStretchable();
            FitToContent();
        }

        /// <summary>Привязывает содержимое вкладок к краям окна: списки и таблицы растягиваются,
        /// кнопки справа следуют за правым краем. Элементы с именем "fixed" не трогаются.</summary>
        private void MakeContentStretchable()
        {
            // Only direct children of each page are visited. Controls inside panels, such as the
            // "Дополнительно" block, keep their default anchoring.
            foreach (TabPage p in _tabs.TabPages)
                foreach (Control c in p.Controls)
                {
                    // Name "fixed" opts a control out; the lists on "Где не вмешиваться" and the
                    // changelog box use it.
                    if (c.Name == "fixed") continue;
                    // Grids, list editors, nested tab controls and multiline text boxes stretch in
                    // both directions.
                    if (c is TabControl || c is ListEditor || c is DataGridView || (c is TextBox && ((TextBox)c).Multiline))
                        c.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                    else if (c is ListView)
                        c.Anchor = c.Height >= 250
                            ? AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
                            : AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                    else if (c is Button && c.Left >= 640)
                        c.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                    else if (c is Label && c.Width >= 600)
                        c.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                }
        }

        /// <summary>Ширина и высота окна по содержимому всех вкладок; окно можно только
        /// увеличить, но не больше рабочей области экрана.</summary>
        void FitToContent()
        {
            // Largest right and bottom edge over every control on every page. Hidden controls
            // count as well, so the window is sized for the expanded "Дополнительно" block.
            int contentRight = 0, contentBottom = 0;
            foreach (TabPage p in _tabs.TabPages)
                foreach (Control c in p.Controls)
                {
                    contentRight = Math.Max(contentRight, c.Right);    // Right/Bottom — координаты области страницы
                    contentBottom = Math.Max(contentBottom, c.Bottom);
                }
            // The gap between the tab control and its display rectangle is the space taken by the
            // tab frame and the row of tab headers.
            int chrome = _tabs.Width - _tabs.DisplayRectangle.Width,    // ширина рамки страницы вкладок
                vChrome = _tabs.Height - _tabs.DisplayRectangle.Height; // высота ряда заголовков
            // Example: content right 874 with chrome 8 gives w = 874 + 8 + 24 + 16 = 922. Math.Max
            // then keeps the current width of 930, so the window never shrinks.
            int w = contentRight + chrome + 24 + 16,      // + полоса прокрутки страницы + поля
                h = contentBottom + vChrome + 16 + 16 + 56;  // + непрокручиваемая строка кнопок
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Clamped to the primary screen's working area, minus 40 in width and 90 in height,
            // and never below the current client size.
            w = Math.Max(ClientSize.Width, Math.Min(w, wa.Width - 40));
            h = Math.Max(ClientSize.Height, Math.Min(h, wa.Height - 90));
            ClientSize = new Size(w, h);
        }

        /// <summary>
        /// `AutoScroll` lets a page scroll when the window is smaller than its content.
        /// </summary>
        private TabPage Page(string title)
        {
            var p = new TabPage(title) { AutoScroll = true, Padding = new Padding(8), UseVisualStyleBackColor = true };
            _tabs.TabPages.Add(p);
            return p;
        }

        /// <summary>
        /// `y` is the running vertical cursor of the page. Each checkbox moves it down by its
        /// height plus a 4-pixel gap.
        /// </summary>
        private static CheckBox Chk(Control parent, string text, ref int y, bool value, int h = 24)
        {
            var box = new CheckBox { Left = 14, Top = y, Width = 850, Height = h, Text = text, Checked = value };
            parent.Controls.Add(box);
            y += h + 4;
            return box;
        }

        /// <summary>
        /// Grey explanatory label that advances the cursor like `Chk`; callers recolour the
        /// returned label when needed.
        /// </summary>
        private static Label Note(Control parent, string text, ref int y, int h = 40)
        {
            var lbl = new Label { Left = 14, Top = y, Width = 850, Height = h, Text = text, ForeColor = SystemColors.GrayText };
            parent.Controls.Add(lbl);
            y += h + 4;
            return lbl;
        }

        /// <summary>
        /// Label on the left and number box at x 450, on one 32-pixel row.
        /// </summary>
        private static NumericUpDown Num(Control parent, string label, ref int y, int min, int max, int value)
        {
            var lbl = new Label { Left = 14, Top = y + 3, Width = 430, Text = label };
            // `Minimum` and `Maximum` are set before `Value`, and `Value` is clamped, because
            // `NumericUpDown` throws when `Value` lies outside its range. A stored 1000 with a
            // maximum of 500 shows 500.
            var num = new NumericUpDown { Left = 450, Top = y, Width = 70, Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)) };
            parent.Controls.Add(lbl);
            parent.Controls.Add(num);
            y += 32;
            return num;
        }

        /// <summary>
        /// Places a button at an explicit position. Unlike `Chk` and `Note`, it moves no cursor.
        /// </summary>
        private static Button Btn(Control parent, string text, int x, int y, int w, EventHandler click)
        {
            var b = new Button { Left = x, Top = y, Width = w, Height = 30, Text = text };
            b.Click += click;
            parent.Controls.Add(b);
            return b;
        }

        private void BuildSnippets()
        {
            var pg = Page("Автозамена");
            int y = 10;
            _chkSnippets = Chk(pg, "Включить автозамену сокращений (срабатывает после пробела)", ref y, _s.SnippetsEnabled);

            Note(pg, "Слева — что набираете, справа — на что заменить. Можно использовать {date}, {time}, {datetime}; перенос строки — Enter внутри ячейки (Ctrl+Enter).", ref y, 44);

            // Editable grid of trigger/replacement pairs. The empty "new row" at the bottom adds
            // entries, and `Apply` skips it.
            _grid = new DataGridView
            {
                Left = 14, Top = y, Width = 650, Height = 330,
                AllowUserToAddRows = true, AllowUserToDeleteRows = true,
                RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = SystemColors.Window, SelectionMode = DataGridViewSelectionMode.FullRowSelect
            };
            _grid.Columns.Add("trigger", "Сокращение");
            _grid.Columns.Add("text", "Заменять на");
            // Fill weights 25 and 75 split the grid width between trigger and text in a 1:3 ratio.
            _grid.Columns[0].FillWeight = 25;
            _grid.Columns[1].FillWeight = 75;
            _grid.Columns[1].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            // Rows grow to fit wrapped multi-line replacements instead of cutting them off.
            _grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;   // строки с переносами — целиком
            foreach (var sn in _s.Snippets)
                _grid.Rows.Add(sn.Trigger, sn.Text);
            pg.Controls.Add(_grid);
        }

        private void BuildClipboard()
        {
            var pg = Page("Буфер");
            int y = 10;
            _chkClip = Chk(pg, "Помнить историю буфера обмена", ref y, _s.ClipboardEnabled);
            // The stored limit is clamped into 5–500 for display.
            _numClip = Num(pg, "Сколько записей хранить:", ref y, 5, 500, _s.ClipboardMax);
            _chkClipPersist = Chk(pg, "Сохранять историю между запусками (в зашифрованном файле на этом компьютере)", ref y, _s.ClipboardPersist);
            Note(pg, "Пароли из менеджеров паролей в историю не попадают.", ref y, 22);

            y += 6;
            // Each pin is copied, so edits here leave `PinnedStore` untouched until `Apply`, and
            // Cancel discards them.
            _pinList = PinnedStore.Items.Select(x => x.Copy()).ToList();
            pg.Controls.Add(new Label { Left = 14, Top = y, Width = 880, Height = 44, Text = "Закреплённое: адрес, реквизиты, подпись — всё, что часто вставляете. Порядок как в окне истории буфера (клавиши 1–9 вставляют сразу). Записи одной группы стоят рядом под общим заголовком." });
            y += 48;
            _pinView = new ListView
            {
                Left = 14, Top = y, Width = 640, Height = 200,
                View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
                GridLines = true
            };
            _pinView.Columns.Add("№", 40);
            _pinView.Columns.Add("Группа", 150);
            _pinView.Columns.Add("Текст (при наведении виден весь)", 420);
            pg.Controls.Add(_pinView);
            // Полный текст записи — во всплывающей подсказке при наведении мыши
            HoverTips.Attach(_pinView, it => it.Index >= 0 && it.Index < _pinList.Count ? _pinList[it.Index].Text : null, 2);

            // `bx` and `by` are captured by the `pb` lambda. `by` grows by 32 on every call, so
            // the five buttons stack down beside the pin list.
            int bx = 664, by = y;
            Func<string, EventHandler, Button> pb = (text, click) =>
            {
                var b = Btn(pg, text, bx, by, 170, click);
                by += 32;
                return b;
            };
            pb("▲ Выше", (s, e) => { MovePin(-1); });
            pb("▼ Ниже", (s, e) => { MovePin(1); });
            pb("Группа…", (s, e) => { SetPinTag(); });
            pb("Править текст…", (s, e) => { EditPin(); });
            pb("Открепить (в историю)", (s, e) => { DeletePin(); });
            // Skips the pin list's height of 200 plus an 8-pixel gap.
            y += 208;

            _pinInput = new TextBox { Left = 14, Top = y + 1, Width = 490 };
            pg.Controls.Add(_pinInput);
            Btn(pg, "Добавить", 514, y - 2, 140, (s, e) => { AddPin(_pinInput.Text); _pinInput.Clear(); });
            // Enter in the input box pins the text and clears the box, the same as the "Добавить"
            // button.
            _pinInput.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    AddPin(_pinInput.Text);
                    _pinInput.Clear();
                }
            };

            y += 40;
            pg.Controls.Add(new Label { Left = 14, Top = y, Width = 880, Height = 22, Text = "История буфера обмена (★ — уже закреплено). Выберите запись и закрепите её:" });
            y += 24;
            _histView = new ListView
            {
                Left = 14, Top = y, Width = 640, Height = 190,
                View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
                GridLines = true
            };
            _histView.Columns.Add("", 30);
            _histView.Columns.Add("Текст (при наведении виден весь)", 580);
            pg.Controls.Add(_histView);
            // Each history row keeps its full text in `Tag`; the list shows only a preview, and
            // the tooltip and both action buttons read the full text.
            HoverTips.Attach(_histView, it => it.Tag as string, 1);
            Btn(pg, "★ Закрепить выбранное", 664, y, 170, (s, e) =>
            {
                // With no row selected the button does nothing.
                if (_histView.SelectedItems.Count == 0) return;
                AddPin((string)_histView.SelectedItems[0].Tag);
            });
            Btn(pg, "Удалить из истории", 664, y + 32, 170, (s, e) =>
            {
                // Without a running app there is no history to change.
                if (_histView.SelectedItems.Count == 0 || _app == null) return;
                _app.Clips.Remove((string)_histView.SelectedItems[0].Tag);
                RefreshHistView();
            });
            Btn(pg, "Очистить всю историю", 664, y + 64, 170, (s, e) =>
            {
                if (MessageBox.Show(this, "Стереть всю историю буфера? Закреплённое останется.", "KeyReverse",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                _app.Clips.Clear();
                RefreshHistView();
            });

            // History can change while the dialog is open, so it is rebuilt every time the
            // clipboard tab is selected.
            _tabs.SelectedIndexChanged += (s, e) => { if (_tabs.SelectedTab == pg) RefreshHistView(); };

            // Initial fill with nothing selected. This also fills the history list, because
            // `_histView` exists by now.
            RefreshPinView(-1);
            RefreshHistView();
        }

        /// <summary>
        /// Rebuilds the pin list from `_pinList`, numbering rows from 1 to match the history
        /// window. Then it selects and scrolls to `select` when that index is valid.
        /// </summary>
        private void RefreshPinView(int select = -1)
        {
            _pinView.BeginUpdate();
            _pinView.Items.Clear();
            for (int i = 0; i < _pinList.Count; i++)
            {
                var it = new ListViewItem((i + 1).ToString());
                it.SubItems.Add(_pinList[i].Tag ?? "");
                it.SubItems.Add(InputEngine.Preview(_pinList[i].Text));
                _pinView.Items.Add(it);
            }
            _pinView.EndUpdate();
            // A `select` of -1, or one past the end, leaves nothing selected.
            if (select >= 0 && select < _pinView.Items.Count)
            {
                _pinView.Items[select].Selected = true;
                _pinView.Items[select].EnsureVisible();
            }
            if (_histView != null) RefreshHistView();    // ★ у уже закреплённых
        }

        private void RefreshHistView()
        {
            if (_histView == null) return;
            _histView.BeginUpdate();
            _histView.Items.Clear();
            // With no app the history list stays empty.
            foreach (var c in _app != null ? _app.Clips.Items : new List<ClipItem>())
            {
                // A history entry counts as pinned when its normalized text equals the normalized
                // text of any pin. Every history entry is compared against every pin.
                bool pinned = _pinList.Any(x => PinnedStore.Norm(x.Text) == PinnedStore.Norm(c.Text));
                var it = new ListViewItem(pinned ? "★" : "") { Tag = c.Text };
                it.SubItems.Add(InputEngine.Preview(c.Text));
                if (pinned) it.ForeColor = SystemColors.GrayText;
                _histView.Items.Add(it);
            }
            _histView.EndUpdate();
        }

        /// <summary>Выделенная строка закреплённых (-1 — ничего не выделено).</summary>
        private int SelectedPin { get { return _pinView.SelectedIndices.Count == 0 ? -1 : _pinView.SelectedIndices[0]; } }

        private void AddPin(string text)
        {
            // Text is stored in normalized form. Input that normalizes to an empty string is
            // ignored.
            string t = PinnedStore.Norm(text);
            if (t.Length == 0) return;
            int dup = _pinList.FindIndex(x => PinnedStore.Norm(x.Text) == t);
            // A duplicate is not added a second time; the existing pin is selected instead.
            if (dup >= 0) { RefreshPinView(dup); return; }      // уже закреплено: найти и показать
            // Pins are capped at PinnedStore.MaxItems; the message reuses the same number.
            if (_pinList.Count >= PinnedStore.MaxItems)
            {
                MessageBox.Show(this, "Можно закрепить не больше " + PinnedStore.MaxItems + " записей.", "KeyReverse");
                return;
            }
            // The new pin has no group and goes to the end of the list, where it is selected.
            _pinList.Add(new PinnedItem { Text = t });
            RefreshPinView(_pinList.Count - 1);
        }

        private void MovePin(int delta)
        {
            // Swaps the selected pin with its neighbour. With pin 2 selected and `delta` -1, pins
            // 2 and 1 trade places and row 1 is selected. Moves past either end are ignored.
            int i = SelectedPin, j = i + delta;
            if (i < 0 || j < 0 || j >= _pinList.Count) return;
            var x = _pinList[i];
            _pinList[i] = _pinList[j];
            _pinList[j] = x;
            RefreshPinView(j);
        }

        private void SetPinTag()
        {
            int i = SelectedPin;
            if (i < 0) return;
            // The dialog is offered every existing non-blank group name, each only once.
            var groups = _pinList.Select(x => x.Tag).Where(x => !String.IsNullOrWhiteSpace(x)).Distinct();
            var tag = Dialogs.AskTag(this, groups, _pinList[i].Tag);
            // Null means the dialog was cancelled. An empty answer removes the pin from its group
            // by setting its `Tag` to null.
            if (tag == null) return;
            var cur = _pinList[i];          // сама запись: после группировки у неё может быть другой номер
            cur.Tag = tag.Length == 0 ? null : tag;
            // Regrouping can move the pin, so it is looked up again by reference and reselected.
            GroupPins();
            RefreshPinView(_pinList.IndexOf(cur));
        }

        private void EditPin()
        {
            int i = SelectedPin;
            if (i < 0) return;
            string t = Dialogs.AskText(this, "Текст закреплённой записи", _pinList[i].Text);
            // Cancel, or text that normalizes to empty, keeps the old text.
            if (t == null || PinnedStore.Norm(t).Length == 0) return;
            _pinList[i].Text = PinnedStore.Norm(t);
            RefreshPinView(i);
        }

        private void DeletePin()
        {
            int i = SelectedPin;
            if (i < 0) return;
            // The removed text is remembered so `Apply` can return it to history.
            _unpinned.Add(_pinList[i].Text);    // вернётся в историю после «Сохранить»
            _pinList.RemoveAt(i);
            // Selects the pin that moved into the same row, or the new last row. When the list
            // becomes empty, Math.Min(i, -1) gives -1 and nothing is selected.
            RefreshPinView(Math.Min(i, _pinList.Count - 1));
        }

        /// <summary>Переставляет закреплённые по группам, сохраняя порядок внутри группы
        /// и порядок самих групп, в каком они впервые встретились.</summary>
        private void GroupPins()
        {
            // Group keys in order of first appearance, with a null tag and an empty tag treated as
            // the same group.
            var order = new List<string>();
            foreach (var p in _pinList)
            {
                string t = p.Tag ?? "";
                if (!order.Contains(t)) order.Add(t);
            }
            // LINQ `OrderBy` is a stable sort, so pins keep their order inside a group. Example:
            // tags A, B, A, none give the order [A, B, ""], and the list becomes A, A, B, none.
            _pinList = _pinList.OrderBy(x => order.IndexOf(x.Tag ?? "")).ToList();
            // Refreshes with no selection. `SetPinTag` refreshes again afterwards to select the
            // moved pin.
            RefreshPinView();
        }

        private void BuildGeneral()
        {
            // Main options, including a collapsible "Дополнительно" block whose position is set by
            // the `layout` closure.
            var pg = Page("Основное");
            int y = 10;
            _chkEnabled = Chk(pg, "Программа включена", ref y, _s.Enabled);
            _chkAuto = Chk(pg, "Менять раскладку автоматически после пробела, если слово набрано не в той раскладке", ref y, _s.AutoSwitch);

            var lbl = new Label { Left = 14, Top = y + 3, Width = 190, Text = "Исправление опечаток:" };
            _cmbMode = new ComboBox { Left = 210, Top = y, Width = 560, DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbMode.Items.AddRange(new object[]
            {
                "Только раскладка: опечатки не исправлять",
                "Обычное: исправлять явные опечатки (рекомендуется)",
                "Смелое: исправлять и спорные случаи (берётся первая подсказка словаря)"
            });
            // The stored index is clamped to the three items, because setting `SelectedIndex`
            // outside the item range throws.
            _cmbMode.SelectedIndex = Math.Max(0, Math.Min(2, _s.CorrectionMode));
            pg.Controls.Add(lbl);
            pg.Controls.Add(_cmbMode);
            y += 34;
            Note(pg, "«Смелое» ловит больше опечаток, но чаще ошибается. Слова до 3 букв опечатками не считаются.", ref y, 24);

            var lblD = new Label { Left = 14, Top = y + 3, Width = 190, Text = "Сомнительные исправления:" };
            _cmbDoubt = new ComboBox { Left = 210, Top = y, Width = 560, DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbDoubt.Items.AddRange(new object[]
            {
                "Подсказывать под словом (рекомендуется)",
                "Исправлять сами",
                "Не трогать"
            });
            _cmbDoubt.SelectedIndex = Math.Max(0, Math.Min(2, _s.DoubtfulMode));
            pg.Controls.Add(lblD);
            pg.Controls.Add(_cmbDoubt);
            y += 34;
            Note(pg, "Сомнительное — редкое слово или несколько ошибок сразу. Подсказка: ↑ ↓ выбрать, Enter или Pause — принять, продолжили печатать — подсказка исчезнет.", ref y, 40);

            var lblL = new Label { Left = 14, Top = y + 3, Width = 190, Text = "Самообучение:" };
            _cmbLearn = new ComboBox { Left = 210, Top = y, Width = 560, DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbLearn.Items.AddRange(new object[]
            {
                "Спрашивать «Запомнить?» (рекомендуется)",
                "Запоминать само",
                "Не запоминать"
            });
            _cmbLearn.SelectedIndex = Math.Max(0, Math.Min(2, _s.LearnMode));
            pg.Controls.Add(lblL);
            pg.Controls.Add(_cmbLearn);
            y += 34;
            // The timeout shown in the note comes from `LearnGate.AskSeconds`, so the text follows
            // that value.
            Note(pg, "Вы отменили исправление, перевели слово сами или стёрли исправление — программа может запомнить это на будущее. Окошко «Запомнить?» появляется под словом, печатать можно дальше; нет ответа " + LearnGate.AskSeconds + " секунд — не запоминается.", ref y, 40);

            // The red dictionary warning appears only when the Russian or English dictionary is
            // unavailable.
            if (!SpellService.IsAvailable(Lang.Ru) || !SpellService.IsAvailable(Lang.En))
                Note(pg, DictionaryStatus(), ref y, 70).ForeColor = Color.Firebrick;

            // The checkbox state comes from `Autostart.IsEnabled()`, not from a settings field,
            // and `Apply` writes it back through `Autostart.Set`.
            _chkAutostart = Chk(pg, "Запускать вместе с Windows", ref y, Autostart.IsEnabled());

            // «Дополнительно»: редко нужное спрятано, одно нажатие раскрывает
            var advToggle = new Button { Left = 14, Top = y, Width = 200, Height = 28, Text = "Дополнительно ▸" };
            pg.Controls.Add(advToggle);
            // The advanced block is built in its own panel with its own cursor `a`, which starts
            // at 0 inside the panel.
            var adv = new Panel { Left = 0, Width = 880, Visible = false };

            int a = 0;
            _chkCaps = Chk(adv, "Исправлять случайный Caps Lock: «пРИВЕТ» → «Привет» (и выключать Caps Lock)", ref a, _s.FixCapsLock);
            _chkTwo = Chk(adv, "Исправлять две заглавные буквы в начале слова: «ПРивет» → «Привет»", ref a, _s.FixTwoCapitals);
            _chkSentence = Chk(adv, "Первая буква предложения — большая: в начале текста, с новой строки и после точки, восклицательного или вопросительного знака", ref a, _s.CapitalizeSentences);
            _chkOrg = Chk(adv, "Аббревиатуры и организации: «мвд» → «МВД», «ООО ромашка» → «ООО «Ромашка»», «ИП иванов иван» → «ИП Иванов Иван»", ref a, _s.OrgNames);
            _chkNames = Chk(adv, "Имена и названия — с большой буквы: «иван петров» → «Иван Петров», «москва» → «Москва», «i» → «I»", ref a, _s.ProperNames);

            var lblG = new Label { Left = 40, Top = a + 4, Width = 110, Text = "Ваш род:" };
            _cmbGender = new ComboBox { Left = 154, Top = a, Width = 560, DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbGender.Items.AddRange(new object[]
            {
                "определять по тому, как вы пишете о себе («я сказал» / «я сказала»)",
                "мужской: «я сказала» → «я сказал»",
                "женский: «я сказал» → «я сказала»",
                "не исправлять род (и «она сказал» тоже)"
            });
            _cmbGender.SelectedIndex = Math.Max(0, Math.Min(3, _s.UserGender));
            adv.Controls.Add(lblG);
            adv.Controls.Add(_cmbGender);
            a += 34;

            _chkLearnWords = Chk(adv, "Запоминать слова, которых нет в словаре, после трёх верных наборов (вкладка «Слова»)", ref a, _s.AutoLearnWords);
            _chkSound = Chk(adv, "Звук при автоматической смене раскладки", ref a, _s.SoundOnSwitch);

            var lblT = new Label { Left = 40, Top = a + 4, Width = 110, Text = "Оформление:" };
            _cmbSound = new ComboBox { Left = 154, Top = a, Width = 260, DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbSound.Items.AddRange(SwitchSounds.Names);
            // Clamped to the number of sound names, so a stale theme index still selects a valid
            // item.
            _cmbSound.SelectedIndex = Math.Max(0, Math.Min(SwitchSounds.Names.Length - 1, _s.SoundTheme));
            adv.Controls.Add(lblT);
            adv.Controls.Add(_cmbSound);
            // "Прослушать" plays the currently selected theme, which need not be saved yet.
            Btn(adv, "Прослушать", 424, a - 1, 130, (s, e) => SwitchSounds.Preview(_cmbSound.SelectedIndex));
            a += 34;

            _chkCapsSwitch = Chk(adv, "Клавиша Caps Lock переключает раскладку (Shift + Caps Lock — обычный Caps Lock)", ref a, _s.CapsLockSwitchesLayout);
            // The panel is exactly as tall as its contents, so `adv.Bottom` marks where the tail
            // note can start.
            adv.Height = a;                  // высота панели = всё содержимое
            pg.Controls.Add(adv);

            // Подсказка под блоком «Дополнительно» видна всегда
            var tail = new Panel { Left = 0, Width = 880, Height = 40 };
            int b = 0;
            Note(tail, "Автопереключение ошиблось — сразу нажмите «Pause»: слово вернётся, а программа предложит запомнить это.", ref b, 24);
            pg.Controls.Add(tail);

            // Раскрытие и сворачивание «Дополнительно ▾/▸»
            bool advanced = false;
            Action layout = () =>
            {
                // Example: with the toggle's bottom at B, a closed block puts the tail at B + 10.
                // An open block puts the panel at B + 6 and the tail at B + 6 + a + 10.
                adv.Top = advToggle.Bottom + 6;
                adv.Visible = advanced;
                tail.Top = (advanced ? adv.Bottom : advToggle.Bottom) + 10;
                advToggle.Text = advanced ? "Дополнительно ▾" : "Дополнительно ▸";
            };
            advToggle.Click += (s, e) => { advanced = !advanced; layout(); };
            // Runs once at build time to place the collapsed layout; after that only the toggle
            // button calls it.
            layout();
        }

        /// <summary>
        /// Status text shown on two tabs. The advice sentence is appended only when at least one
        /// dictionary is missing.
        /// </summary>
        private static string DictionaryStatus()
        {
            string ru = SpellService.IsAvailable(Lang.Ru) ? "найден" : "НЕ найден";
            string en = SpellService.IsAvailable(Lang.En) ? "найден" : "НЕ найден";
            return
                "Словари встроены в программу (Hunspell, русский и английский), от Windows не зависят. Русский словарь: " + ru +
                ". Английский словарь: " + en + "." +
                (SpellService.IsAvailable(Lang.Ru) && SpellService.IsAvailable(Lang.En)
                    ? ""
                    : " Если словарь не найден, программа повреждена: скачайте её заново. Пока словаря нет, автопереключение работает по упрощённым правилам.");
        }

        /// <summary>Кнопка «Установить в систему…» / «Удалить программу…»</summary>
        private void OnInstallClick()
        {
            // When running from the installed location the button uninstalls; otherwise it offers
            // installation.
            if (Installer.IsRunningFromInstall())
            {
                var ans = MessageBox.Show(this,
                    "Удалить программу?\n\nДа — удалить вместе с настройками и историей.\nНет — удалить, но оставить данные.\nОтмена — ничего не делать.",
                    "Удаление KeyReverse", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                // Yes removes data as well, No keeps data, and Cancel stops here.
                if (ans == DialogResult.Cancel) return;
                Installer.Uninstall(ans == DialogResult.Yes);
                // The app exits right after uninstalling.
                _app.ExitApp();
                return;
            }
            string p;
            // Only an OK result with a returned path starts that path and exits. A failure to
            // start the process is swallowed, and the app still exits.
            if (Installer.ShowInstallDialog(false, out p) == DialogResult.OK && p != null)
            {
                try { System.Diagnostics.Process.Start(p); } catch { }
                _app.ExitApp();
            }
        }

        private void BuildMenuAndKeys()
        {
            var pg = Page("Меню и клавиши");
            // One hidden `HotkeyBox` per definition, at the same index as in `HotkeyDefs`, holding
            // the value being edited.
            foreach (var d in HotkeyDefs)
                _hkBoxes.Add(new HotkeyBox { Value = d.Get(_s) });
            int y = 10;

            _chkMenu = Chk(pg, "Показывать меню действий после выделения слова двойным Backspace", ref y, _s.SelectionMenu);
            _chkDblBs = Chk(pg, "Двойной Backspace после пробела выделяет последнее слово (стрелка ← добавляет предыдущие слова)", ref y, _s.DoubleBackspaceSelects);
            _chkDoubleShift = Chk(pg, "Двойное нажатие Shift тоже исправляет раскладку последнего слова (как Pause; для клавиатур без Pause)", ref y, _s.DoubleShiftConverts);
            y += 2;
            pg.Controls.Add(new Label { Left = 14, Top = y, Width = 840, Height = 22, Text = "Меню действий. Галочка — показывать пункт в меню. Выберите пункт, чтобы назначить ему клавишу." });
            int t = y + 26;

            // `CheckOnClick` toggles visibility with one click. The check state of each row is
            // what `Apply` reads as "shown in the menu".
            _menuList = new CheckedListBox { Left = 14, Top = t, Width = 440, Height = 216, CheckOnClick = true, IntegralHeight = false };
            // Rows come from the settings order. Rows whose ids are in `MenuHidden` are left
            // unchecked.
            FillMenuList(MenuCatalog.FullOrder(_s), _s.MenuHidden);
            pg.Controls.Add(_menuList);
            Btn(pg, "▲ Выше", 470, t, 125, (s, e) => MoveMenuItem(-1));
            Btn(pg, "▼ Ниже", 605, t, 125, (s, e) => MoveMenuItem(1));

            // Редактор клавиши выбранного пункта меню
            pg.Controls.Add(new Label { Left = 470, Top = t + 48, Width = 380, Height = 20, Text = "Клавиша выбранного пункта:" });
            // One shared editor for the selected menu row's key, refilled by
            // `UpdateSelectedKeyEditor` whenever the selection changes.
            _selKeyBox = new HotkeyBox { Left = 470, Top = t + 72, Width = 260 };
            pg.Controls.Add(_selKeyBox);
            _selKeyInfo = new Label { Left = 470, Top = t + 102, Width = 400, Height = 36, ForeColor = SystemColors.GrayText };
            pg.Controls.Add(_selKeyInfo);

            _menuList.SelectedIndexChanged += (s, e) => UpdateSelectedKeyEditor();
            _selKeyBox.ValueChanged += (s, e) =>
            {
                // Ignores changes that `UpdateSelectedKeyEditor` makes itself while loading a
                // value, so only user edits are copied.
                if (_selKeyUpdating) return;
                int ki = SelectedKeyIndex();
                if (ki < 0) return;
                // The edited key goes into the hidden box for that definition, which `Apply` reads
                // later.
                _hkBoxes[ki].Value = _selKeyBox.Value;
                // Row text reads the key each time it is drawn, so a repaint is enough to update
                // the bracketed key names.
                _menuList.Invalidate();    // названия клавиш в скобках пересчитать
            };
            // Selects the first row so the key editor starts filled.
            if (_menuList.Items.Count > 0) _menuList.SelectedIndex = 0;
            UpdateSelectedKeyEditor();

            int y2 = t + 228;
            pg.Controls.Add(new Label { Left = 14, Top = y2, Width = 840, Height = 22, Text = "Другие клавиши" });
            y2 += 26;
            var others = new List<HotkeyBox>();    // полный список для «Вернуть по умолчанию»
            // Клавиши действий, которых нет в списке меню выше
            foreach (int k in new[] { 1, 5, 6, 7, 8, 9 })
            {
                // `idx` is copied per loop pass so each `ValueChanged` handler writes to its own
                // definition.
                int idx = k;
                // `Tag` keeps the definition index so the reset button can find each box's
                // default.
                var hk = new HotkeyBox { Left = 460, Top = y2, Width = 230, Value = _hkBoxes[idx].Value, Tag = idx };
                // Значение сразу переносится в общий список полей
                hk.ValueChanged += (s, e) => _hkBoxes[idx].Value = hk.Value;
                // Label text is the definition's caption, so the label always matches the box
                // beside it.
                pg.Controls.Add(new Label { Left = 14, Top = y2 + 3, Width = 440, Text = HotkeyDefs[idx].Caption });
                pg.Controls.Add(hk);
                others.Add(hk);
                y2 += 32;
            }
            y2 += 4;
            Note(pg, "Щёлкните по полю и нажмите сочетание. Backspace или Delete — убрать клавишу.", ref y2, 22);
            Btn(pg, "Вернуть меню и клавиши по умолчанию", 14, y2 + 2, 320, (s, e) =>
            {
                // Resets every hidden box to its definition's default, null included, meaning no
                // key.
                for (int i = 0; i < HotkeyDefs.Length; i++)
                    _hkBoxes[i].Value = HotkeyDefs[i].Default;
                // The visible "other keys" boxes are reset too. Their `ValueChanged` handlers copy
                // the value into the hidden boxes again.
                foreach (var hk in others)
                    hk.Value = HotkeyDefs[(int)hk.Tag].Default;
                // Menu order goes back to catalog order with no rows hidden.
                FillMenuList(MenuCatalog.All.Select(kv => kv.Key).ToList(), DefaultHiddenMenu());
                if (_menuList.Items.Count > 0) _menuList.SelectedIndex = 0;
                UpdateSelectedKeyEditor();
            });
        }

        /// <summary>По умолчанию в меню видны все пункты</summary>
        private static List<string> DefaultHiddenMenu()
        {
            // A new empty list each call, so callers can't share or change a common instance.
            return new List<string>();
        }

        /// <summary>Номер строки HotkeyDefs выделенного пункта меню; -1 — своей клавиши нет</summary>
        private int SelectedKeyIndex()
        {
            // Returns -1 when nothing is selected or the selected id has no entry in
            // `MenuKeyIndex`. For "spell" it returns 4.
            var it = _menuList.SelectedItem as MenuListItem;
            int ki;
            return it != null && MenuKeyIndex.TryGetValue(it.Id, out ki) ? ki : -1;
        }

        /// <summary>Поле клавиши под выделенный пункт: своя клавиша — редактируется, нет — пустое</summary>
        private void UpdateSelectedKeyEditor()
        {
            var it = _menuList.SelectedItem as MenuListItem;
            int ki = SelectedKeyIndex();
            // The flag is set around the programmatic assignment, and `finally` clears it even if
            // the setter throws.
            _selKeyUpdating = true;
            try { _selKeyBox.Value = ki >= 0 ? _hkBoxes[ki].Value : null; }
            finally { _selKeyUpdating = false; }
            // Rows without their own key get a disabled, empty editor and an explanation.
            bool can = ki >= 0;
            _selKeyBox.Enabled = can;
            if (it == null) { _selKeyInfo.Text = ""; return; }
            _selKeyInfo.Text = can ? "" : "У этого пункта своей клавиши нет: он есть только в меню.";
        }

        private bool _selKeyUpdating;

        /// <summary>Заполняет список меню: отмечены — видимые пункты, без галочки — спрятанные.</summary>
        private void FillMenuList(List<string> order, List<string> hidden)
        {
            // Clears and refills the rows in the given order. Ids the catalog has no title for are
            // dropped, so they also drop out of the saved order.
            _menuList.Items.Clear();
            foreach (string id in order)
            {
                string title = MenuCatalog.TitleOf(id);
                if (title == null) continue;           // неизвестный в этой версии пункт — не показываем
                int ki;
                var item = new MenuListItem { Id = id, Title = title };
                if (MenuKeyIndex.TryGetValue(id, out ki))
                {
                    // `idx` is copied for the closure, which reads the key on every draw.
                    int idx = ki;
                    // Yields an empty string when the box is missing, has no value or has a `Vk`
                    // of 0, so the row shows only its title.
                    item.Key = () => _hkBoxes.Count > idx && _hkBoxes[idx].Value != null && _hkBoxes[idx].Value.Vk != 0
                        ? _hkBoxes[idx].Value.ToString() : "";
                }
                int i = _menuList.Items.Add(item);
                // A null `hidden` list checks every row.
                _menuList.SetItemChecked(i, hidden == null || !hidden.Contains(id));
            }
        }

        private void MoveMenuItem(int delta)
        {
            // Ignored with no selection or when the move would go past either end.
            int i = _menuList.SelectedIndex, j = i + delta;
            if (i < 0 || j < 0 || j >= _menuList.Items.Count) return;
            var item = _menuList.Items[i];
            // Removing a row loses its check state in `CheckedListBox`, so the state is saved and
            // restored after reinsertion.
            bool chk = _menuList.GetItemChecked(i);
            _menuList.Items.RemoveAt(i);
            _menuList.Items.Insert(j, item);
            _menuList.SetItemChecked(j, chk);
            // Selection follows the moved row, so repeated clicks keep moving the same item.
            _menuList.SelectedIndex = j;
        }

        private static string WordOf(WordRow r)
        {
            // Convert keys have the form "script:word", as built in `AddWordRow`, and the shown
            // word is the part after the first colon. "En:ghbdtn" shows "ghbdtn". A key with no
            // colon is shown whole.
            if (r.Kind == KConvert)
            {
                int p = r.Key.IndexOf(':');
                return p < 0 ? r.Key : r.Key.Substring(p + 1);
            }
            return r.Key;
        }

        private static string RuleOf(WordRow r)
        {
            switch (r.Kind)
            {
                case KKeep: return "Не трогать";
                case KNoTypo: return "Не считать опечаткой";
                case KConvert:
                    // A key starting with "Ru" converts with `Lang.Ru`; any other key converts
                    // with `Lang.En`. The label names the other layout than that argument and
                    // shows the converted word.
                    var to = r.Key.StartsWith("Ru") ? Lang.Ru : Lang.En;
                    return "Переводить в " + (to == Lang.Ru ? "английскую" : "русскую") + " раскладку: " +
                           LayoutConverter.Convert(WordOf(r), to);
                // `KFix` and any other value land here and show the replacement from `Extra`.
                default: return "Исправлять на «" + r.Extra + "»";
            }
        }

        private void BuildWords()
        {
            var pg = Page("Слова");
            // User keep-words are the only non-learned source. Every other list is loaded with
            // `Learned` set, which decides the "Откуда" column and where `Apply` writes the row
            // back.
            _wordRows = new List<WordRow>();
            foreach (var w in _s.UserWords) _wordRows.Add(new WordRow { Kind = KKeep, Key = w });
            foreach (var w in _s.LearnedKeep) _wordRows.Add(new WordRow { Kind = KKeep, Key = w, Learned = true });
            foreach (var w in _s.LearnedNoTypo) _wordRows.Add(new WordRow(){ Kind = KNoTypo, Key = w, Learned = true });
            foreach (var w in _s.LearnedConvert) _wordRows.Add(new WordRow(){ Kind = KConvert, Key = w, Learned = true });
            // Learned fixes that are null or have an empty trigger are skipped.
            foreach (var f in _s.LearnedFixes.Where(x => x != null && !String.IsNullOrEmpty(x.Trigger)))
                _wordRows.Add(new WordRow(){ Kind = KFix, Key = f.Trigger, Extra = f.Text, Learned = true });

            int y = 10;
            Note(pg, "Здесь всё, что программа знает о ваших словах: что вы добавили сами и чему она научилась (после Pause, Backspace, выбора подсказки и по трём верным наборам). " +
                     "Ничего настраивать не нужно: выберите лишнее и удалите.", ref y, 44);

            // Добавление: слово + что с ним делать
            pg.Controls.Add(new Label { Left = 14, Top = y + 4, Width = 70, Text = "Слово:" });
            _wordInput = new TextBox { Left = 86, Top = y, Width = 200 };
            // Номер пункта списка — вид правила (KKeep, KNoTypo, KConvert, KFix)
            _wordRule = new ComboBox { Left = 296, Top = y, Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
            _wordRule.Items.AddRange(new object[]
            {
                "Не трогать", "Не считать опечаткой", "Переводить в другую раскладку", "Исправлять на…"
            });
            // Set before the `SelectedIndexChanged` handler is attached, so the handler doesn't
            // run for this default.
            _wordRule.SelectedIndex = KKeep;
            // The arrow and replacement box stay hidden until "Исправлять на…" is chosen.
            _wordArrow = new Label { Left = 556, Top = y + 4, Width = 24, Text = "→", Visible = false };
            _wordFix = new TextBox { Left = 580, Top = y, Width = 170, Visible = false };
            var add = new Button { Left = 760, Top = y - 2, Width = 100, Height = 28, Text = "Добавить" };
            pg.Controls.AddRange(new Control[] { _wordInput, _wordRule, _wordArrow, _wordFix, add });
            y += 32;
            _wordHint = new Label { Left = 14, Top = y, Width = 840, Height = 36, ForeColor = SystemColors.GrayText };
            pg.Controls.Add(_wordHint);
            y += 40;

            _wordRule.SelectedIndexChanged += (s, e) =>
            {
                // Only the fix rule shows the arrow and replacement box. Each rule gets its own
                // hint text.
                bool fix = _wordRule.SelectedIndex == KFix;
                _wordArrow.Visible = _wordFix.Visible = fix;
                _wordHint.Text =
                    _wordRule.SelectedIndex == KKeep ? "Слово не будет переключаться, исправляться и менять регистр (имена, названия, жаргон, сокращения)." :
                    _wordRule.SelectedIndex == KNoTypo ? "Слово не будет считаться опечаткой, но раскладку и регистр программа по-прежнему может поправить." :
                    _wordRule.SelectedIndex == KConvert ? "Введите слово так, как оно набирается в неверной раскладке (например, рш или jr): оно будет переводиться само." :
                    "Слева ошибка, справа исправление (например, превет → привет).";
            };
            // The hint for the default rule is set by hand, because the handler was not attached
            // when the default index was set.
            _wordHint.Text = "Слово не будет переключаться, исправляться и менять регистр (имена, названия, жаргон, сокращения).";
            add.Click += (s, e) => AddWordRow();
            _wordInput.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; AddWordRow(); } };

            // Поиск и список
            pg.Controls.Add(new Label { Left = 14, Top = y + 4, Width = 70, Text = "Поиск:" });
            _wordFilter = new TextBox { Left = 86, Top = y, Width = 260 };
            // The list is refiltered on every keystroke in the search box.
            _wordFilter.TextChanged += (s, e) => RefreshWordView();
            pg.Controls.Add(_wordFilter);
            Btn(pg, "Удалить выбранное", 370, y - 2, 170, (s, e) => DeleteWordRows());
            Btn(pg, "Забыть всё, чему программа научилась", 550, y - 2, 310, (s, e) =>
            {
                if (MessageBox.Show(this, "Стереть всё, что программа выучила сама? Слова, которые вы добавили сами, останутся.",
                    "KeyReverse", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // Keeps only rows of kind `KKeep` not marked learned. Every `KNoTypo` row goes,
                // even one added by the user, and `KConvert` and `KFix` rows go as well.
                _wordRows.RemoveAll(r => r.Learned || r.Kind != KKeep);
                // `WordLearner` is cleared at once, not on Save, so Cancel does not bring it back.
                WordLearner.Clear();
                RefreshWordView();
            });
            y += 34;

            _wordView = new ListView
            {
                Left = 14, Top = y, Width = 846, Height = 280,
                View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = true,
                GridLines = true
            };
            _wordView.Columns.Add("Слово", 200);
            _wordView.Columns.Add("Что с ним делает программа", 430);
            _wordView.Columns.Add("Откуда", 200);
            pg.Controls.Add(_wordView);
            // Delete in the list removes the selected rows, the same as the button.
            _wordView.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete) DeleteWordRows(); };
            RefreshWordView();
        }

        private void RefreshWordView()
        {
            // The filter is trimmed and lowercased once. An empty filter shows every row.
            string f = (_wordFilter.Text ?? "").Trim().ToLowerInvariant();
            _wordView.BeginUpdate();
            _wordView.Items.Clear();
            // Rows are grouped by rule kind in constant order, then sorted by shown word, ignoring
            // case under the current culture.
            foreach (var r in _wordRows.OrderBy(x => x.Kind).ThenBy(x => WordOf(x), StringComparer.CurrentCultureIgnoreCase))
            {
                string rule = RuleOf(r);
                // A row stays when the filter occurs in either its word or its rule text.
                // Filtering "рш" keeps both a convert row for "рш" and any fix row whose
                // replacement contains it.
                if (f.Length > 0 &&
                    WordOf(r).ToLowerInvariant().IndexOf(f, StringComparison.Ordinal) < 0 &&
                    rule.ToLowerInvariant().IndexOf(f, StringComparison.Ordinal) < 0) continue;
                // The row object is kept in `Tag` so deletion removes it from `_wordRows` by
                // reference.
                var it = new ListViewItem(WordOf(r)) { Tag = r };
                it.SubItems.Add(rule);
                it.SubItems.Add(r.Learned ? "выучено программой" : "добавлено вами");
                _wordView.Items.Add(it);
            }
            _wordView.EndUpdate();
        }

        private void DeleteWordRows()
        {
            // Removes every selected row, then rebuilds the list from `_wordRows`.
            foreach (ListViewItem it in _wordView.SelectedItems)
                _wordRows.Remove((WordRow)it.Tag);
            RefreshWordView();
        }

        private void AddWordRow()
        {
            // Non-letters are trimmed and the word is lowercased. Input with no letters leaves an
            // empty string, and nothing is added.
            string w = WordProcessor.TrimNonLetters(_wordInput.Text ?? "").ToLowerInvariant();
            int kind = _wordRule.SelectedIndex;
            WordRow row = null;
            if (w.Length < 1) return;
            // Keep and no-typo rows added here are marked as the user's own.
            if (kind == KKeep || kind == KNoTypo) row = new WordRow { Kind = kind, Key = w };
            else if (kind == KConvert)
            {
                // The script is taken from the typed letters and becomes the key prefix read back
                // by `WordOf` and `RuleOf`.
                var script = LayoutConverter.ScriptOf(w);      // по буквам введённого слова
                // At least two letters and a recognised script are required.
                if (w.Length < 2 || script == Lang.None)
                {
                    MessageBox.Show(this, "Введите слово из двух и больше букв.", "KeyReverse");
                    return;
                }
                // Stored as "script:word" and marked learned, so it shows as learned and goes back
                // into the learned convert list.
                row = new WordRow { Kind = KConvert, Key = script + ":" + w, Learned = true };
            }
            else
            {
                // The fix rule reads the raw input box, only trimmed and lowercased, not the
                // letter-trimmed `w`.
                string from = (_wordInput.Text ?? "").Trim().ToLowerInvariant();
                string to = (_wordFix.Text ?? "").Trim().ToLowerInvariant();
                // Rejects an error shorter than 2 characters, an empty replacement or a pair whose
                // two sides are equal.
                if (from.Length < 2 || to.Length < 1 || from == to)
                {
                    MessageBox.Show(this, "Слева нужна ошибка (от 2 букв), справа исправление.", "KeyReverse");
                    return;
                }
                row = new WordRow { Kind = KFix, Key = from, Extra = to, Learned = true };
            }
            // An exact duplicate of kind, key and replacement is dropped silently, and the inputs
            // stay filled.
            if (_wordRows.Any(r => r.Kind == row.Kind && r.Key == row.Key && r.Extra == row.Extra))
                return;
            _wordRows.Add(row);
            _wordInput.Clear();
            _wordFix.Clear();
            RefreshWordView();
        }

        /// <summary>
        /// One word rule. `Kind` holds one of the K* constants, `Extra` is used only by fix rows,
        /// and `Learned` marks rows the program learned.
        /// </summary>
        private sealed class WordRow { public int Kind; public string Key; public string Extra; public bool Learned; }

        private void BuildWhere()
        {
            var pg = Page("Где не вмешиваться");
            int y = 10;
            _chkFull = Chk(pg, "Не вмешиваться в полноэкранных программах (игры, видео)", ref y, _s.SkipFullscreen);

            // Name = "fixed": списки этой вкладки не растягиваются вместе с окном
            _exclusions = new ListEditor("Программы, в которых слова не исправляются (имя файла, например game.exe). В командной строке и " +
                                         "редакторах кода автоисправление мешает. Быстрее: правый щелчок по значку в трее → " +
                                         "«Не исправлять слова в этой программе».", true, 220) { Left = 14, Top = y, ProcessMode = true, Name = "fixed" };
            // `y` then skips the editor's 220-pixel height plus a gap.
            _exclusions.Items = _s.Exclusions;
            pg.Controls.Add(_exclusions);
            y += 240;

            _chkPwd = Chk(pg, "Защита паролей: в полях пароля и на страницах входа ничего не менять и не писать в журнал", ref y, _s.PasswordGuardEnabled);
            Note(pg, "Программа молчит в поле пароля, в окне со словом из списка ниже в заголовке и в режиме «Молчать 2 минуты» " +
                     "(значок в трее красный).", ref y, 40);
            _pwdWords = new ListEditor("Слова в заголовке окна, при которых программа молчит (целое слово, без учёта регистра):", false, 220) { Left = 14, Top = y, Name = "fixed" };
            _pwdWords.Items = _s.PasswordTitleWords;
            pg.Controls.Add(_pwdWords);
            // Restores the title words from a freshly built `AppSettings`. The button sits left of
            // the 640 threshold, so its right anchor is set here by hand.
            Btn(pg, "Список по умолчанию", 490, _pwdWords.Top + 114, 170, (s, e) => _pwdWords.Items = new AppSettings().PasswordTitleWords)
                .Anchor = AnchorStyles.Top | AnchorStyles.Right;
        }

        private void BuildAbout()
        {
            var pg = Page("О программе");
            int y = 10;
            Note(pg, "KeyReverse (версия со встроенными словарями, подходит для Windows 7) — переключатель раскладки и корректор текста для Windows. " +
                     "Приватность: у программы нет сетевого кода, она ничего не отправляет и не получает по интернету. История буфера, закреплённое и счётчик незнакомых слов хранятся " +
                     "зашифрованными ключом вашей учётной записи Windows.", ref y, 60);

            // The build text is shown with its first letter uppercased, followed by a note on how
            // build numbers compare.
            string version = Installer.BuildText();
            var ver = Note(pg, Char.ToUpper(version[0]) + version.Substring(1) +
                "   (номер сборки — дата и время сборки по Гринвичу; чем больше, тем новее)", ref y, 26);
            ver.ForeColor = SystemColors.WindowText;
            ver.Font = new Font(Font, FontStyle.Bold);

            Note(pg, DictionaryStatus(), ref y, 40);

            var licLabel = Note(pg, License.StatusText(), ref y, 44);
            // The license line is red unless full features are available, and turns normal after a
            // successful license dialog.
            licLabel.ForeColor = License.FullFeatures ? SystemColors.WindowText : Color.Firebrick;
            Btn(pg, License.State == LicenseState.Licensed ? "Лицензия…" : "Ввести ключ…", 14, y, 160, (s, e) =>
            {
                if (LicenseForm.ShowDialog(this))
                {
                    licLabel.Text = License.StatusText();
                    licLabel.ForeColor = SystemColors.WindowText;
                }
            });
            y += 40;
            Btn(pg, "Открыть папку с данными", 14, y, 220, (s, e) =>
            {
                // The folder path is quoted for explorer. Any failure to start explorer is
                // swallowed.
                try { System.Diagnostics.Process.Start("explorer.exe", "\"" + SettingsStore.DataDir + "\""); } catch { }
            });
            Btn(pg, "Открыть журнал", 244, y, 170, (s, e) =>
            {
                try { System.Diagnostics.Process.Start("explorer.exe", "\"" + Diag.LogDir + "\""); } catch { }
            });
            Btn(pg, "Диагностика…", 424, y, 150, (s, e) => ShowDiagnostics());
            // Caption and action both depend on whether the program runs from its installed
            // location.
            _btnInstall = Btn(pg, Installer.IsRunningFromInstall() ? "Удалить программу…" : "Установить в систему…", 584, y, 200, (s, e) => OnInstallClick());

            y += 40;
            pg.Controls.Add(new Label { Left = 14, Top = y, Width = 600, Height = 22, Text = "Что нового", Font = new Font(Font, FontStyle.Bold) });
            y += 24;
            // Named "fixed" so it keeps its size while other multiline boxes stretch.
            var notes = new TextBox
            {
                Name = "fixed", Left = 14, Top = y, Width = 860, Height = 300, Multiline = true,
                ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BackColor = SystemColors.Window, Font = new Font("Segoe UI", 10.5f),
                Text = Changelog.Text(), WordWrap = true
            };
            notes.Select(0, 0);    // снять выделение всего текста
            pg.Controls.Add(notes);
            y += 308;

            Note(pg, "Ограничение Windows: программа не может печатать в окнах, запущенных «от имени администратора», " +
                     "если сама запущена без таких прав. Для таких окон запустите KeyReverse тоже от имени администратора.", ref y, 44);
        }

        private void ShowDiagnostics()
        {
            // Small modal dialog for logging options, disposed when the `using` block ends.
            using (var f = new Form())
            {
                f.Text = "Диагностика";
                f.Font = Font;
                f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.ClientSize = new Size(700, 330);
                int y = 12;
                var chkLog = Chk(f, "Вести журнал работы (папка logs): запуск, решения программы, ошибки", ref y, _s.LogEnabled);
                var chkWords = Chk(f, "Записывать в журнал слова, которые программа меняет (для разбора ошибок)", ref y, _s.LogWords);
                // Keep-days lie in 1–365 and the size limit in 1–500 MB; `Num` clamps the stored
                // values into those ranges.
                var numDays = Num(f, "Хранить журнал, дней (старше — стирается из файла):", ref y, 1, 365, _s.LogKeepDays);
                var numMb = Num(f, "Предел размера журнала, МБ (больше — стирается старое):", ref y, 1, 500, _s.LogMaxMb);
                var chkVerbose = Chk(f, "Подробный журнал: писать каждую нажатую клавишу и слова целиком (для разбора ошибок)", ref y, _s.LogVerbose);
                y += 6;
                f.Controls.Add(new Label { Left = 14, Top = y, Width = 670, Height = 60, ForeColor = SystemColors.GrayText,
                    Text = "Пока галочка стоит, журнал пишется полностью и сам не выключается. В полях паролей буквы скрываются. " +
                           "Когда ошибки разобраны, галочку лучше снять: журнал станет короче." });
                var ok = new Button { Left = 464, Top = 284, Width = 110, Height = 32, Text = "Готово", DialogResult = DialogResult.OK };
                var cancel = new Button { Left = 584, Top = 284, Width = 110, Height = 32, Text = "Отмена", DialogResult = DialogResult.Cancel };
                f.Controls.AddRange(new Control[] { ok, cancel });
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                // On OK the values go straight into the live settings object. They are saved by
                // the `SettingsStore.Save` in `Apply`, and nothing here saves them.
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    _s.LogEnabled = chkLog.Checked;
                    _s.LogWords = chkWords.Checked;
                    _s.LogVerbose = chkVerbose.Checked;
                    _s.LogKeepDays = (int)numDays.Value;
                    _s.LogMaxMb = (int)numMb.Value;
                }
            }
        }

        private void Apply()
        {
            // Copies every control into the live settings, then pins and clipboard state, then
            // saves. Settings are saved before the history is trimmed and saved.
            _s.Enabled = _chkEnabled.Checked;
            _s.AutoSwitch = _chkAuto.Checked;
            // The correction mode goes through `ApplyMode` rather than a direct field assignment.
            _s.ApplyMode(_cmbMode.SelectedIndex);
            _s.DoubtfulMode = Math.Max(0, Math.Min(2, _cmbDoubt.SelectedIndex));
            _s.LearnMode = Math.Max(0, Math.Min(2, _cmbLearn.SelectedIndex));
            _s.FixCapsLock = _chkCaps.Checked;
            _s.FixTwoCapitals = _chkTwo.Checked;
            _s.CapitalizeSentences = _chkSentence.Checked;
            _s.OrgNames = _chkOrg.Checked;
            _s.ProperNames = _chkNames.Checked;
            _s.UserGender = Math.Max(0, Math.Min(3, _cmbGender.SelectedIndex));
            _s.SoundOnSwitch = _chkSound.Checked;
            // Only the lower bound is clamped here. The upper bound comes from the combo's items.
            _s.SoundTheme = Math.Max(0, _cmbSound.SelectedIndex);
            _s.CapsLockSwitchesLayout = _chkCapsSwitch.Checked;
            _s.AutoLearnWords = _chkLearnWords.Checked;
            // Autostart is changed directly through `Autostart.Set` with the executable path, not
            // through a settings field.
            Autostart.Set(_chkAutostart.Checked, SettingsStore.ExePath);
            _s.SelectionMenu = _chkMenu.Checked;
            _s.DoubleBackspaceSelects = _chkDblBs.Checked;
            _s.DoubleShiftConverts = _chkDoubleShift.Checked;
            // Порядок и видимость пунктов меню
            _s.MenuOrder = _menuList.Items.Cast<MenuListItem>().Select(x => x.Id).ToList();
            _s.MenuHidden = Enumerable.Range(0, _menuList.Items.Count).Where(i => !_menuList.GetItemChecked(i))
                .Select(i => ((MenuListItem)_menuList.Items[i]).Id).ToList();
            // Every definition is written from its hidden box, including unchanged ones and null
            // meaning no key.
            for (int i = 0; i < HotkeyDefs.Length; i++)
                HotkeyDefs[i].Set(_s, _hkBoxes[i].Value);

            // Слова: обычные и выученные — по разным спискам настроек
            _s.UserWords = _wordRows.Where(r => r.Kind == KKeep && !r.Learned).Select(r => r.Key).ToList();
            _s.LearnedKeep = _wordRows.Where(r => r.Kind == KKeep && r.Learned).Select(r => r.Key).ToList();
            _s.LearnedNoTypo = _wordRows.Where(r => r.Kind == KNoTypo).Select(r => r.Key).ToList();
            _s.LearnedConvert = _wordRows.Where(r => r.Kind == KConvert).Select(r => r.Key).ToList();
            _s.LearnedFixes = _wordRows.Where(r => r.Kind == KFix).Select(r => new Snippet{Trigger=r.Key,Text=r.Extra}).ToList();

            _s.SkipFullscreen = _chkFull.Checked;
            _s.Exclusions = _exclusions.Items;
            _s.PasswordGuardEnabled = _chkPwd.Checked;
            _s.PasswordTitleWords = _pwdWords.Items;
            _s.SnippetsEnabled = _chkSnippets.Checked;
            // Commits a cell still being edited so its text is included.
            _grid.EndEdit();
            _s.Snippets = new List<Snippet>();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                // Skips the grid's placeholder row for new entries.
                if (row.IsNewRow) continue;
                string t = Convert.ToString(row.Cells[0].Value) ?? "";
                string rep = Convert.ToString(row.Cells[1].Value) ?? "";
                // The trigger is trimmed and the replacement kept as typed. Rows with a blank
                // trigger or an empty replacement are dropped.
                if (t.Trim().Length > 0 && rep.Length > 0)
                    _s.Snippets.Add(new Snippet { Trigger = t.Trim(), Text = rep });
            }

            // Буфер: сначала закреплённое, затем откреплённое — обратно в историю; потом на диск
            PinnedStore.Replace(_pinList);
            // Unpinned texts return to history unless the same normalized text was pinned again
            // before Save.
            if (_app != null)
                foreach (var u in _unpinned)
                    if (!_pinList.Any(x => PinnedStore.Norm(x.Text) == PinnedStore.Norm(u)))
                        _app.Clips.Push(u);   // откреплённое возвращается в историю
            // Cleared so a later `Apply` doesn't push the same texts again.
            _unpinned.Clear();
            _s.ClipboardEnabled = _chkClip.Checked;
            _s.ClipboardMax = (int)_numClip.Value;
            _s.ClipboardPersist = _chkClipPersist.Checked;
            // Settings are saved first; the clipboard history is then trimmed and written, and the
            // logs pruned.
            SettingsStore.Save();
            _app.Clips.Trim();
            _app.Clips.SaveNow();
            Diag.Prune();
        }
    }
}
