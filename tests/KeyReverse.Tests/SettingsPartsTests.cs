using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using KeyReverse;
using Xunit;

public class SettingsPartsTests
{
    // Нажатие через тот же обработчик, что у формы
    class Box : HotkeyBox
    {
        public void Press(Keys keyData) { OnKeyDown(new KeyEventArgs(keyData)); }
    }

    [Fact]
    public void HotkeyBoxReadsCombinationAndClears()
    {
        var box = new Box();
        int changed = 0;
        box.ValueChanged += (s, e) => changed++;
        box.Press(Keys.ControlKey | Keys.Control);          // один модификатор — ещё не всё
        Assert.Null(box.Value);
        box.Press(Keys.Cancel | Keys.Control);
        Assert.Equal("Ctrl+Break", box.Value.ToString());
        box.Press(Keys.V | Keys.Control | Keys.Alt);
        Assert.Equal("Ctrl+Alt+V", box.Value.ToString());
        Assert.Equal("Ctrl+Alt+V", box.Text);
        box.Press(Keys.Delete);
        Assert.Null(box.Value);
        Assert.Equal(3, changed);
    }

    [Fact]
    public void ListEditorNormalisesProgramNamesAndCopiesItems()
    {
        var ed = new ListEditor("Программы", true, 220) { ProcessMode = true };
        var live = new List<string> { @"C:\Games\Game.EXE", "Notepad", "game.exe", " " };
        ed.Items = live;
        Assert.Equal(new[] { "game.exe", "notepad.exe" }, ed.Items);
        ed.Items.Add("x.exe");                              // правка копии не трогает редактор
        Assert.Equal(2, ed.Items.Count);
        Assert.Equal(4, live.Count);
    }

    [Fact]
    public void ShotsWritesLogoAndEveryTrayVariant()
    {
        string dir = Path.Combine(Path.GetTempPath(), "kr-iconshots-" + Guid.NewGuid().ToString("N"));
        Assert.Equal(0, Branding.Shots(dir));
        foreach (string lang in new[] { "ru", "en" })
            foreach (string st in new[] { "working", "autooff", "off", "silent" })
                using (var img = System.Drawing.Image.FromFile(Path.Combine(dir, "tray-" + lang + "-" + st + "-16.png")))
                    Assert.Equal(16, img.Width);
        Assert.True(File.Exists(Path.Combine(dir, "logo-256.png")));
        Assert.Equal(1, Branding.Shots(Path.Combine(dir, "logo-256.png")));   // не папка — ошибка
        Directory.Delete(dir, true);
    }
}
