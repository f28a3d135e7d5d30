/*
 * Exercises the installer three ways: Setup.exe started as a child process with arguments, the
 * Setup window driven in-process by clicking its buttons, and InstallCore's methods called
 * directly. Root, both shortcuts and the registry key are shared by every test, so parallel runs
 * are disabled and each test begins by deleting all four. The package bytes come from Setup's
 * private static Content method through reflection; tests change entries in that dictionary to
 * trigger the version, name and ownership guards, and then check that nothing was left half
 * written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Run with HOME set to a fresh temp folder: Root, the desktop and Mono's registry are then the tests' own.
public class Tests : IDisposable {
    static readonly string Root = InstallCore.Root, Exe = Path.Combine(Root, InstallCore.Exe), Marker = Path.Combine(Root, "evtevio-install.txt"), SetupExe = typeof(Setup).Assembly.Location;
    /// <summary>
    /// Clearing here as well as after the test means a run that crashed earlier cannot leave an
    /// install behind for the next test.
    /// </summary>
    public Tests() { Environment.CurrentDirectory = Environment.GetEnvironmentVariable("HOME"); Dispose(); }
    /// <summary>
    /// File.Delete on a missing file and DeleteSubKeyTree with false on a missing key do not throw,
    /// so this also works when nothing was installed.
    /// </summary>
    public void Dispose() { if (Directory.Exists(Root)) Directory.Delete(Root, true); File.Delete(InstallCore.DesktopLink); File.Delete(InstallCore.MenuLink); Registry.CurrentUser.DeleteSubKeyTree(InstallCore.Key, false); }
    static Dictionary<string, byte[]> Content() { return (Dictionary<string, byte[]>)typeof(Setup).GetMethod("Content", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); }
    static int Run(string exe, string args, string tmp = null) {
        // UseShellExecute must be false for EnvironmentVariables to apply; TMPDIR is what
        // Path.GetTempPath reads on Unix, so the child's temp folder becomes tmp.
        var info = new ProcessStartInfo(exe, args) { UseShellExecute = false }; if (tmp != null) info.EnvironmentVariables["TMPDIR"] = tmp;
        // After the 60-second limit the process is killed, and the second WaitForExit makes
        // ExitCode readable.
        using (Process p = Process.Start(info)) { if (!p.WaitForExit(60000)) p.Kill(); p.WaitForExit(); return p.ExitCode; }
    }
    static string NewFolder() { string d = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    // An empty assembly of the given version, under a new name each time: Mono's ReflectionOnlyLoad gives back the first
    // assembly it loaded under a name.
    static byte[] Tool(Version v) {
        string dir = NewFolder(); AssemblyBuilder b = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(Path.GetFileName(dir)) { Version = v }, AssemblyBuilderAccess.Save, dir);
        b.DefineDynamicModule("tool.exe", "tool.exe"); b.Save("tool.exe"); return File.ReadAllBytes(Path.Combine(dir, "tool.exe"));
    }

    [Fact] public void HashIsTheFilesSha256() {
        string f = Path.Combine(NewFolder(), "abc"); File.WriteAllText(f, "abc");
        // The expected value is the fixed SHA-256 digest for a file holding "abc", written as
        // dash-separated uppercase hex byte pairs.
        Assert.Equal("BA-78-16-BF-8F-01-CF-EA-41-41-40-DE-5D-AE-22-23-B0-03-61-A3-96-17-7A-9C-B4-10-FF-61-F2-00-15-AD", InstallCore.Hash(f));
    }

    [Fact] public void BadArgumentsExitOne() { Assert.Equal(1, Run(SetupExe, "--outro")); }

    [Fact] public void SelfTestPassesInANewTempFolder() {
        string tmp = NewFolder(); Assert.Equal(0, Run(SetupExe, "--self-test", tmp));
        // Single throws unless the self-test left exactly one EVTEVIO-package-test-* folder in the
        // new temp folder.
        Assert.True(File.Exists(Path.Combine(Directory.GetDirectories(tmp, "EVTEVIO-package-test-*").Single(), "RESULTADO.txt")));
    }

    [Fact] public void PreviewSavesAnImageOfTheWindow() {
        string png = Path.Combine(NewFolder(), "janela.png"); Assert.Equal(0, Run(SetupExe, "--preview \"" + png + "\""));
        using (var image = new System.Drawing.Bitmap(png)) Assert.True(image.Width >= 600);
    }

    static Button Button(Form f, string text) { return f.Controls.OfType<Button>().Single(b => b.Text == text); }

    [Fact] public void InstallThroughTheWindowThenFinishAndUpdateWording() {
        using (var f = new Setup()) {
            // The first click installs; the same button then reads Concluir, and the last label
            // reports success.
            f.Show(); Button install = Button(f, "Instalar"); install.PerformClick();
            Assert.Equal("Concluir", install.Text); Assert.StartsWith("Pronto!", f.Controls.OfType<System.Windows.Forms.Label>().Last().Text);
            Assert.Equal(Exe, InstallCore.LinkTarget(InstallCore.DesktopLink)); Assert.Equal(Exe, InstallCore.LinkTarget(InstallCore.MenuLink));
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(InstallCore.Key)) Assert.Equal(Root, k.GetValue("InstallLocation"));
            Assert.All(Content(), item => Assert.Equal(item.Value, File.ReadAllBytes(Path.Combine(Root, item.Key))));
            // Unchecking launch makes the second click close the window without starting the
            // installed program.
            CheckBox launch = f.Controls.OfType<CheckBox>().Single(); Assert.True(launch.Visible); launch.Checked = false;
            install.PerformClick(); Assert.True(f.IsDisposed);
        }
        // A second window finds the existing install; Button throws unless an Atualizar button
        // exists, so that lookup is the check.
        using (var f = new Setup()) { f.Show(); Button(f, "Atualizar"); Button(f, "Cancelar").PerformClick(); Assert.True(f.IsDisposed); }
    }

    [Fact] public void ShortcutGuardsRollBack() {
        InstallCore.WriteLink(InstallCore.DesktopLink, "/outro/programa.exe");
        // A desktop shortcut that points to another program blocks the install, and that shortcut
        // must be left as it was.
        Assert.Throws<IOException>(() => InstallCore.Install(Root, Content(), true));
        // Root still exists but is empty, so the files written before the refusal were removed
        // again.
        Assert.Equal("/outro/programa.exe", InstallCore.LinkTarget(InstallCore.DesktopLink)); Assert.Empty(Directory.GetFileSystemEntries(Root));
        File.Delete(InstallCore.DesktopLink);
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(InstallCore.Key)) k.SetValue("InstallLocation", "/outra/pasta");
        // An InstallLocation in the registry that names another folder is refused as well, and
        // neither shortcut may remain.
        Assert.Throws<IOException>(() => InstallCore.Install(Root, Content(), true));
        Assert.False(File.Exists(InstallCore.DesktopLink)); Assert.False(File.Exists(InstallCore.MenuLink)); Assert.Empty(Directory.GetFileSystemEntries(Root));
    }

    [Fact] public void UpdateReinstallsIdenticalTakesNewerAndRefusesOtherBytesOfSameVersion() {
        // Installing identical bytes twice succeeds.
        var c = Content(); InstallCore.Install(Root, c, false); InstallCore.Install(Root, c, false);
        byte[] installed = File.ReadAllBytes(Exe); Assert.Equal(c[InstallCore.Exe], installed);
        c[InstallCore.Exe] = Tool(new Version(1, 2, 0, 0));
        Assert.Contains("Retorno de versão bloqueado", Assert.Throws<IOException>(() => InstallCore.Install(Root, c, false)).Message);
        Assert.Equal(installed, File.ReadAllBytes(Exe));
        c[InstallCore.Exe] = Tool(new Version(1, 3, 0, 0)); InstallCore.Install(Root, c, false);
        // The entry count equal to InstallCore.Files.Length shows that no backup or pending files
        // were left after the update.
        Assert.Equal(c[InstallCore.Exe], File.ReadAllBytes(Exe)); Assert.Equal(InstallCore.Files.Length, Directory.GetFileSystemEntries(Root).Length);
    }

    [Fact] public void GuardsRefuseBeforeWriting() {
        var c = Content();
        // A name outside the package, or the marker's own name, is refused before Root is even
        // created.
        foreach (string bad in new[] { "outro.dll", "evtevio-install.txt" }) Assert.Throws<IOException>(() => InstallCore.Install(Root, new Dictionary<string, byte[]>(c) { { bad, new byte[1] } }, false));
        Assert.False(Directory.Exists(Root));
        Directory.CreateDirectory(Root); File.WriteAllText(Path.Combine(Root, "alheio.txt"), "");
        // A foreign file in Root stops the install and is kept.
        Assert.Throws<IOException>(() => InstallCore.Install(Root, c, false)); Assert.Single(Directory.GetFileSystemEntries(Root));
        Directory.Delete(Root, true);
        var held = new ManualResetEvent(false); var release = new ManualResetEvent(false);
        // The mutex is held by a live thread, because only an owned mutex makes Install refuse;
        // the finally block releases it, so later tests are not blocked.
        var owner = new Thread(() => { using (var m = new Mutex(true, "Local\\EVTEVIO-Suporte-Rapido-Portable")) { held.Set(); release.WaitOne(); m.ReleaseMutex(); } });
        owner.Start(); held.WaitOne();
        try { Assert.Throws<IOException>(() => InstallCore.Install(Root, c, false)); } finally { release.Set(); owner.Join(); }
        // A copy of sleep named rustdesk makes a running process under that name; chmod ensures
        // the copy can run.
        string busy = Path.Combine(NewFolder(), "rustdesk"); File.Copy("/bin/sleep", busy); Run("chmod", "+x \"" + busy + "\"");
        using (Process p = Process.Start(busy, "60")) try { Assert.Throws<IOException>(() => InstallCore.Install(Root, c, true)); } finally { p.Kill(); p.WaitForExit(); }
        Assert.False(Directory.Exists(Root));
    }

    [Fact] public void PendingUpdateIsRolledBackFirst() {
        var c = Content(); InstallCore.Install(Root, c, false);
        string pending = Path.Combine(Root, ".evtevio-pending");
        foreach (string f in InstallCore.Files) File.Copy(Path.Combine(Root, f), Path.Combine(Root, ".evtevio-old-" + f));
        // These steps leave an update half done: .evtevio-old- copies of every file, a newer exe
        // in place, and the pending file holding the transaction text.
        File.WriteAllBytes(Exe, Tool(new Version(1, 3, 0, 0))); File.WriteAllText(pending, "EVTEVIO-TRANSACTION-1");
        InstallCore.Install(Root, c, false);
        // The original exe is back and no extra entries remain, so the old copies were restored
        // and cleared before installing.
        Assert.Equal(c[InstallCore.Exe], File.ReadAllBytes(Exe)); Assert.Equal(InstallCore.Files.Length, Directory.GetFileSystemEntries(Root).Length);
        // A pending file with any other text is refused.
        File.WriteAllText(pending, "outro"); Assert.Throws<IOException>(() => InstallCore.Install(Root, c, false));
    }

    [Fact] public void RemoveFilesRefusesPendingUpdateOrUnknownFolder() {
        InstallCore.Install(Root, Content(), false); File.WriteAllText(Path.Combine(Root, ".evtevio-pending"), "EVTEVIO-TRANSACTION-1");
        // RemoveFiles refuses while an update is pending and deletes nothing.
        Assert.Throws<IOException>(() => InstallCore.RemoveFiles(Root)); Assert.True(File.Exists(Exe));
        File.Delete(Path.Combine(Root, ".evtevio-pending")); File.WriteAllText(Marker, "outro");
        // A marker whose text was not written by the installer also makes RemoveFiles refuse.
        Assert.Throws<IOException>(() => InstallCore.RemoveFiles(Root)); Assert.True(File.Exists(Exe));
    }

    [Fact] public void UninstallerStartedFromRootRemovesTheInstall() {
        InstallCore.Install(Root, Content(), true);
        // The exit code is 0 because the exe in Root only copies itself to tmp, starts the copy
        // and returns.
        string tmp = NewFolder(); Assert.Equal(0, Run(Path.Combine(Root, "Desinstalar.exe"), "", tmp));
        // The copy in the temp folder does the work, then waits on its message box.
        Func<bool> left = () => { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(InstallCore.Key)) return k != null || Directory.Exists(Root) || File.Exists(InstallCore.DesktopLink) || File.Exists(InstallCore.MenuLink); };
        // Polls for at most 300 × 100 ms, which is 30 seconds.
        for (int i = 0; i < 300 && left(); i++) Thread.Sleep(100);
        // Finds the copy by looking for tmp in each /proc/<id>/cmdline and kills it to close its
        // message box; IOException covers processes that exit during the scan.
        foreach (Process p in Process.GetProcesses()) using (p) try { if (File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(tmp)) { p.Kill(); p.WaitForExit(); } } catch (IOException) { }
        Assert.False(left());
    }
}
