using System;
using System.Drawing;
using System.Windows.Forms;

namespace KeyReverse
{
    /// <summary>
    /// Поле клавиши: щёлкнуть и нажать сочетание; Backspace или Delete — убрать клавишу.
    /// Значение хранится и без окна (SettingsForm держит десять полей, не поставленных на форму).
    /// </summary>
    internal class HotkeyBox : TextBox
    {
        private Hotkey _value;
        private bool _win;      // Win нажата: её видно только по своему KeyDown

        public event EventHandler ValueChanged;

        public HotkeyBox()
        {
            ReadOnly = true;
            ShortcutsEnabled = false;
            BackColor = SystemColors.Window;
        }

        /// <summary>null — клавиша не назначена. Присваивание из кода тоже вызывает ValueChanged.</summary>
        public Hotkey Value
        {
            get { return _value; }
            set
            {
                _value = value;
                Text = value == null ? "" : value.ToString();
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        // Все клавиши — полю: Tab, стрелки, Pause, Ctrl+Break, Scroll Lock, сочетания с Alt
        protected override bool IsInputKey(Keys keyData) { return true; }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) { return false; }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            e.Handled = true;
            e.SuppressKeyPress = true;
            Keys k = e.KeyCode;
            if (k == Keys.LWin || k == Keys.RWin) { _win = true; return; }
            // Одна клавиша-модификатор ввод не заканчивает
            if (k == Keys.ShiftKey || k == Keys.ControlKey || k == Keys.Menu || (k >= Keys.LShiftKey && k <= Keys.RMenu)) return;
            if ((k == Keys.Back || k == Keys.Delete) && e.Modifiers == Keys.None && !_win) { Value = null; return; }
            Value = new Hotkey((int)k, e.Control, e.Alt, e.Shift, _win);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.LWin || e.KeyCode == Keys.RWin) _win = false;
            base.OnKeyUp(e);
        }
    }
}
