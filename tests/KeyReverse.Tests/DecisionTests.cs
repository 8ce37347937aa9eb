using System;
using KeyReverse;
using Xunit;

// WordProcessor.Process, как его зовёт движок ввода, с настройками новой установки
[Collection("spell")]
public class DecisionTests
{
    private static AppSettings Fresh()
    {
        Assert.True(SpellService.IsAvailable(Lang.Ru) && SpellService.IsAvailable(Lang.En));
        Bigrams.LoadAsync();
        Bigrams.WaitLoaded(10000);
        var s = new AppSettings { SettingsVersion = 5 };
        s.ApplyNewInstallDefaults();
        SettingsStore.SetForSim(s);
        return s;
    }

    private static string Run(AppSettings s, string word, string typedIn, string prev = null)
    {
        var r = WordProcessor.Process(word, (Lang)Enum.Parse(typeof(Lang), typedIn), s, false, prev, null);
        return r == null ? null : r.IsHint ? "? " + string.Join(" | ", r.Hints) : r.NewText;
    }

    [Fact]
    public void WrongLayoutIsSwitchedOnlyWithAutoSwitch()
    {
        var s = Fresh();
        Assert.Equal("привет", Run(s, "ghbdtn", "En"));
        Assert.Equal("место.", Run(s, "vtcnj.", "En"));
        Assert.Equal("ок.", Run(s, "jr/", "En"));
        Assert.Equal("the", Run(s, "еру", "Ru"));
        Assert.Null(Run(s, "рук", "Ru"));
        s.AutoSwitch = false;
        Assert.Null(Run(s, "ghbdtn", "En"));
    }

    [Fact]
    public void TyposByCorrectionMode()
    {
        var s = Fresh();
        Assert.Equal("привет", Run(s, "првиет", "Ru"));
        Assert.Equal("в общем", Run(s, "вообщем", "Ru"));
        Assert.Equal("на работу", Run(s, "наработу", "Ru"));
        Assert.Null(Run(s, "мб", "Ru"));
        s.ApplyMode(0);
        Assert.Null(Run(s, "првиет", "Ru"));
    }

    [Fact]
    public void DoubtfulWordGivesHint()
    {
        var s = Fresh();
        Assert.StartsWith("? возрастных", Run(s, "возрастны", "Ru"));
        s.DoubtfulMode = 2;
        Assert.Null(Run(s, "возрастны", "Ru"));
    }

    [Fact]
    public void CaseNamesAndOrganisations()
    {
        var s = Fresh();
        Assert.Equal("Привет", Run(s, "пРИВЕТ", "Ru"));
        Assert.Equal("Привет", Run(s, "ПРивет", "Ru"));
        Assert.Equal("МВД", Run(s, "мвд", "Ru"));
        Assert.Equal("Москва", Run(s, "москва", "Ru", "в"));
        Assert.Equal("GPT.", Run(s, "gpt/", "En"));
    }

    [Fact]
    public void SnippetsAndLearnedLists()
    {
        var s = Fresh();
        s.Snippets.Add(new Snippet { Trigger = "спс", Text = "Спасибо!" });
        s.LearnedKeep.Add("ghbdtn");
        s.LearnedNoTypo.Add("првиет");
        s.LearnedConvert.Add("En:her");
        s.LearnedFixes.Add(new Snippet { Trigger = "прив", Text = "привет" });
        Assert.Equal("Спасибо!", Run(s, "спс", "Ru"));
        Assert.Equal("Спасибо!", Run(s, "cgc", "En"));
        Assert.Null(Run(s, "ghbdtn", "En"));
        Assert.Null(Run(s, "првиет", "Ru"));
        Assert.Equal("рук", Run(s, "her", "En"));
        Assert.Equal("привет", Run(s, "прив", "Ru"));
    }

    [Fact]
    public void GenderAndContextFixes()
    {
        var s = Fresh();
        Assert.Equal("сказала", Run(s, "сказал", "Ru", "она"));
        Assert.Contains("нравится", Run(s, "нравиться", "Ru", "мне"));
    }
}
