// Stand-in for EVTEVIO-Suporte-Rapido.exe, the support tool that Setup.exe installs. The real tool is a separate
// program whose source is not here; it opens the remote-desktop session, which is not rebuilt. Started, this one
// only says that it stands in for it.
using System.Windows.Forms;

internal static class SuporteRapido {
    static void Main(){MessageBox.Show("Substituto do EVTEVIO Suporte Rápido: o atendimento remoto não está incluído nesta versão.","EVTEVIO Suporte Rápido");}
}
