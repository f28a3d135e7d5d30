using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Desinstalar {
    [STAThread]
    static void Main(){
      // RemoveFiles opens every package file exclusively, and Windows keeps a running exe open: started from Root,
      // the uninstaller copies itself to the temp folder, starts that copy and exits, and the copy does the work.
      string self=Assembly.GetExecutingAssembly().Location;
      if(string.Equals(Path.GetDirectoryName(self),Path.GetFullPath(InstallCore.Root),StringComparison.OrdinalIgnoreCase)){string copy=Path.Combine(Path.GetTempPath(),"EVTEVIO-Desinstalar-"+Guid.NewGuid().ToString("N")+".exe");File.Copy(self,copy);Process.Start(copy);return;}
      try{
        string exe=Path.Combine(InstallCore.Root,InstallCore.Exe);InstallCore.RemoveFiles(InstallCore.Root);
        InstallCore.RemoveLink(InstallCore.DesktopLink,exe);InstallCore.RemoveLink(InstallCore.MenuLink,exe);Registry.CurrentUser.DeleteSubKeyTree(InstallCore.Key,false);
        MessageBox.Show("O EVTEVIO Suporte Rápido foi removido deste computador.",InstallCore.Name);
      }catch(Exception ex){MessageBox.Show(ex.Message,InstallCore.Name,MessageBoxButtons.OK,MessageBoxIcon.Asterisk);}
    }
}
