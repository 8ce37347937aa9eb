using System;
using KeyReverse;
using Xunit;

public class LanguageDataTests
{
    // Таблицы ngram4 встроены: настоящее слово правдоподобно (выше порога −3 короткого слова),
    // те же клавиши в другой раскладке — явно нет (ниже TypedBad −4).
    [Theory]
    [InlineData("привет", "Ru")]
    [InlineData("hello", "En")]
    public void NgramRanksRealWordAboveOtherLayoutReading(string word, string lang)
    {
        var l = (Lang)Enum.Parse(typeof(Lang), lang);
        string keys = LayoutConverter.Convert(word, l);   // «ghbdtn», «руддщ»
        Assert.True(NgramModel.IsAvailable);
        Assert.True(NgramModel.Score(word, l) > -3);
        Assert.True(NgramModel.Score(keys, LayoutConverter.Other(l)) < -4);
    }
}
