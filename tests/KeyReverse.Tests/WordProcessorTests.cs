using KeyReverse;
using Xunit;

// один поток проверки на всех: тесты словарей идут по очереди, иначе 150 мс IsValid не хватает
[Collection("spell")]
public class WordProcessorTests
{
    // словарные слова проверяет /valid (SelfTestTests); здесь — IT-слова и свои слова
    [Fact]
    public void ItAndUserWordsAreValid()
    {
        // Fails early if the Russian dictionary is not available, instead of inside Validity.
        Assert.True(SpellService.IsAvailable(Lang.Ru));
        var s = new AppSettings { SettingsVersion = 5 };
        s.UserWords.Add("Лысенко");
        SettingsStore.SetForSim(s);
        // Validity runs after PersonalWords.Use(s). IsUserWord takes the settings directly and
        // ignores case.
        PersonalWords.Use(s);
        Assert.True(WordProcessor.Validity("коммит", Lang.Ru));
        Assert.True(WordProcessor.Validity("лысенко", Lang.Ru));
        Assert.True(WordProcessor.IsUserWord("ЛЫСЕНКО", s));
    }

    [Theory]
    [InlineData("/", "En", ".")]            // «jr/» → «ок.»
    [InlineData(".", "En", ".")]            // «vtcnj.» → «место.»
    [InlineData("ю", "Ru", ".")]            // «руддщю» → «hello.»
    [InlineData("?", "Ru", "?")]
    public void TrailAfterConvertedWord(string trail, string from, string expected)
    {
        Assert.Equal(expected, WordProcessor.ConvertTrail(trail, (Lang)System.Enum.Parse(typeof(Lang), from)));
    }

    [Fact]
    public void TypedYoStaysInTheFix()
    {
        // A ё that was typed is kept in the fix. If е was typed, the fix keeps е.
        Assert.Equal("трёх", WordProcessor.WithTypedYo("ртрёх", "трех"));
        Assert.Equal("Ёлка", WordProcessor.WithTypedYo("Ёлкка", "Елка"));
        Assert.Equal("трех", WordProcessor.WithTypedYo("ртрех", "трех"));
    }

    [Fact]
    public void FixIsSafeRefusesTheChangelogsBadFixes()
    {
        // Dropping letters that are not a repeat to reach another word is refused. Adding a letter
        // or removing a doubled one passes.
        Assert.False(WordProcessor.FixIsSafe("сдела", "дела", Lang.Ru, false));
        Assert.False(WordProcessor.FixIsSafe("таскер", "таск", Lang.Ru, false));
        Assert.True(WordProcessor.FixIsSafe("сдела", "сделай", Lang.Ru, false));
        Assert.True(WordProcessor.FixIsSafe("ддела", "дела", Lang.Ru, false));
        Assert.True(WordProcessor.FixIsSafe("домм", "дом", Lang.Ru, false));
    }
}
