using System;
using System.Diagnostics;
using System.IO;
using KeyReverse;
using Xunit;

// Движок ввода через собственный режим программы /sim, запущенный отдельным процессом, как его запускают здесь:
// mono WinHost.exe /sim случаи отчёт (KR_DIAG=1, portable.flag рядом с exe).
public class SimTests
{
    [Fact]
    public void EngineCasesPassInTheProgramsOwnSimMode()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory, report = Path.Combine(Path.GetTempPath(), "kr-sim-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(Path.Combine(dir, "portable.flag"), "");
        string log = Path.Combine(Diag.LogDir, "keyreverse.log");
        File.Delete(log);
        bool win = Environment.OSVersion.Platform == PlatformID.Win32NT;
        var psi = new ProcessStartInfo(win ? Path.Combine(dir, "KeyReverse.exe") : "mono",
            (win ? "" : "\"" + Path.Combine(dir, "WinHost.exe") + "\" ") + "/sim \"" + Path.Combine(dir, "data", "engine.sim") + "\" \"" + report + "\"")
            { UseShellExecute = false, WorkingDirectory = dir };
        psi.EnvironmentVariables["KR_DIAG"] = "1";
        using (var p = Process.Start(psi))
        {
            Assert.True(p.WaitForExit(240000), "/sim не закончился за 4 минуты");
            string text = File.Exists(report) ? File.ReadAllText(report) : "(нет отчёта)";
            Assert.True(p.ExitCode == 0, text);
            // случай «молчать» с подробным журналом: клавиши после молчания в журнале, нажатые в молчании (q) — нет
            string journal = File.ReadAllText(log);
            Assert.Contains("клавиша 0x48", journal);
            Assert.DoesNotContain("клавиша 0x51", journal);
        }
    }
}
