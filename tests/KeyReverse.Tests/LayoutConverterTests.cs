using System;
using KeyReverse;
using Xunit;

public class LayoutConverterTests
{
    [Theory]
    [InlineData("Ghbdtn", "En", "Привет")]
    [InlineData("19ю02", "Ru", "19.02")]       // чего нет в таблице, остаётся
    public void ConvertsKeyByKeyWithShiftAndSigns(string typed, string layout, string expected)
    {
        // InlineData carries the layout as a string. Enum.Parse throws on a name Lang does not
        // have.
        var from = (Lang)Enum.Parse(typeof(Lang), layout);
        Assert.Equal(expected, LayoutConverter.Convert(typed, from));
        // обратно — те же клавиши
        Assert.Equal(typed, LayoutConverter.Convert(expected, LayoutConverter.Other(from)));
    }

    [Fact]
    public void CapsWordTurnsSignKeysIntoCapitals()
    {
        // In an all-capital word the backtick sign key becomes a capital Ё, like its neighbours.
        Assert.Equal("ЁЛКА", LayoutConverter.Convert("`KRF", Lang.En));
    }

    [Theory]
    [InlineData("привет,", "Ru")]
    [InlineData("don't", "En")]
    [InlineData("hello мир", "None")]
    public void ScriptOfLooksOnlyAtLetters(string text, string expected)
    {
        // Punctuation and apostrophes are ignored. Letters of both scripts in one text give None.
        Assert.Equal(expected, LayoutConverter.ScriptOf(text).ToString());
    }
}
