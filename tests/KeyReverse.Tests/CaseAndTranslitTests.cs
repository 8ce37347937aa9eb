using KeyReverse;
using Xunit;

public class CaseAndTranslitTests
{
    [Fact]
    public void NumberInDigitsBecomesWordsInEachCase()
    {
        Assert.Equal(new[] { "двенадцать тысяч двести пятьдесят", "Двенадцать тысяч двести пятьдесят", "ДВЕНАДЦАТЬ ТЫСЯЧ ДВЕСТИ ПЯТЬДЕСЯТ" },
            NumberWords.Variants("12 250", Lang.Ru));
        Assert.Equal("two thousand", NumberWords.Variants("2000", Lang.En)[0]);
    }

    [Theory]
    [InlineData("двенадцать тысяч двести пятьдесят", 12250L)]
    [InlineData("ДВЕ ТЫСЯЧИ ОДИН", 2001L)]
    [InlineData("тысяча", 1000L)]
    [InlineData("три миллиона сорок тысяч", 3040000L)]
    public void NumberWordsBecomeDigits(string words, long n)
    {
        Assert.Equal(n, NumberWords.Parse(words));
        Assert.Equal(NumberWords.Format(n), NumberWords.Variants(words, Lang.Ru)[0]);
    }

    [Theory]
    [InlineData("21%", "двадцать один процент")]
    [InlineData("112 руб.", "сто двенадцать рублей")]
    [InlineData("2,01 руб.", "два рубля одна копейка")]
    [InlineData("1,22 руб.", "один рубль двадцать две копейки")]
    public void PercentsAndSumsAgreeWithTheirNumber(string digits, string words)
    {
        Assert.Equal(words, NumberWords.Variants(digits, Lang.Ru)[0]);
        Assert.Equal(digits, NumberWords.Variants(words, Lang.Ru)[0]);
    }

    [Fact]
    public void PlainWordGetsCaseVariantsAndNumberWordsBeforeTheLastAreTakenIn()
    {
        Assert.Null(NumberWords.Parse("двенадцать котов"));
        Assert.Equal(new[] { "привет", "Привет", "ПРИВЕТ" }, NumberWords.Variants("пРИВЕТ", Lang.Ru));
        Assert.Equal(6, NumberWords.Start("итого двенадцать тысяч", 17));
        Assert.Equal(6, NumberWords.Start("итого 12 250", 9));
        Assert.Equal(11, NumberWords.Start("итого 1250 12", 11));   // не группа тысяч
    }

    // большая буква в начале предложения: prev — слово перед ним (null — начало поля или строки)
    [Theory]
    [InlineData("как,", "привет.", "Как,")]
    [InlineData("(вот", "Что?", "(Вот")]
    [InlineData("вот", "т.е.", "вот")]          // сокращения, инициал, многоточие — не конец предложения
    [InlineData("вот", "др.", "вот")]
    [InlineData("пушкин", "С.", "пушкин")]
    [InlineData("вот", "ну...", "вот")]
    [InlineData("mail@ya.ru", null, "mail@ya.ru")]   // адреса, код, слова с заглавными — как есть
    [InlineData("getUserName", "так.", "getUserName")]
    [InlineData("hello", null, "hello")]        // английское в начале поля или строки — с маленькой, после точки — с большой
    [InlineData("hello", "так.", "Hello")]
    [InlineData("привет", null, "Привет")]
    public void SentenceStartGetsCapitalUnlessAbbreviationCodeOrLatinAtFieldStart(string word, string prev, string expected)
    {
        Assert.Equal(expected, InputEngine.Capital(word, prev));
    }

    [Theory]
    [InlineData("привет", "privet")]
    [InlineData("Щука жуёт", "Shchuka zhuyot")]
    [InlineData("мой ЧАЙ", "moy CHAY")]
    [InlineData("мышь", "mysh'")]
    public void TranslitGoesBothWaysByScript(string ru, string lat)
    {
        Assert.Equal(lat, Translit.Convert(ru));
        Assert.Equal(ru, Translit.Convert(lat));
    }
}
