using System;
using KeyReverse;
using Xunit;

// WordProcessor.Process, как его зовёт движок ввода, с настройками новой установки; здесь — правила, которых нет
// в примерах /selftest (SelfTest.Examples)
[Collection("spell")]
public class DecisionTests
{
    private static AppSettings Fresh()
    {
        // Both dictionaries are needed; without them every assertion below would be meaningless.
        Assert.True(SpellService.IsAvailable(Lang.Ru) && SpellService.IsAvailable(Lang.En));
        Bigrams.LoadAsync();
        // Waiting up to 10 s for bigrams keeps the results independent of load timing.
        Bigrams.WaitLoaded(10000);
        var s = new AppSettings { SettingsVersion = 5 };
        s.ApplyNewInstallDefaults();
        // Code that reads SettingsStore.Current sees this object.
        SettingsStore.SetForSim(s);
        return s;
    }

    private static string Run(AppSettings s, string word, string typedIn, string prev = null)
    {
        var r = WordProcessor.Process(word, (Lang)Enum.Parse(typeof(Lang), typedIn), s, false, prev, null);
        // A hint result is shown as "? a | b" so it can be told apart from a replacement.
        return r == null ? null : r.IsHint ? "? " + string.Join(" | ", r.Hints) : r.NewText;
    }

    [Fact]
    public void SettingsAndCommonWordsHoldTheFixBack()
    {
        var s = Fresh();
        Assert.Null(Run(s, "рук", "Ru"));                 // частое слово своей раскладки
        Assert.Null(Run(s, "мб", "Ru"));                  // сокращение из переписки
        Assert.Contains("нравится", Run(s, "нравиться", "Ru", "мне"));
        // Value 2 is the third doubtful option, "Не трогать".
        s.DoubtfulMode = 2;
        Assert.Null(Run(s, "возрастны", "Ru"));
        // Mode 0 fixes the layout only, so typos are left alone.
        s.ApplyMode(0);
        Assert.Null(Run(s, "првиет", "Ru"));
        s.AutoSwitch = false;
        Assert.Null(Run(s, "ghbdtn", "En"));
    }

    [Fact]
    public void TwoCapitalsAndPlaceNames()
    {
        var s = Fresh();
        Assert.Equal("Привет", Run(s, "ПРивет", "Ru"));
        Assert.Equal("Москва", Run(s, "москва", "Ru", "в"));
    }

    [Fact]
    public void SnippetsAndLearnedLists()
    {
        var s = Fresh();
        s.Snippets.Add(new Snippet { Trigger = "спс", Text = "Спасибо!" });
        s.LearnedKeep.Add("ghbdtn");
        s.LearnedNoTypo.Add("првиет");
        // Learned conversions are keyed by the typed-in language, as "Lang:word".
        s.LearnedConvert.Add("En:her");
        s.LearnedFixes.Add(new Snippet { Trigger = "прив", Text = "привет" });
        Assert.Equal("Спасибо!", Run(s, "спс", "Ru"));
        // The snippet trigger also fires when it is typed in the other layout.
        Assert.Equal("Спасибо!", Run(s, "cgc", "En"));
        Assert.Null(Run(s, "ghbdtn", "En"));
        Assert.Null(Run(s, "првиет", "Ru"));
        Assert.Equal("рук", Run(s, "her", "En"));
        Assert.Equal("привет", Run(s, "прив", "Ru"));
    }
}
