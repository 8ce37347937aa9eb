using System;
using System.IO;
using KeyReverse;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// Each test gets its own temp install folder. Dispose undoes the registry entries and deletes the
/// folder even when an assertion failed midway.
/// </summary>
public class InstallerTests : IDisposable
{
    private const string RegKey = @"Software\KeyReverse";
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "kr-install-" + Guid.NewGuid().ToString("N"));

    public InstallerTests()
    {
        // данные — рядом со сборкой тестов, не в папке пользователя
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portable.flag"), "");
    }

    public void Dispose()
    {
        // записи реестра, которые мог оставить упавший тест
        Autostart.Set(false, null);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\KeyReverse", false);
        // Only the InstallDir value goes. The KeyReverse key itself must stay, because the
        // uninstall test expects it to survive.
        using (var k = Registry.CurrentUser.CreateSubKey(RegKey)) k.DeleteValue("InstallDir", false);
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    private static string Reg(string key, string name)
    {
        using (var k = Registry.CurrentUser.OpenSubKey(key)) return k?.GetValue(name) as string;
    }

    [Fact]
    public void InstallCopiesAndRegistersUninstallRemovesButKeepsData()
    {
        // err is the assertion message, so a failed install reports its own reason.
        Assert.True(Installer.Install(_dir, true, false, out var err), err);
        string exe = Path.Combine(_dir, "KeyReverse.exe");
        Assert.True(File.Exists(exe));
        Assert.True(File.Exists(Path.Combine(_dir, "WeCantSpell.Hunspell.dll")));   // проверка орфографии едет с программой
        Assert.Equal(_dir, Reg(RegKey, "InstallDir"));
        Assert.Equal("\"" + exe + "\" /uninstall", Reg(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\KeyReverse", "UninstallString"));
        Assert.True(Autostart.IsEnabled());
        Assert.Null(Installer.OlderInstalledCopy());          // та же сборка — не старее

        // A file in the data folder shows that Uninstall leaves user data behind. It is deleted by
        // hand because Dispose does not touch DataDir.
        File.WriteAllText(Path.Combine(SettingsStore.DataDir, "kr-keep.txt"), "");
        Installer.Uninstall(false);
        Assert.False(Directory.Exists(_dir));
        Assert.Null(Reg(RegKey, "InstallDir"));
        Assert.Null(Reg(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\KeyReverse", "UninstallString"));
        Assert.False(Autostart.IsEnabled());
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(RegKey));   // раздел с TrialStart/LastSeen остаётся
        Assert.True(File.Exists(Path.Combine(SettingsStore.DataDir, "kr-keep.txt")));
        File.Delete(Path.Combine(SettingsStore.DataDir, "kr-keep.txt"));
    }

    [Fact]
    public void OlderInstalledCopyIsOfferedButNeverTheInstallItself()
    {
        Assert.True(Installer.Install(_dir, false, false, out var err), err);
        // файл без номера сборки — старше любой
        File.WriteAllText(Path.Combine(_dir, "KeyReverse.exe"), "старая копия");
        Assert.Equal(Path.Combine(_dir, "KeyReverse.exe"), Installer.OlderInstalledCopy());
        // The temp install is not the folder the test runner executes from, so this stays false
        // until InstallDir points at the runner's folder.
        Assert.False(Installer.IsRunningFromInstall());

        // запущена сама установленная копия: себе обновление не предлагает
        string here = Path.GetDirectoryName(SettingsStore.ExePath);
        // Setting InstallDir to the running assembly's folder makes this process count as the
        // installed copy.
        using (var k = Registry.CurrentUser.CreateSubKey(RegKey)) k.SetValue("InstallDir", here);
        Assert.True(Installer.IsRunningFromInstall());
        Assert.Null(Installer.OlderInstalledCopy());
    }
}
