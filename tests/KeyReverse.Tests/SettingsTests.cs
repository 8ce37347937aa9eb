using System;
using System.IO;
using System.Windows.Forms;
using KeyReverse;
using Xunit;

public class SettingsTests
{
    public SettingsTests()
    {
        // данные — рядом со сборкой тестов, не в папке пользователя
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portable.flag"), "");
    }

    [Fact]
    public void SavedSettingsReadBack()
    {
        // Version 5 marks the data as current, so the read-back values are not upgraded as an
        // older format.
        var s = new AppSettings { SettingsVersion = 5 };
        s.ApplyNewInstallDefaults();
        s.LearnMode = (int)Learn.Never;
        s.HkSwitchLayout = new Hotkey((int)Keys.V, true, true, false, false);
        s.Snippets.Add(new Snippet { Trigger = "спс", Text = "Спасибо!\n{date}" });
        s.LearnedConvert.Add("En:jr");
        SettingsStore.SetForSim(s);
        SettingsStore.Save();

        Assert.True(SettingsStore.SettingsFileExists);
        var back = SettingsStore.ParseForSim(File.ReadAllText(Path.Combine(SettingsStore.DataDir, "settings.json")));
        // CorrectionMode, SpellAutoFix, HkCase and HkToggleAuto were never set by the test. They
        // come from ApplyNewInstallDefaults and must survive the save and parse.
        Assert.Equal(2, back.CorrectionMode);
        Assert.True(back.SpellAutoFix);
        Assert.Equal((int)Learn.Never, back.LearnMode);
        Assert.Equal("Ctrl+Alt+V", back.HkSwitchLayout.ToString());
        Assert.Equal("Ctrl+Break", back.HkCase.ToString());
        Assert.Null(back.HkToggleAuto);
        Assert.Equal("Спасибо!\n{date}", Assert.Single(back.Snippets).Text);
        Assert.Equal("En:jr", Assert.Single(back.LearnedConvert));
    }

    [Fact]
    public void OlderFileIsUpgradedAndCurrentOneKept()
    {
        // No SettingsVersion means an old file. It becomes version 5, SpellAutoFix on gives
        // CorrectionMode 1, DoubleBackspaceSelects is reset, LearnMode 1 becomes Ask and a null
        // list becomes empty.
        var old = SettingsStore.ParseForSim("{\"SpellEnabled\":true,\"SpellAutoFix\":true,\"DoubleBackspaceSelects\":true,\"LearnMode\":1,\"UserWords\":null}");
        Assert.Equal(5, old.SettingsVersion);
        Assert.Equal(1, old.CorrectionMode);
        Assert.True(old.SpellAutoFix);
        Assert.False(old.DoubleBackspaceSelects);
        Assert.Equal((int)Learn.Ask, old.LearnMode);
        Assert.NotNull(old.UserWords);

        // At version 5 the same fields are taken as written: LearnMode 1 is Always, and unset
        // fields keep plain defaults.
        var cur = SettingsStore.ParseForSim("{\"SettingsVersion\":5,\"DoubleBackspaceSelects\":true,\"LearnMode\":1}");
        Assert.True(cur.DoubleBackspaceSelects);
        Assert.Equal((int)Learn.Always, cur.LearnMode);
        Assert.Equal(0, cur.CorrectionMode);
        Assert.False(cur.SpellAutoFix);
    }
}
