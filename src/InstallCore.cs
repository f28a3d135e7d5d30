/*
 * Installs, updates and removes a fixed set of files in a per-user folder, and can add desktop and
 * Start-menu shortcuts and an uninstall entry under the current user's registry. Install takes a
 * named mutex and then calls InstallLocked. InstallLocked checks the target, blocks downgrades and
 * writes the files inside a transaction. BeginTransaction backs up every listed file and writes a
 * pending marker, Commit removes both, and Recover restores the backups whenever a marker is left
 * behind. Plain guards paths so that redirected folders or files stop the work with an error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;

internal class InstallCore {
    public const string Name = "EVTEVIO Suporte Rápido";
    public const string Exe = "EVTEVIO-Suporte-Rapido.exe";
    public const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\EVTEVIOSuporteRapido";
    public const string Mark = "EVTEVIO-SUPORTE-RAPIDO-INSTALL-1";
    /// <summary>
    /// Lists the files the installer owns. The marker evtevio-install.txt is on the list, so
    /// backups, rollback and removal cover it, but InstallLocked refuses it as part of the supplied
    /// content.
    /// </summary>
    public static string[] Files = new string[] { "EVTEVIO-Suporte-Rapido.exe", "Desinstalar.exe", "LICENCA-RustDesk.txt", "SOBRE.txt", "evtevio-install.txt" };
    /// <summary>
    /// Lives under the user's local application data, and the links go to the user's own desktop
    /// and Start-menu programs folder.
    /// </summary>
    public static string Root { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\EVTEVIO Suporte Rapido"); } }
    public static string DesktopLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "EVTEVIO Suporte Rápido.lnk"); } }
    public static string MenuLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "EVTEVIO Suporte Rápido.lnk"); } }
    /// <summary>
    /// Returns the SHA-256 digest as uppercase hex pairs joined by hyphens, the format
    /// BitConverter.ToString gives for bytes.
    /// </summary>
    public static string Hash(string file) { using (FileStream f = File.OpenRead(file)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(f)); }
    /// <summary>
    /// Throws when the path exists and is a reparse point, such as a symbolic link or junction. A
    /// path that does not exist passes, so a path can be checked before it is created.
    /// </summary>
    public static void Plain(string path) { if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Pasta redirecionada. Entre em contato com a EVTEVIO."); }

    // Where COM activation is missing (Mono), the stand-in WshShell takes the shell object's place.
    private static object Shell() { try { return Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")); } catch (NotImplementedException) { return new WshShell(); } }
    /// <summary>
    /// Opens the existing shortcut through the shell object and reads its target. The finally
    /// releases the shortcut before the shell that made it, whether the method returns or throws.
    /// </summary>
    public static string LinkTarget(string path) {
        object shell = null, shortcut = null;
        try {
            shell = Shell();
            dynamic sh = shell; dynamic link = sh.CreateShortcut(path); shortcut = link; return link.TargetPath;
        }
        finally {
            if (shortcut != null && Marshal.IsComObject(shortcut)) Marshal.FinalReleaseComObject(shortcut);
            if (shell != null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
        }
    }
    /// <summary>
    /// Returns true only when it creates the shortcut. An existing shortcut with the same target,
    /// ignoring case, returns false, and one that points elsewhere throws. This lets callers tell
    /// which links this run made and undo only those.
    /// </summary>
    public static bool WriteLink(string path, string target) {
        Plain(path); if (File.Exists(path)) { if (!string.Equals(LinkTarget(path), target, StringComparison.OrdinalIgnoreCase)) throw new IOException("Já existe um atalho com esse nome. Solicite orientação à EVTEVIO."); return false; }
        object shell = null, shortcut = null;
        try {
            shell = Shell();
            dynamic sh = shell; dynamic link = sh.CreateShortcut(path); shortcut = link; link.TargetPath = target; link.WorkingDirectory = Path.GetDirectoryName(target); link.Description = "Abrir atendimento com a EVTEVIO"; link.Save();
            return true;
        }
        finally {
            if (shortcut != null && Marshal.IsComObject(shortcut)) Marshal.FinalReleaseComObject(shortcut);
            if (shell != null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
        }
    }
    /// <summary>
    /// Deletes the shortcut only if it still points at the given target, so an unrelated shortcut
    /// with the same name is kept.
    /// </summary>
    public static void RemoveLink(string path, string target) { if (File.Exists(path) && string.Equals(LinkTarget(path), target, StringComparison.OrdinalIgnoreCase)) File.Delete(path); }

    public static void Install(string root, Dictionary<string, byte[]> content, bool integrate) {
        // WaitOne(0) does not wait, so if another holder has this session-local mutex the install
        // fails at once.
        using (Mutex mutex = new Mutex(false, "Local\\EVTEVIO-Suporte-Rapido-Portable")) {
            bool locked = false;
            // An abandoned mutex is still acquired by this thread, so it counts as locked and is
            // released in the finally.
            try { try { locked = mutex.WaitOne(0); } catch (AbandonedMutexException) { locked = true; } if (!locked) throw new IOException("O suporte está sendo aberto. Feche-o antes de instalar ou atualizar."); InstallLocked(root, content, integrate); }
            finally { if (locked) mutex.ReleaseMutex(); }
        }
    }
    private static void InstallLocked(string root, Dictionary<string, byte[]> content, bool integrate) {
        // Only an install that adds shortcuts and the registry entry scans for running support
        // processes.
        if (integrate) CheckNotBusy();
        // Runs before any check, so a transaction interrupted last time is rolled back first and
        // the checks see the restored files.
        Recover(root);
        // Rejects any name outside Files, and also the marker, which this method writes itself
        // after the files.
        foreach (string file in content.Keys) if (Array.IndexOf(Files, file) < 0 || file == "evtevio-install.txt") throw new IOException("Arquivo fora do pacote autorizado.");
        Plain(Path.GetDirectoryName(root)); Plain(root);
        // A non-empty folder is reused only when its marker holds exactly Mark. An empty or
        // missing folder is accepted.
        if (Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length > 0 && (!File.Exists(Path.Combine(root, "evtevio-install.txt")) || File.ReadAllText(Path.Combine(root, "evtevio-install.txt")) != Mark)) throw new IOException("A pasta de destino já contém outros arquivos. Solicite orientação à EVTEVIO.");
        Plain(Path.Combine(root, "evtevio-install.txt")); Directory.CreateDirectory(root);
        List<string> created = new List<string>(); List<string> links = new List<string>();
        bool different = false;
        // Base64 strings are equal exactly when the byte arrays are equal, so this flags any
        // existing file whose content would change.
        foreach (KeyValuePair<string, byte[]> item in content) { string path = Path.Combine(root, item.Key); Plain(path); if (File.Exists(path) && Convert.ToBase64String(File.ReadAllBytes(path)) != Convert.ToBase64String(item.Value)) different = true; }
        // When nothing differs the version check is skipped, so reinstalling identical content
        // succeeds and rewrites nothing.
        if (different) {
            string current = Path.Combine(root, Exe); if (!File.Exists(current)) throw new IOException("Instalação incompleta. Solicite orientação à EVTEVIO.");
            Version currentVersion = AssemblyName.GetAssemblyName(current).Version; Version newVersion = Assembly.ReflectionOnlyLoad(content[Exe]).GetName().Version;
            if (newVersion <= currentVersion) throw new IOException("Esta instalação já possui a mesma versão ou uma versão mais recente. Retorno de versão bloqueado.");
        }
        // From here on, the catch below undoes any failure using the backups and pending marker
        // that BeginTransaction writes.
        BeginTransaction(root);
        try {
        foreach (KeyValuePair<string, byte[]> item in content) {
            string path = Path.Combine(root, item.Key); Plain(path);
            // A changed file is written to a stage file in the same folder and swapped in with
            // File.Replace, so the target never holds half-written bytes. CreateNew throws if a
            // stage file already exists.
            if (File.Exists(path)) { if (Convert.ToBase64String(File.ReadAllBytes(path)) != Convert.ToBase64String(item.Value)) { string temp = Path.Combine(root, ".evtevio-stage-" + item.Key); using (FileStream fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) fs.Write(item.Value, 0, item.Value.Length); File.Replace(temp, path, null); } }
            else { using (FileStream fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { created.Add(path); fs.Write(item.Value, 0, item.Value.Length); } }
        }
        // The marker is written only when it is missing, and only after the files are in place.
        string marker = Path.Combine(root, "evtevio-install.txt"); if (!File.Exists(marker)) using (StreamWriter writer = new StreamWriter(new FileStream(marker, FileMode.CreateNew))) { created.Add(marker); writer.Write(Mark); }
        if (integrate) {
            string exe = Path.Combine(root, Exe);
            if (WriteLink(DesktopLink, exe)) links.Add(DesktopLink);
            if (WriteLink(MenuLink, exe)) links.Add(MenuLink);
            // The uninstall entry is accepted only if it is absent or already points at this root.
            // A different InstallLocation aborts, and the catch then rolls back the files and any
            // new links.
            using (RegistryKey old = Registry.CurrentUser.OpenSubKey(Key)) if (old != null && !string.Equals((string)old.GetValue("InstallLocation"), root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Registro de outra instalação encontrado.");
            // DisplayVersion is a fixed string, not read from the executable. UninstallString is
            // quoted because the folder path contains spaces.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key)) { k.SetValue("DisplayName", Name); k.SetValue("DisplayVersion", "1.2.0"); k.SetValue("Publisher", "EVTEVIO"); k.SetValue("InstallLocation", root); k.SetValue("DisplayIcon", exe); k.SetValue("UninstallString", "\"" + Path.Combine(root, "Desinstalar.exe") + "\""); k.SetValue("NoModify", 1); k.SetValue("NoRepair", 1); k.SetValue("EstimatedSize", 26000); }
        }
        // Commit runs only after every earlier step has succeeded.
        Commit(root);
        } catch { foreach (string link in links) { try { RemoveLink(link, Path.Combine(root, Exe)); } catch { } } Recover(root); throw; }
    }
    /// <summary>
    /// Throws for any process whose name contains rustdesk in any letter case, or whose name
    /// exactly equals the support executable's name without its extension.
    /// </summary>
    public static void CheckNotBusy() {
        // A process that exits during the scan has no name left to read, and is not running.
        foreach (Process p in Process.GetProcesses()) using (p) { string name; try { name = p.ProcessName; } catch (InvalidOperationException) { continue; } if (name.IndexOf("rustdesk", StringComparison.OrdinalIgnoreCase) >= 0 || name == "EVTEVIO-Suporte-Rapido") throw new IOException("Conclua o atendimento e feche o suporte pela bandeja antes de atualizar."); }
    }
    private static string Backup(string root, string name) { return Path.Combine(root, ".evtevio-old-" + name); }
    /// <summary>
    /// Backups are made before the pending marker is written, so a crash while copying leaves no
    /// marker and the installed files untouched. Stale backups are deleted first because File.Copy
    /// with overwrite set to false would throw on them.
    /// </summary>
    private static void BeginTransaction(string root) {
        foreach (string file in Files) { string path = Path.Combine(root, file); Plain(path); Plain(Backup(root, file)); if (File.Exists(Backup(root, file))) File.Delete(Backup(root, file)); if (File.Exists(path)) File.Copy(path, Backup(root, file), false); }
        string marker = Path.Combine(root, ".evtevio-pending"); Plain(marker);
        using (StreamWriter writer = new StreamWriter(new FileStream(marker, FileMode.CreateNew))) writer.Write("EVTEVIO-TRANSACTION-1");
    }
    public static void Recover(string root) {
        // Returns early when there is no marker, including when the root does not exist yet.
        Plain(root); string marker = Path.Combine(root, ".evtevio-pending"); Plain(marker); if (!File.Exists(marker)) return;
        if (File.ReadAllText(marker) != "EVTEVIO-TRANSACTION-1") throw new IOException("Registro de atualização desconhecido. Solicite orientação à EVTEVIO.");
        // A file with a backup is restored from it. A file without one did not exist before the
        // transaction, so it is deleted, which also removes files the interrupted run created.
        // Leftover stage files are deleted too.
        foreach (string file in Files) { string path = Path.Combine(root, file), backup = Backup(root, file); Plain(path); Plain(backup); if (File.Exists(backup)) File.Copy(backup, path, true); else if (File.Exists(path)) File.Delete(path); string stage = Path.Combine(root, ".evtevio-stage-" + file); Plain(stage); if (File.Exists(stage)) File.Delete(stage); }
        Commit(root);
    }
    /// <summary>
    /// Deleting the marker first makes the transaction final. Deleting the backups afterwards is
    /// best effort, since BeginTransaction removes stale backups before copying.
    /// </summary>
    private static void Commit(string root) {
        string marker = Path.Combine(root, ".evtevio-pending"); if (File.Exists(marker)) File.Delete(marker);
        foreach (string file in Files) { try { string backup = Backup(root, file); Plain(backup); if (File.Exists(backup)) File.Delete(backup); } catch { } }
    }
    public static void RemoveFiles(string root) {
        // Refuses while a transaction is pending, so files from an interrupted update are not
        // deleted before Recover restores them.
        if (File.Exists(Path.Combine(root, ".evtevio-pending"))) throw new IOException("Atualização pendente. Execute o instalador para recuperar antes de remover.");
        Plain(root); string marker = Path.Combine(root, "evtevio-install.txt"); Plain(marker);
        if (!File.Exists(marker) || File.ReadAllText(marker) != Mark) throw new IOException("Instalação não reconhecida. Nenhum arquivo foi removido.");
        // Opening each file exclusively for read and write fails while any of them is in use, so a
        // running executable stops removal before any file is deleted.
        foreach (string file in Files) { string path = Path.Combine(root, file); Plain(path); if (File.Exists(path)) using (FileStream gate = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
        foreach (string file in Files) { string path = Path.Combine(root, file); if (File.Exists(path)) File.Delete(path); }
        // The folder is deleted only when empty, so any file not in Files keeps it in place.
        if (Directory.GetFileSystemEntries(root).Length == 0) Directory.Delete(root);
    }
}
