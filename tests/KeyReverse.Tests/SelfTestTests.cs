using System;
using System.IO;
using KeyReverse;
using Xunit;

// Служебные режимы, как их зовёт Program: отчёт в файл, код выхода — число ошибок
[Collection("spell")]
public class SelfTestTests
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "kr-selftest-" + Guid.NewGuid().ToString("N"));

    public SelfTestTests()
    {
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portable.flag"), "");
        Directory.CreateDirectory(_dir);
    }

    private string P(string name, string text = null)
    {
        string p = Path.Combine(_dir, name);
        if (text != null) File.WriteAllText(p, text);
        return p;
    }

    [Fact]
    public void SelfTestPassesAndWritesReport()
    {
        Assert.Equal(0, SelfTest.Run(P("report.txt")));
        string r = File.ReadAllText(P("report.txt"));
        Assert.Contains("OK    ghbdtn → привет", r);
        Assert.Contains("ВСЕ ПРОВЕРКИ ПРОЙДЕНЫ", r);
    }

    [Fact]
    public void ValidListMarksEachWord()
    {
        Assert.Equal(1, SelfTest.ValidList(P("in.txt", "привет\nпирвет\nhello\n123\n"), P("out.txt")));
        Assert.Equal(new[] { "привет\t1", "пирвет\t0", "hello\t1", "123\t?" }, File.ReadAllLines(P("out.txt")));
    }

    [Fact]
    public void EvalTyposCountsFixedWrongAndLeft()
    {
        P("ru.txt", "првиет\tпривет\nвообщем\tв общем\nghbdtn\tпривет\n");
        Assert.Equal(0, SelfTest.EvalTypos(_dir, false));
        string r = File.ReadAllText(P("evaltypos.txt"));
        Assert.Contains("исправлено верно: 2 (66.7 %)", r);
        Assert.Contains("оставлено: 1 (33.3 %)", r);
    }

    [Fact]
    public void CtxEvalReportsFailedCases()
    {
        P("cases.txt", "она | сказал → сказала\nна | работа → работу\nона | сказал → сказал\n");
        Assert.Equal(1, SelfTest.CtxEval("-", "-", P("cases.txt"), P("ctx.txt")));
        Assert.Contains("FAIL  она | сказал → сказал   получилось «сказала»", File.ReadAllText(P("ctx.txt")));
    }

    // Без ключа после пробного периода /replay, как его зовёт Program, журнал не исправляет: строка лицензии и код 2
    [Fact]
    public void BlockedLicenceRefusesReplay()
    {
        SettingsStore.SetForSim(new AppSettings { TrialStart = DateTime.Today.Ticks });
        License.NowOverride = DateTime.Today.AddDays(90);
        License.Invalidate();
        var err = new StringWriter();
        var was = Console.Error;
        Console.SetError(err);
        Environment.SetEnvironmentVariable("KR_DIAG", "1");
        try
        {
            var args = new[] { "/replay", P("log.txt", "  слово «ghbdtn» [En] после «» «» → оставить\n"), P("diff.txt") };
            Assert.Equal(2, typeof(SelfTest).Assembly.EntryPoint.Invoke(null, new object[] { args }));
            Assert.Equal(License.StatusText(), err.ToString().Trim());
            Assert.False(File.Exists(P("diff.txt")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("KR_DIAG", null);
            Console.SetError(was);
            License.NowOverride = null;
            License.Invalidate();
        }
    }
}
