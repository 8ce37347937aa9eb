using KeyReverse;
using Xunit;

// Данные в моделях, как их читает движок; что данные загрузились, проверяет /selftest
public class LanguageDataTests
{
    [Fact]
    public void RanksPairsTriplesAndLetterModelFitTheLanguage()
    {
        Assert.InRange(FreqModel.Rank("The", Lang.En), 1, 10);
        Assert.Equal(0, FreqModel.Rank("ывапролд", Lang.Ru));
        Assert.Equal("Извините", SpellRules.Misspelled("Извените", Lang.Ru));
        Bigrams.LoadAsync();
        Bigrams.WaitLoaded(10000);
        Assert.True(Bigrams.Count("на", "работу", Lang.Ru) > Bigrams.Count("на", "работа", Lang.Ru));
        Assert.True(Bigrams.Count3("one", "of", "the", Lang.En) > 0);
        // настоящее слово правдоподобно (выше порога −3 короткого слова), те же клавиши в другой раскладке — нет (ниже −4)
        Assert.True(NgramModel.Score("привет", Lang.Ru) > -3);
        Assert.True(NgramModel.Score("ghbdtn", Lang.En) < -4);
    }
}
