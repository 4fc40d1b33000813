using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using HanukkahSetup;
using Microsoft.Win32;
using Xunit;

public class SetupTests : IDisposable
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string Exe = Path.Combine(Bin, "FestivalOfLightsSetup.exe");
    // The temp folder stands for Windows' system folder and Program Files, as on this host.
    readonly string tmp = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));
    string Log { get { return Path.Combine(tmp, "setup.log"); } }
    string Entry { get { return Path.Combine(tmp, "reg/LocalMachine/software/microsoft/windows/currentversion/uninstall/festivaloflightssaver/values.xml"); } }

    public SetupTests() { Directory.CreateDirectory(tmp); }
    public void Dispose() { Directory.Delete(tmp, true); }

    // A program of setup's, through the Windows stand-ins, in its own folder and registry.
    Process Start(string exe, string args)
    {
        var psi = new ProcessStartInfo(Path.GetFullPath(Path.Combine(Bin, "../../../../stubs/windows")), "\"" + exe + "\" " + args) { UseShellExecute = false };
        psi.EnvironmentVariables["TMPDIR"] = tmp;
        psi.EnvironmentVariables["HOME"] = tmp;
        psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(tmp, "reg");
        return Process.Start(psi);
    }

    // The elevated run as RunElevated starts it: mode, log, exe, then the .scr for install.
    int Elevated(string exe, string mode, string scr = null)
    {
        using (Process p = Start(exe, mode + " \"" + Log + "\" \"" + exe + "\"" + (scr == null ? "" : " \"" + scr + "\"")))
        {
            p.WaitForExit(); return p.ExitCode;
        }
    }

    string Scr { get { return Path.Combine(tmp, "FestivalOfLights.scr"); } }

    // Extracts the saver that setup carries, as DoInstall does, and installs it.
    int Install()
    {
        string scr = Path.Combine(tmp, "extracted.scr");
        using (Stream src = typeof(Paths).Assembly.GetManifestResourceStream(Paths.ScrName))
        using (FileStream dst = File.Create(scr)) src.CopyTo(dst);
        return Elevated(Exe, "/elevated-install", scr);
    }

    [Fact]
    public void InstallCopiesBothAndWritesTheUninstallEntry()
    {
        Assert.Equal(0, Install());
        Assert.Equal("FestivalOfLights", AssemblyName.GetAssemblyName(Scr).Name);
        Assert.True(File.Exists(Path.Combine(tmp, "FestivalOfLightsSaver/FestivalOfLightsSetup.exe")));
        string entry = File.ReadAllText(Entry);
        Assert.Contains("Festival of Lights Screensaver", entry);
        Assert.Contains("FestivalOfLightsSetup.exe&quot; /uninstall", entry);
        Assert.Contains("[admin] admin step done", File.ReadAllText(Log));
        // Reinstall over a read-only copy
        File.WriteAllText(Scr, "old");
        File.SetAttributes(Scr, FileAttributes.ReadOnly);
        Assert.Equal(0, Install());
        Assert.Equal("FestivalOfLights", AssemblyName.GetAssemblyName(Scr).Name);
    }

    [Fact]
    public void UninstallRemovesTheScrTheEntryAndTheFolder()
    {
        Assert.Equal(0, Install());
        string installed = Path.Combine(tmp, "FestivalOfLightsSaver/FestivalOfLightsSetup.exe"), dir = Path.GetDirectoryName(installed);
        // The dialog that started the uninstall runs from the folder until it is closed, and
        // Windows keeps a folder that a running program was started from.
        using (Process dialog = Start(installed, "/uninstall"))
        {
            Assert.Equal(0, Elevated(installed, "/elevated-uninstall"));
            Assert.False(File.Exists(Scr));
            Assert.False(File.Exists(Entry));
            Thread.Sleep(3000);
            Assert.True(Directory.Exists(dir));
            dialog.Kill();
        }
        // The folder goes a few seconds after the dialog is closed.
        for (int i = 0; i < 100 && Directory.Exists(dir); i++) Thread.Sleep(100);
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void CloseButtonClosesTheDialog()
    {
        var f = new SetupForm(true);
        f.Show();
        ((Button)f.CancelButton).PerformClick();
        Assert.True(f.IsDisposed);
    }

    [Fact]
    public void ElevatedErrorsGiveTheirExitCodes()
    {
        Assert.Equal(3, Elevated(Exe, "/elevated-repair"));
        Assert.Equal(2, Elevated(Exe, "/elevated-install", Path.Combine(tmp, "missing.scr")));
        Assert.Contains("[admin] FAILED: ", File.ReadAllText(Log));
    }

    [Fact]
    public void UserPartSetsAndClearsOnlyOurScreensaver()
    {
        User.MakeCurrent(@"C:\Windows\system32\FestivalOfLights.scr", 7);
        Assert.True(User.IsCurrent());
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Paths.DesktopKey))
            Assert.Equal(@"C:\Windows\system32\FestivalOfLights.scr", k.GetValue("SCRNSAVE.EXE"));
        // Another screensaver stays; our settings go all the same.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Paths.DesktopKey)) k.SetValue("SCRNSAVE.EXE", "Ribbons.scr");
        Registry.CurrentUser.CreateSubKey(Paths.SettingsKey).Close();
        User.Remove();
        Assert.False(User.IsCurrent());
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Paths.DesktopKey)) Assert.Equal("Ribbons.scr", k.GetValue("SCRNSAVE.EXE"));
        Assert.Null(Registry.CurrentUser.OpenSubKey(Paths.SettingsKey));
        User.MakeCurrent("FestivalOfLights.scr", 7);
        User.Remove();
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Paths.DesktopKey)) Assert.Null(k.GetValue("SCRNSAVE.EXE"));
    }
}
