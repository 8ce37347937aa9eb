using System;
using KeyReverse;
using Xunit;

public class LayoutConverterTests
{
    [Theory]
    [InlineData("ghbdtn", "En", "привет")]
    [InlineData(",tp", "En", "без")]
    [InlineData("'nj", "En", "это")]
    [InlineData("Ghbdtn", "En", "Привет")]
    [InlineData("jr/", "En", "ок.")]
    [InlineData("\"NJ <SK", "En", "ЭТО БЫЛ")]
    [InlineData("руддщ", "Ru", "hello")]
    [InlineData("шмфт\"пьфшдюсщь", "Ru", "ivan@gmail.com")]
    [InlineData("19ю02", "Ru", "19.02")]
    [InlineData("пуеГыукТфьу", "Ru", "getUserName")]
    public void ConvertsKeyByKeyWithShiftAndSigns(string typed, string layout, string expected)
    {
        var from = (Lang)Enum.Parse(typeof(Lang), layout);
        Assert.Equal(expected, LayoutConverter.Convert(typed, from));
        // обратно — те же клавиши
        Assert.Equal(typed, LayoutConverter.Convert(expected, LayoutConverter.Other(from)));
    }

    [Fact]
    public void CapsWordTurnsSignKeysIntoCapitals()
    {
        Assert.Equal("ЁЛКА", LayoutConverter.Convert("`KRF", Lang.En));
        Assert.Equal("ёлка", LayoutConverter.Convert("`krf", Lang.En));
    }

    [Theory]
    [InlineData("привет,", "Ru")]
    [InlineData("don't", "En")]
    [InlineData("hello мир", "None")]
    [InlineData("12:30", "None")]
    public void ScriptOfLooksOnlyAtLetters(string text, string expected)
    {
        Assert.Equal(expected, LayoutConverter.ScriptOf(text).ToString());
    }
}
