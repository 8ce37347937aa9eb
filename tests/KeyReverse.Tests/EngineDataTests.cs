using KeyReverse;
using Xunit;

// Данные в моделях, как их читает движок
public class EngineDataTests
{
    [Fact]
    public void FrequenciesMisspellingsAndPairsLoad()
    {
        int r = FreqModel.Rank("привет", Lang.Ru);
        Assert.InRange(r, 1, 1000);
        Assert.InRange(FreqModel.Rank("The", Lang.En), 1, 10);
        Assert.Equal(0, FreqModel.Rank("ывапролд", Lang.Ru));
        Assert.Equal("Извините", SpellRules.Misspelled("Извените", Lang.Ru));
        Bigrams.LoadAsync();
        Bigrams.WaitLoaded(10000);
        Assert.True(Bigrams.IsLoaded(Lang.Ru) && Bigrams.IsLoaded(Lang.En));
        Assert.True(Bigrams.Count("на", "работу", Lang.Ru) > Bigrams.Count("на", "работа", Lang.Ru));
        Assert.True(Bigrams.Count3("one", "of", "the", Lang.En) > 0);
    }
}
