/*
 * Shows a borderless topmost pick list near an input point, where rows are chosen by click, Enter
 * or digits 1–9 and header rows are never selectable. Choosing a row hides the window, hands focus
 * back to the window it came from, and only then runs the pick callback. The optional pin, move
 * and tag callbacks each return a rebuilt row list, which Rebuild swaps in while keeping the same
 * row selected. A static reference to the shown instance lets ExternalKey drive it when keys are
 * caught outside while it lacks focus. Two timers and Deactivate close it unless a row was picked,
 * and FormClosed then runs OnCancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace KeyReverse;

sealed class PopupList : Form
{
    readonly ListBox _list;
    readonly Label _title;
    readonly Action<PopupRow> _onPick;
    // P: закрепить / открепить строку; возвращает пересобранный список.
    readonly Func<PopupRow, List<PopupRow>> _onPin;
    // +1/-1: сдвиг закреплённой строки на одно место (Ctrl+↑/↓); возвращает пересобранный список.
    readonly Func<PopupRow, int, List<PopupRow>> _onMove;
    // G на закреплённой строке: окно прячется на время правки меток, результат — пересобранный список.
    readonly Func<PopupRow, List<PopupRow>> _onTag;
    /// <summary>
    /// Handle that gets focus back before _onPick runs; ForShot passes IntPtr.Zero.
    /// </summary>
    readonly IntPtr _returnTo;
    List<PopupRow> _rows;
    int[] _ordinal;            // номер строки для выбора цифрой, 0 для заголовков
    /// <summary>
    /// _picked blocks the focus-loss and timeout closes and the cancel callback once a row is
    /// chosen, and also while the tag editor runs; _armed turns true 500 ms after Shown; _hasPinned
    /// widens the text indent by StarW.
    /// </summary>
    bool _picked, _armed, _hasPinned;
    /// <summary>
    /// Pixel sizes; MaxRows caps the height and longer lists scroll, e.g. 20 rows give 30 + 13*32 +
    /// 2 = 448 client pixels.
    /// </summary>
    const int RowH = 32, TitleH = 30, PadL = 14, NumW = 26, StarW = 24, MaxRows = 13, Wide = 620;
    /// <summary>
    /// Set only by ShowAt and run from FormClosed when nothing was picked.
    /// </summary>
    Action? OnCancel;
    /// <summary>
    /// Cleared on close only while it still points at the closing window, so an older popup closing
    /// late leaves a newer one registered.
    /// </summary>
    static volatile PopupList? _current;
    static IntPtr _currentHwnd;

    [DllImport("user32.dll")]
    static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    // Окно-инструмент (без кнопки на панели задач) с тенью.
    protected override bool ShowWithoutActivation => false;
    protected override CreateParams CreateParams
    {
        get { var cp = base.CreateParams; cp.ExStyle |= 0x00000080; cp.ClassStyle |= 0x00020000; return cp; }
    }
    // Направление пропуска разделительных строк; +1 вниз (клавиша ↓ или открытие), -1 вверх (↑).
    // Последняя точка мыши: MouseMove без реального сдвига выделение не трогает.
    int _dir = 1;
    Point _lastMouse = new(-1, -1);
    // Подсказка с полным текстом выбранной строки — отдельное окно.
    readonly TipForm _tip = new();

    static readonly Color BorderColor = Color.FromArgb(200, 200, 200);
    static readonly Color Accent = Color.FromArgb(0, 103, 192);          // системный акцент Windows
    static readonly Color SelectedBack = Color.FromArgb(222, 236, 250);
    static readonly Color HeaderBack = Color.FromArgb(243, 243, 243);
    static readonly Color StarColor = Color.FromArgb(232, 163, 23);

    /// <summary>
    /// Double buffering makes owner-drawn rows repaint through an off-screen buffer.
    /// </summary>
    sealed class BufferedList : ListBox { public BufferedList() => DoubleBuffered = true; }

    PopupList(string title, List<PopupRow> rows, Action<PopupRow> onPick, IntPtr returnTo,
        Func<PopupRow, List<PopupRow>> onPin, Func<PopupRow, int, List<PopupRow>> onMove,
        Func<PopupRow, List<PopupRow>> onTag)
    {
        // The pin, move and tag callbacks are null for ShowAt and ForShot, so every handler checks
        // them before calling.
        _onPick = onPick; _onPin = onPin; _onMove = onMove; _onTag = onTag; _returnTo = returnTo; _rows = rows;
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false; TopMost = true;
        StartPosition = FormStartPosition.Manual;
        // KeyPreview sends keys to OnKeyDown before the list sees them; keys left unhandled, such
        // as plain arrows, still reach the list.
        KeyPreview = true;
        Font = new Font("Segoe UI", 10.5f);
        // The grey back colour shows through the 1-pixel padding as the window frame around the
        // docked children.
        BackColor = BorderColor;
        Padding = new Padding(1);
        _hasPinned = rows.Any(r => r.Pinned);

        _title = new Label
        {
            Text = title, Dock = DockStyle.Top, Height = TitleH, Padding = new Padding(PadL, 7, 8, 0),
            ForeColor = Color.FromArgb(96, 96, 96), BackColor = Color.FromArgb(246, 246, 246),
            Font = new Font("Segoe UI", 9f), AutoEllipsis = true,
        };
        // За полосу заголовка окно перетаскивается мышью; двойной щелчок перетаскивания не начинает.
        _title.Cursor = Cursors.SizeAll;
        _title.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left && e.Clicks == 1) StartDrag(); };
        new ToolTip().SetToolTip(_title, "Окно можно перетащить мышью за эту полосу. В следующий раз оно снова появится у места ввода.");
        // Moving the window by its title strip moves the open tip along with it.
        LocationChanged += (_, _) => { if (_tip.Visible && _list.SelectedIndex >= 0) ShowTip(_list.SelectedIndex); };

        _list = new BufferedList
        {
            Dock = DockStyle.Fill, BorderStyle = BorderStyle.None,
            DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = RowH, IntegralHeight = false,
            BackColor = Color.White,
        };
        _list.DrawItem += DrawItem;
        _list.MouseClick += (_, e) =>
        {
            int i = _list.IndexFromPoint(e.Location);
            // Clicks on header rows or empty space below the last row do nothing.
            if (i >= 0 && !_rows[i].Header) Pick(i);
        };
        _list.SelectedIndexChanged += (_, _) => OnSelectionChanged();
        // Выделение следует за мышью, но только после взведения: строка под курсором в момент показа не выделяется.
        _list.MouseMove += (_, e) =>
        {
            if (e.Location == _lastMouse) return;
            _lastMouse = e.Location;
            // Until armed the position is only recorded, so a cursor already resting over the list
            // doesn't steal the initial selection.
            if (!_armed) return;
            int i = _list.IndexFromPoint(e.Location);
            if (i >= 0 && i < _rows.Count && !_rows[i].Header && i != _list.SelectedIndex) _list.SelectedIndex = i;
        };
        Controls.Add(_list);
        // The title is added after the fill-docked list, so WinForms docks it first and the list
        // takes only the space below it.
        Controls.Add(_title);

        // Fill must run before FitSize, and both before the form is shown; selection set here
        // hides the tip because the form isn't visible yet.
        Fill();
        FitSize();
        KeyDown += OnKeyDown;

        // Полсекунды после показа окно не закрывается потерей фокуса; если к тому времени фокуса у него нет — закрывается.
        var arm = new System.Windows.Forms.Timer { Interval = 500 };
        // If focus never arrived during the grace period, the window closes itself.
        arm.Tick += (_, _) => { arm.Stop(); _armed = true; if (!ContainsFocus && !_picked) Close(); };
        Shown += (_, _) => arm.Start();
        // После взведения потеря фокуса закрывает окно.
        Deactivate += (_, _) => { if (_armed && !_picked) Close(); };
        // Страховка: если пользователь увёл мышь и забыл про окно, оно не живёт вечно.
        var limit = new System.Windows.Forms.Timer { Interval = 60_000 };
        limit.Tick += (_, _) => { limit.Stop(); if (!_picked) Close(); };
        Shown += (_, _) => limit.Start();

        // Runs on every close path: Escape, focus loss, timeout, an empty rebuild or after a pick.
        FormClosed += (_, _) =>
        {
            arm.Dispose();
            limit.Dispose();
            _tip.Close();
            _tip.Dispose();
            if (_current == this)
            {
                _current = null;
                _currentHwnd = IntPtr.Zero;
            }
            // A failing cancel callback is logged and doesn't break the close.
            if (!_picked && OnCancel != null)
            {
                try { OnCancel(); } catch (Exception ex) { ErrorLog.Write(ex); }
            }
        };
    }

    /// <summary>
    /// Reloads the list items from _rows, renumbers them and selects the first non-header row; an
    /// all-header list keeps no selection.
    /// </summary>
    void Fill()
    {
        _list.BeginUpdate();
        _list.Items.Clear();
        _ordinal = new int[_rows.Count];
        int n = 0;
        for (int i = 0; i < _rows.Count; i++)
        {
            _list.Items.Add(_rows[i].Text);
            // Headers get 0 and other rows count up, e.g. [header, A, B, header, C] gives [0, 1,
            // 2, 0, 3].
            _ordinal[i] = _rows[i].Header ? 0 : ++n;
        }
        _list.EndUpdate();
        for (int i = 0; i < _rows.Count; i++)
            if (!_rows[i].Header) { _list.SelectedIndex = i; break; }
    }
    /// <summary>
    /// A null list leaves the window as it is; an empty one closes it. Otherwise the row whose
    /// normalized Full text matches keepFull is reselected, and if none matches, Fill's choice of
    /// the first selectable row stands.
    /// </summary>
    void Rebuild(List<PopupRow>? rows, string? keepFull)
    {
        if (rows == null) return;
        if (rows.Count == 0) { Close(); return; }
        var keep = PinnedStore.Norm(keepFull);
        _rows = rows;
        Fill();
        for (int i = 0; i < _rows.Count; i++)
            if (!_rows[i].Header && PinnedStore.Norm(_rows[i].Full) == keep) { _list.SelectedIndex = i; break; }
        _hasPinned = _rows.Any(r => r.Pinned);
        FitSize();
    }

    /// <summary>
    /// Left edge of row text: 14 + 26 = 40, or 64 once any row is pinned so stars have room.
    /// </summary>
    int TextX => PadL + NumW + (_hasPinned ? StarW : 0);

    /// <summary>
    /// The extra 2 pixels cover the 1-pixel padding above and below.
    /// </summary>
    void FitSize() => ClientSize = new Size(Wide, TitleH + Math.Min(_rows.Count, MaxRows) * RowH + 2);

    // Звёздочка закреплённой строки между номером и текстом.
    static void DrawStar(Graphics g, Rectangle box, Color color)
    {
        var pts = new PointF[10];
        float c = box.X + box.Width / 2f, m = box.Y + box.Height / 2f;
        float r = Math.Min(box.Width, box.Height) / 2f, inner = r * 0.42f;
        // Ten points alternate between the outer radius and an inner one at 0.42 of it, starting
        // straight up (-π/2) and stepping 36°, which gives a five-pointed star.
        for (int i = 0; i < 10; i++)
        {
            double a = -Math.PI / 2 + i * Math.PI / 5;
            float rr = i % 2 == 0 ? r : inner;
            pts[i] = new PointF(c + (float)(Math.Cos(a) * rr), m + (float)(Math.Sin(a) * rr));
        }
        // The previous smoothing mode is restored so the rest of the row drawing is unaffected.
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var fill = new SolidBrush(color)) g.FillPolygon(fill, pts);
        g.SmoothingMode = smoothing;
    }

    void DrawItem(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= _rows.Count) return;
        var row = _rows[e.Index];
        var g = e.Graphics;
        // Headers never draw as selected, even for the instant before OnSelectionChanged moves
        // selection off them.
        bool sel = (e.State & DrawItemState.Selected) != 0 && !row.Header;
        var b = e.Bounds;
        using (var bg = new SolidBrush(row.Header ? HeaderBack : sel ? SelectedBack : Color.White))
            g.FillRectangle(bg, b);

        if (row.Header)
        {
            using var f = new Font("Segoe UI Semibold", 9.5f);
            TextRenderer.DrawText(g, row.Text, f, new Rectangle(b.X + PadL, b.Y, b.Width - PadL - 8, b.Height),
                Color.FromArgb(90, 90, 90), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            return;
        }
        // Selected rows get a 3-pixel accent bar at the left edge, inset 4 pixels top and bottom.
        if (sel) using (var a = new SolidBrush(Accent)) g.FillRectangle(a, b.X, b.Y + 4, 3, b.Height - 8);

        int n = _ordinal[e.Index];
        // Only ordinals 1–9 are drawn because only those can be picked by digit; the tenth
        // selectable row and later show no number.
        if (n is >= 1 and <= 9)
            TextRenderer.DrawText(g, n.ToString(), e.Font, new Rectangle(b.X + PadL, b.Y, NumW, b.Height),
                sel ? Accent : Color.FromArgb(130, 130, 130), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        // The star sits in a PadL-sized square just after the number column, centred vertically:
        // (32 - 14) / 2 = 9 pixels down.
        if (row.Pinned) DrawStar(g, new Rectangle(b.X + PadL + NumW, b.Y + (b.Height - PadL) / 2, PadL, PadL), StarColor);
        int textX = b.X + TextX;
        TextRenderer.DrawText(g, row.Text, e.Font, new Rectangle(textX, b.Y, b.Right - textX - 10, b.Height),
            Color.FromArgb(32, 32, 32), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    void OnSelectionChanged()
    {
        int i = _list.SelectedIndex;
        if (i < 0 || i >= _rows.Count) { _tip.Hide(); return; }
        if (_rows[i].Header)
        {
            // Заголовок не выбирается: выделение уходит на ближайшую строку по направлению, у края — в обратную сторону.
            int j = i;
            // With rows [A, header, B] and the Down key, selection lands on index 1, j steps to 2
            // and B is chosen; for a header that is the last row, j runs off the end and the
            // search goes back up instead.
            do j += _dir; while (j >= 0 && j < _rows.Count && _rows[j].Header);
            if (j < 0 || j >= _rows.Count)
            {
                j = i;
                do j -= _dir; while (j >= 0 && j < _rows.Count && _rows[j].Header);
            }
            // Setting SelectedIndex re-enters this method on a normal row, which then shows the
            // tip.
            if (j >= 0 && j < _rows.Count) _list.SelectedIndex = j;
            return;
        }
        ShowTip(i);   // полный текст строки — в отдельном окне подсказки
    }

    // Подсказка нужна, когда полный текст многострочный, не помещается в строку или длиннее показанного.
    void ShowTip(int i)
    {
        var row = _rows[i];
        var full = row.Full;
        // For example, a row whose Text is a shortened form of a longer Full gets a tip even when
        // that Text fits.
        bool show = !string.IsNullOrEmpty(full)
            && (full.IndexOf('\n') >= 0 || full.IndexOf('\r') >= 0
                || TextRenderer.MeasureText(full, _list.Font, new Size(int.MaxValue, 0),
                       TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width > _list.ClientSize.Width - TextX - 12
                || (row.Text != null && row.Text.Length < full.Length));
        // No tip before the window is visible, as in the constructor's Fill; PositionAndShow asks
        // again after showing.
        if (!show || !IsHandleCreated || !Visible)
        {
            _tip.Hide();
            return;
        }
        var rect = _list.GetItemRectangle(i);
        var topLeft = _list.PointToScreen(new Point(0, rect.Top));
        // The tip is placed against the window's screen bounds at the selected row's top edge.
        _tip.ShowFor(full, Bounds, topLeft.Y);
    }

    int SelectableCount => _rows.Count(r => !r.Header);

    void OnKeyDown(object? sender, KeyEventArgs e)
    {
        int i = _list.SelectedIndex;
        var row = i >= 0 && i < _rows.Count ? _rows[i] : null;
        if (e.KeyCode == Keys.Escape) { e.Handled = true; Close(); return; }
        if (e.KeyCode is Keys.Up or Keys.Down)
        {
            int dir = e.KeyCode == Keys.Up ? -1 : 1;
            if (e.Control)
            {
                e.Handled = true;
                // Ctrl+arrow is marked handled so the list doesn't also move the selection, and
                // Rebuild reselects the moved row by its Full text.
                if (_onMove != null && row != null && row.Pinned) Rebuild(_onMove(row, dir), row.Full);
                return;
            }
            // Plain arrows stay unhandled so the list moves the selection; _dir only tells
            // OnSelectionChanged which way to skip headers.
            _dir = dir;   // сам сдвиг выделения делает список
            return;
        }
        if (e.KeyCode == Keys.Enter)
        {
            e.Handled = true;
            if (i >= 0 && row != null && !row.Header) Pick(i);
            return;
        }
        if (e.KeyCode is >= Keys.D1 and <= Keys.D9)
        {
            // The digit value is looked up in _ordinal, e.g. D3 gives 3 and the index of the third
            // selectable row; headers hold 0 and never match.
            int n = Array.IndexOf(_ordinal, e.KeyCode - Keys.D0);
            if (n >= 0) { e.Handled = true; Pick(n); }
            return;
        }
        if (e.KeyCode == Keys.P && _onPin != null && row != null && !row.Header)
        {
            e.Handled = true;
            Rebuild(_onPin(row), row.Full);
            return;
        }
        if (e.KeyCode == Keys.G && _onTag != null && row != null && row.Pinned)
        {
            e.Handled = true;
            // The window is hidden, the tag callback runs to completion, then the window is shown
            // and focused again with any rebuilt list.
            _picked = true;   // пока окно скрыто, потеря фокуса его не закрывает
            Hide();
            _tip.Hide();
            List<PopupRow>? tagged = null;
            try { tagged = _onTag(row); } catch (Exception ex) { ErrorLog.Write(ex); }
            _picked = false;
            if (tagged != null) Rebuild(tagged, row.Full);
            Show();
            Win.ForceForeground(Handle);
            _list.Focus();
        }
    }

    // Выбор строки: фокус возвращается исходному окну, подстановка — когда оно снова впереди (или через 0,8 с).
    void Pick(int idx)
    {
        // Guards against a second pick, e.g. a click followed by Enter, while the first is still
        // waiting for focus.
        if (_picked) return;
        _picked = true;
        var row = _rows[idx];
        _tip.Hide();
        Hide();
        Win.ForceForeground(_returnTo);
        // Polls every 30 ms for up to 800 ms for the return window to be in front, retrying the
        // focus change at 150, 300 and later multiples of 150 ms; after that the pick runs anyway.
        var t = new System.Windows.Forms.Timer { Interval = 30 };
        int waited = 0;
        t.Tick += (_, _) =>
        {
            waited += 30;
            if (Native.GetForegroundWindow() != _returnTo && waited < 800)
            {
                if (waited % 150 == 0) Win.ForceForeground(_returnTo);
                return;
            }
            t.Stop();
            t.Dispose();
            // A failing pick callback is logged and the window still closes; with _picked set,
            // OnCancel is skipped.
            try { _onPick(row); } catch (Exception ex) { ErrorLog.Write(ex); }
            Close();
        };
        t.Start();
    }

    public static void ShowAt(Point where, string title, IList<string> items, Action<int> onPick, IntPtr returnTo,
        Action? onCancel = null)
    {
        // A null or empty list shows nothing, and neither callback runs.
        if (items == null || items.Count == 0) return;
        if (Sim.On)
        {
            // В симуляции окно не показывается: пункты и обработчики отдаются симулятору.
            Sim.PopupItems = new List<string>(items); Sim.PopupPick = onPick; Sim.PopupCancel = onCancel;
            return;
        }
        var rows = items.Select(t => new PopupRow { Text = t, Full = t }).ToList();
        // The chosen row is mapped back to its position in items for onPick; pin, move and tag are
        // off in this form.
        new PopupList(title, rows, row => onPick(rows.IndexOf(row)), returnTo, null, null, null) { OnCancel = onCancel }.PositionAndShow(where);
    }

    public static void ShowClipboard(Point where, string title, List<PopupRow> rows,
        Action<PopupRow> onPick, IntPtr returnTo,
        Func<PopupRow, List<PopupRow>> onPin, Func<PopupRow, int, List<PopupRow>> onMove,
        Func<PopupRow, List<PopupRow>> onTag)
    {
        if (rows == null || rows.Count == 0) return;
        if (Sim.On)
        {
            // В симуляции окно не показывается: пункты и обработчик выбора отдаются симулятору.
            Sim.PopupItems = rows.Select(r => r.Text).ToList(); Sim.PopupPick = i => onPick(rows[i]); Sim.PopupCancel = null;
            return;
        }
        new PopupList(title, rows, onPick, returnTo, onPin, onMove, onTag).PositionAndShow(where);
    }

    void StartDrag()   // ручной перенос окна — за полосу заголовка; заменяет штатный перенос в этих окнах без рамки
    {
        // Releasing capture lets the caption-click message below start the system's own move loop
        // for the borderless window.
        ReleaseCapture();
        SendMessage(Handle, 0xA1 /*WM_NCLBUTTONDOWN*/, (IntPtr)2 /*HTCAPTION*/, IntPtr.Zero);
    }

    // Окно рядом с точкой ввода, в пределах рабочей области экрана; не помещается снизу — встаёт над точкой.
    void PositionAndShow(Point where)
    {
        var area = Screen.FromPoint(where).WorkingArea;
        int x = Math.Min(where.X, area.Right - Width - 4);
        int y = where.Y;
        // When the window would cross the bottom, it moves above the point, e.g. bottom 1040,
        // point at 900, height 448: y = 900 − 448 − 24 = 428.
        if (y + Height > area.Bottom) y = Math.Max(area.Top, where.Y - Height - 24);
        Location = new Point(Math.Max(area.Left, x), y);
        Show();
        // The handle and instance are recorded only after Show, so ExternalKey and
        // OpenWithoutFocus see a live window.
        _currentHwnd = Handle;
        _current = this;
        Win.ForceForeground(Handle);
        Activate();
        _list.Focus();
        // Called here because the selection made in Fill came before the window was visible and
        // showed no tip.
        OnSelectionChanged();
    }

    /// <summary>Окно для снимков интерфейса: выбор строки ничего не делает.</summary>
    internal static Form ForShot(string title, List<PopupRow> rows) => new PopupList(title, rows, _ => { }, IntPtr.Zero, null, null, null);

    /// <summary>Окно открыто, но впереди другое окно.</summary>
    public static bool OpenWithoutFocus => _current is { _picked: false }
        && _currentHwnd != IntPtr.Zero && Native.GetForegroundWindow() != _currentHwnd;

    /// <summary>Клавиши, пойманные снаружи, когда у окна нет фокуса: Esc, Enter, стрелки и цифры 1–9.</summary>
    public static void ExternalKey(int vk)
    {
        var p = _current;
        // Keys are ignored once a pick is under way or the window has been disposed.
        if (p == null || p.IsDisposed || p._picked) return;
        int i = p._list.SelectedIndex;
        if (vk == 0x1B) { p.Close(); return; }
        if (vk == 0x0D)
        {
            if (i >= 0 && !p._rows[i].Header) p.Pick(i);
            return;
        }
        if (vk is 0x26 or 0x28)
        {
            int dir = vk == 0x26 ? -1 : 1;
            // Unlike the list's own arrow handling, this walks straight past headers and stops at
            // either end without wrapping.
            for (int j = i + dir; j >= 0 && j < p._rows.Count; j += dir)
                if (!p._rows[j].Header) { p._list.SelectedIndex = j; break; }
            return;
        }
        if (vk is >= 0x31 and <= 0x39)
        {
            // Virtual-key codes for the top-row digits equal their characters, so subtracting '0'
            // gives 1–9, looked up like a typed digit.
            int c = Array.IndexOf(p._ordinal, vk - '0');
            if (c >= 0) p.Pick(c);
        }
    }
}
