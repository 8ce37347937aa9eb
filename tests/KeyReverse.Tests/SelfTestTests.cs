using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using KeyReverse;
using Xunit;

// Служебные режимы, как их зовёт Program: отчёт в файл, код выхода — число ошибок
[Collection("spell")]
public class SelfTestTests
{
    /// <summary>
    /// A fresh folder per test instance keeps report files of parallel or repeated runs apart.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "kr-selftest-" + Guid.NewGuid().ToString("N"));

    public SelfTestTests()
    {
        // As in the other classes, portable.flag keeps data beside the test assembly.
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portable.flag"), "");
        Directory.CreateDirectory(_dir);
    }

    /// <summary>
    /// Returns a path inside the test folder. When text is given, it also writes the file first.
    /// </summary>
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
        // The return value counts invalid words: only "пирвет" (0). "123" is marked "?" and is not
        // counted.
        Assert.Equal(1, SelfTest.ValidList(P("in.txt", "привет\nпирвет\nhello\n123\n"), P("out.txt")));
        Assert.Equal(new[] { "привет\t1", "пирвет\t0", "hello\t1", "123\t?" }, File.ReadAllLines(P("out.txt")));
    }

    [Fact]
    public void EvalTyposCountsFixedWrongAndLeft()
    {
        P("ru.txt", "првиет\tпривет\nвообщем\tв общем\nghbdtn\tпривет\n");
        // Lines are typo, tab, expected fix. "ghbdtn" is left alone, so 2 of 3 is 66.7 % and 1 of
        // 3 is 33.3 %. Left words do not make the return value non-zero.
        Assert.Equal(0, SelfTest.EvalTypos(_dir, false));
        string r = File.ReadAllText(P("evaltypos.txt"));
        Assert.Contains("исправлено верно: 2 (66.7 %)", r);
        Assert.Contains("оставлено: 1 (33.3 %)", r);
    }

    [Fact]
    public void CtxEvalReportsFailedCases()
    {
        P("cases.txt", "она | сказал → сказала\nна | работа → работу\nона | сказал → сказал\n");
        // Cases are "context | word → expected". Only the third fails, so the return value is 1.
        Assert.Equal(1, SelfTest.CtxEval("-", "-", P("cases.txt"), P("ctx.txt")));
        Assert.Contains("FAIL  она | сказал → сказал   получилось «сказала»", File.ReadAllText(P("ctx.txt")));
    }

    // Без ключа после пробного периода /replay, как его зовёт Program, журнал не исправляет: строка лицензии и код 2
    [Fact]
    public void BlockedLicenceRefusesReplay()
    {
        // The trial starts today and the clock is moved 90 days ahead, well past the day-60 block.
        // Invalidate follows every change of the clock or settings.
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
            // Program's entry point is invoked with the args as the command line passes them. Exit
            // code 2 and no diff file mean the replay never ran.
            Assert.Equal(2, typeof(SelfTest).Assembly.EntryPoint.Invoke(null, new object[] { args }));
            Assert.Equal(License.StatusText(), err.ToString().Trim());
            Assert.False(File.Exists(P("diff.txt")));
        }
        finally
        {
            // The clock, stderr and variable are restored so later tests in the "spell" collection
            // see a normal licence.
            Environment.SetEnvironmentVariable("KR_DIAG", null);
            Console.SetError(was);
            License.NowOverride = null;
            License.Invalidate();
        }
    }

    // Верные фразы справки и журнала изменений (строки без примеров в «»), слово за словом после своих
    // соседей, снова через движок: ни одно не меняется («и слово», «справка», «лицензия», «т. п.»)
    [Fact]
    public void ReplayOfOwnTextsChangesNoCorrectWord()
    {
        // The set drops repeated word pairs, so each pair is replayed once.
        var log = new HashSet<string>();
        foreach (var f in new[] { "HelpForm.cs", "Changelog.cs" })
            foreach (Match m in Regex.Matches(File.ReadAllText(Src(f)), "\"((?:[^\"\\\\]|\\\\.)*)\""))
            {
                // Quoted examples «…», with one level of nested quotes, become blanks so only the
                // prose is replayed.
                var w = Regex.Replace(m.Groups[1].Value, "«[^«»]*(«[^«»]*»[^«»]*)*»", " ").Split(' ');
                // Both words must be Cyrillic. The second may end in punctuation, and the first
                // serves as its context.
                for (int i = 1; i < w.Length; i++)
                    if (Regex.IsMatch(w[i - 1], "^[а-яё]+$", RegexOptions.IgnoreCase) && Regex.IsMatch(w[i], "^[а-яё]+[.,:;!?)]*$", RegexOptions.IgnoreCase))
                        log.Add("  слово «" + w[i] + "» [Ru] после «» «" + w[i - 1] + "» → оставить");
            }
        File.WriteAllLines(P("kr.log"), log);
        SelfTest.Replay(P("kr.log"), P("replay.txt"));
        string r = File.ReadAllText(P("replay.txt"));
        // The word count must be four digits starting with 1, so a nearly empty log cannot pass.
        Assert.Matches("слов: 1\\d{3},", r);
        Assert.DoesNotContain("стало «", r);
    }

    /// <summary>
    /// CallerFilePath is this source file's path at compile time, so sources are found from the
    /// test source tree, not the output folder.
    /// </summary>
    private static string Src(string name, [CallerFilePath] string me = "") => Path.Combine(Path.GetDirectoryName(me), "../../src", name);
}
