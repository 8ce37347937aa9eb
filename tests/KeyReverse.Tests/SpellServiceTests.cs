using KeyReverse;
using Xunit;

// один поток проверки на всех: тесты словарей идут по очереди, иначе 150 мс IsValid не хватает
[Collection("spell")]
public class SpellServiceTests
{
    public SpellServiceTests()
    {
        // словари грузятся при первом обращении; IsAvailable ждёт дольше, чем IsValid
        Assert.True(SpellService.IsAvailable(Lang.Ru));
        Assert.True(SpellService.IsAvailable(Lang.En));
    }

    [Fact]
    public void SuggestionsHoldTheRightWord()
    {
        Assert.Contains("привет", SpellService.Suggest("првиет", Lang.Ru));
        Assert.Equal(new[] { "привет" }, SpellService.Suggest("привет", Lang.Ru));
    }

    [Fact]
    public void BoldModeFixesPlainTypo()
    {
        Assert.Equal("привет", SpellService.AutoCorrect("првиет", Lang.Ru, true));
        Assert.Null(SpellService.AutoCorrect("привет", Lang.Ru, true));
        // лишняя удвоенная буква стоит дешевле другого удаления: не «умерли»
        Assert.Equal("умели", SpellService.AutoCorrect("умеели", Lang.Ru, true));
    }

    [Fact]
    public void CapitalsAndProperNames()
    {
        Assert.True(SpellService.IsValid("МОСКВА", Lang.Ru));
        Assert.True(SpellService.IsValidExact("Москва", Lang.Ru));
        Assert.False(SpellService.IsValidExact("москва", Lang.Ru));
        Assert.Equal("Москва", SpellService.CaseVariant("москва", Lang.Ru));
    }
}
