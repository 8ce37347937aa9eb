using System;
using System.IO;
using KeyReverse;
using Xunit;

public class SettingsPartsTests
{
    [Fact]
    public void ShotsWritesLogoAndEveryTrayVariant()
    {
        // A unique folder avoids clashes with earlier runs and is removed at the end.
        string dir = Path.Combine(Path.GetTempPath(), "kr-iconshots-" + Guid.NewGuid().ToString("N"));
        // 0 means success. Every language and tray state then needs a 16-pixel PNG.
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
