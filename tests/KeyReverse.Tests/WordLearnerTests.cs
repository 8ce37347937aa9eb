using System;
using System.IO;
using System.Linq;
using KeyReverse;
using Xunit;

// SettingsStore.Current общий с WordProcessorTests — идём в одной очереди с ними
[Collection("spell")]
public class WordLearnerTests
{
    public WordLearnerTests()
    {
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portable.flag"), "");
    }

    // LearnMode 1 — в список, 2 — ничего, 0 — откат до ответа (вопрос снимается без ответа)
    [Theory, InlineData(0), InlineData(1), InlineData(2)]
    public void KeepAfterUndoByLearnMode(int mode)
    {
        var s = new AppSettings { LearnMode = mode };
        SettingsStore.SetForSim(s);
        // Modes 0 and 1 return the message and mode 2 returns null. CancelPending then withdraws
        // the open question, so only mode 1 keeps the word, lower-cased.
        Assert.Equal(mode == 2 ? null : "Запомнено: «гугл» не трогать", LearnGate.Propose("тест", () => WordLearner.Keep("Гугл"), null));
        LearnGate.CancelPending("тест");
        Assert.Equal(mode == 1 ? new[] { "гугл" } : new string[0], s.LearnedKeep);
    }

    [Fact]
    public void NoTypoConvertAndFixGoToTheirLists()
    {
        var s = new AppSettings();
        SettingsStore.SetForSim(s);
        Assert.Equal("Запомнено: «кринж» не считать опечаткой", WordLearner.NoTypo("кринж"));
        Assert.Equal("Запомнено: «jr» переводить в другую раскладку", WordLearner.Convert("jr", Lang.En));
        Assert.Equal("Запомнено: «превет» исправлять на «привет»", WordLearner.Fix("превет", "привет"));
        Assert.Equal(new[] { "кринж" }, s.LearnedNoTypo);
        Assert.Equal(new[] { "En:jr" }, s.LearnedConvert);      // ключ — раскладка набранного
        Assert.Equal(new[] { "превет→привет" }, s.LearnedFixes.Select(f => f.Trigger + "→" + f.Text));
    }

    [Fact]
    public void RepeatLearnsNothingAndNewRuleReplacesConflictingOne()
    {
        var s = new AppSettings();
        SettingsStore.SetForSim(s);
        s.UserWords.Add("Лысенко");
        // Already a user word in a different case, so nothing is learned and null is returned.
        Assert.Null(WordLearner.Keep("лысенко"));
        Assert.NotNull(WordLearner.Convert("jr", Lang.En));
        // The same rule in another case counts as a repeat.
        Assert.Null(WordLearner.Convert("JR", Lang.En));
        Assert.NotNull(WordLearner.Keep("jr"));                 // «не трогать» снимает «переводить»
        Assert.Empty(s.LearnedConvert);
        Assert.NotNull(WordLearner.Fix("jr", "ок"));             // а исправление снимает «не трогать»
        Assert.Empty(s.LearnedKeep);
        Assert.Null(WordLearner.Fix("JR", "ок"));
    }

    [Fact]
    public void UnknownWordTypedThreeTimesIsKept()
    {
        var s = new AppSettings();
        SettingsStore.SetForSim(s);
        // The counter is reset so typings from other tests do not add up.
        WordLearner.Clear();
        Assert.Null(WordLearner.Typed("вайб", false));
        // Only false counts as an unknown word. Both true and null are ignored.
        Assert.Null(WordLearner.Typed("вайб", true));           // словарное слово не считается
        Assert.Null(WordLearner.Typed("вайб", null));
        // Case is ignored, so this is the second counted typing of "вайб".
        Assert.Null(WordLearner.Typed("Вайб", false));
        // A counted word below the threshold must not appear in learn.dat as plain text.
        Assert.DoesNotContain("вайб", File.ReadAllText(Path.Combine(SettingsStore.DataDir, "learn.dat")));
        Assert.Equal("Запомнено: «вайб» не трогать", WordLearner.Typed("вайб", false));
        Assert.Equal(new[] { "вайб" }, s.LearnedKeep);
        s.AutoLearnWords = false;
        // With AutoLearnWords off, three typings learn nothing.
        for (int i = 0; i < 3; i++) Assert.Null(WordLearner.Typed("зумер", false));
    }

    [Fact]
    public void ClearForgetsTheCounter()
    {
        var s = new AppSettings();
        SettingsStore.SetForSim(s);
        WordLearner.Clear();
        WordLearner.Typed("кек", false);
        WordLearner.Typed("кек", false);
        WordLearner.Clear();
        // Clear also deletes learn.dat, not just the in-memory count.
        Assert.False(File.Exists(Path.Combine(SettingsStore.DataDir, "learn.dat")));
        Assert.Null(WordLearner.Typed("кек", false));
        Assert.Empty(s.LearnedKeep);
    }
}
