using KeyReverse;
using Xunit;

// Ctrl+Break, Alt+Pause и большая буква идут через движок в engine.sim; здесь — ветви, до которых случаи не доходят
public class CaseAndTranslitTests
{
    [Fact]
    public void NumbersInDigitsAndWordsOutsideTheSimCases()
    {
        // The variants come in this order: lower case, capitalised, upper case.
        Assert.Equal(new[] { "двенадцать тысяч двести пятьдесят", "Двенадцать тысяч двести пятьдесят", "ДВЕНАДЦАТЬ ТЫСЯЧ ДВЕСТИ ПЯТЬДЕСЯТ" },
            NumberWords.Variants("12 250", Lang.Ru));
        Assert.Equal("two thousand", NumberWords.Variants("2000", Lang.En)[0]);
        Assert.Equal<long?>(1000, NumberWords.Parse("тысяча"));
        Assert.Null(NumberWords.Parse("двенадцать котов"));
        // 1250 has four digits, so "1250 12" is not read as one grouped number, and the number
        // starts at the "12" itself, index 11.
        Assert.Equal(11, NumberWords.Start("итого 1250 12", 11));   // не группа тысяч
    }

    [Theory]
    [InlineData("21%", "двадцать один процент")]
    [InlineData("112 руб.", "сто двенадцать рублей")]
    [InlineData("2,01 руб.", "два рубля одна копейка")]
    public void PercentsAndSumsAgreeWithTheirNumber(string digits, string words)
    {
        Assert.Equal(words, NumberWords.Variants(digits, Lang.Ru)[0]);
        // The conversion must also work from words back to digits.
        Assert.Equal(digits, NumberWords.Variants(words, Lang.Ru)[0]);
    }

    // после сокращения, инициала и многоточия — не начало предложения; слово с заглавными — как есть
    [Theory]
    [InlineData("вот", "т.е.", "вот")]
    [InlineData("вот", "др.", "вот")]
    [InlineData("пушкин", "С.", "пушкин")]
    [InlineData("вот", "ну...", "вот")]
    [InlineData("getUserName", "так.", "getUserName")]
    public void NoCapitalAfterAbbreviationInitialOrEllipsisNorInCode(string word, string prev, string expected)
    {
        Assert.Equal(expected, InputEngine.Capital(word, prev));
    }

    [Theory]
    [InlineData("Щука жуёт", "Shchuka zhuyot")]
    [InlineData("мой ЧАЙ", "moy CHAY")]
    [InlineData("мышь", "mysh'")]
    public void TranslitGoesBothWaysByScript(string ru, string lat)
    {
        Assert.Equal(lat, Translit.Convert(ru));
        // The cases cover a multi-letter sequence (щ ↔ shch), an all-caps word and ь ↔ '.
        Assert.Equal(ru, Translit.Convert(lat));
    }
}
