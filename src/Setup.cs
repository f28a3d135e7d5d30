/*
 * An installer dialog that reads four payload files embedded as manifest resources and passes them
 * to InstallCore for installation under InstallCore.Root. The constructor builds a fixed layout
 * and switches to update wording when a marker file already exists there. The Install button
 * drives Run in two phases: the first click installs, and the second optionally starts the
 * installed program and closes. Main also offers a headless self-test in a temporary folder and a
 * preview mode that saves the form as an image.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

internal class Setup : Form {
    /// <summary>
    /// done is set after a successful install and turns the next Install click into the finish
    /// step.
    /// </summary>
    Label status; Button install, close; CheckBox launch; bool done;
    /// <summary>
    /// Reads each named embedded resource fully into a byte array keyed by its name, which the
    /// self-test also treats as the file name under the install folder; rebuilt on every call.
    /// </summary>
    static Dictionary<string,byte[]> Content(){var m=new Dictionary<string,byte[]>();foreach(string n in new[]{"EVTEVIO-Suporte-Rapido.exe","Desinstalar.exe","LICENCA-RustDesk.txt","SOBRE.txt"}){using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream(n))using(var o=new MemoryStream()){s.CopyTo(o);m.Add(n,o.ToArray());}}return m;}
    public Setup(){Text="Instalar — EVTEVIO Suporte Rápido";ClientSize=new Size(600,410);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;StartPosition=FormStartPosition.CenterScreen;BackColor=Color.White;Font=new Font("Segoe UI",10f);
      var top=new Panel();top.Location=new Point(0,0);top.Size=new Size(600,110);top.BackColor=Color.FromArgb(17,35,37);Controls.Add(top);
      var brand=new Label();brand.Text="EVTEVIO";brand.ForeColor=Color.FromArgb(115,237,166);brand.Font=new Font("Segoe UI",25f,FontStyle.Bold);brand.Location=new Point(30,15);brand.AutoSize=true;top.Controls.Add(brand);
      var sub=new Label();sub.Text="Suporte Rápido";sub.ForeColor=Color.White;sub.Location=new Point(33,70);sub.AutoSize=true;top.Controls.Add(sub);
      var title=new Label();title.Text="Seu suporte a um clique de distância";title.Font=new Font("Segoe UI",15f,FontStyle.Bold);title.Location=new Point(30,135);title.Size=new Size(540,35);Controls.Add(title);
      var txt=new Label();txt.Text="Cria um atalho na área de trabalho para você abrir\no atendimento com a EVTEVIO sempre que precisar.";txt.Location=new Point(32,185);txt.Size=new Size(530,55);Controls.Add(txt);
      status=new Label();status.Text="Instalação somente para este usuário.\nSuas configurações existentes do RustDesk serão preservadas.";status.Location=new Point(32,252);status.Size=new Size(530,65);status.ForeColor=Color.FromArgb(65,80,80);Controls.Add(status);
      launch=new CheckBox();launch.Text="Abrir o suporte ao concluir";launch.Checked=true;launch.Location=new Point(32,325);launch.Size=new Size(280,26);launch.Visible=false;Controls.Add(launch);
      install=new Button();install.Text="Instalar";install.Location=new Point(338,352);install.Size=new Size(115,35);install.BackColor=Color.FromArgb(26,112,74);install.ForeColor=Color.White;install.FlatStyle=FlatStyle.Flat;Controls.Add(install);
      close=new Button();close.Text="Cancelar";close.Location=new Point(465,352);close.Size=new Size(103,35);Controls.Add(close);close.Click+=(s,e)=>Close();
      // Only this marker file's presence switches the dialog to update wording; Run installs the
      // same way in both cases.
      if(File.Exists(Path.Combine(InstallCore.Root,"evtevio-install.txt"))){install.Text="Atualizar";status.Text="Uma instalação EVTEVIO foi encontrada.\nA atualização preserva sua identidade e configurações.";}
      install.Click+=(s,e)=>Run();AcceptButton=install;CancelButton=close;
    }
    void Run(){
      // Second phase: launches the installed program if the box is checked, shows any launch error
      // without blocking, then closes.
      if(done){if(launch.Checked){try{Process.Start(Path.Combine(InstallCore.Root,InstallCore.Exe));}catch(Exception ex){MessageBox.Show(ex.Message,"EVTEVIO Suporte Rápido");}}Close();return;}
      // Refresh repaints now because the install below runs synchronously on the UI thread, so
      // nothing repaints until it returns.
      install.Enabled=false;close.Enabled=false;status.Text="Preparando o atalho de suporte…";Refresh();
      try{
        // done is set only after Install returns, so a failure leaves the first phase active for a
        // retry; finally re-enables both buttons either way.
        InstallCore.Install(InstallCore.Root,Content(),true);done=true;
        status.Text="Pronto! O atalho EVTEVIO Suporte Rápido está na área de trabalho.\nQuando precisar, abra o atalho e informe seu ID ao técnico.";
        launch.Visible=true;install.Text="Concluir";close.Visible=false;
      }catch(Exception ex){
        status.Text="Não foi possível concluir a instalação.\nEntre em contato com a EVTEVIO.";
        MessageBox.Show(ex.Message,"EVTEVIO Suporte Rápido",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);
      }finally{install.Enabled=true;close.Enabled=true;}
    }
    static int SelfTest(){
      string root=Path.Combine(Path.GetTempPath(),"EVTEVIO-package-test-"+Guid.NewGuid().ToString("N"));
      try{
        var content=Content(); InstallCore.Install(root,content,false);
        // Each installed file must equal its embedded bytes exactly.
        foreach(KeyValuePair<string,byte[]> item in content) { if(Convert.ToBase64String(File.ReadAllBytes(Path.Combine(root,item.Key)))!=Convert.ToBase64String(item.Value)) throw new Exception("Payload mismatch"); }
        // Reinstalls over the same folder, then adds a file outside the payload to check that
        // RemoveFiles leaves unknown files alone.
        InstallCore.Install(root,content,false); string user=Path.Combine(root,"arquivo-do-cliente.txt"); File.WriteAllText(user,"preservar");
        InstallCore.RemoveFiles(root); if(!File.Exists(user)) throw new Exception("User file removed");
        string link=Path.Combine(root,"Teste.lnk"); string exe=Path.Combine(root,InstallCore.Exe);
        // The shortcut target read back must equal the exe path, compared without regard to case.
        InstallCore.WriteLink(link,exe); if(!string.Equals(InstallCore.LinkTarget(link),exe,StringComparison.OrdinalIgnoreCase)) throw new Exception("Shortcut mismatch");
        InstallCore.RemoveLink(link,exe);
        File.WriteAllText(Path.Combine(root,"RESULTADO.txt"),"PASS: payload, reinstalação idêntica, atalho e remoção com preservação de arquivo desconhecido. Integração real ao perfil e inicialização do RustDesk não executadas.",System.Text.Encoding.UTF8);
        // The folder is created in case the failure came before any install; exit code 1 means
        // failure, 0 success.
        return 0;
      }catch(Exception ex){Directory.CreateDirectory(root);File.WriteAllText(Path.Combine(root,"ERRO.txt"),ex.ToString());return 1;}
    }
    /// <summary>
    /// Exactly "--self-test" runs SelfTest before any UI setup; "--preview &lt;path&gt;" paints the
    /// form off screen and saves a screenshot; any other arguments return 1; no arguments runs the
    /// dialog.
    /// </summary>
    [STAThread]
    static int Main(string[] args){
      if(args.Length==1 && args[0]=="--self-test") return SelfTest();
      Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
      if(args.Length==2 && args[0]=="--preview"){using(var f=new Setup()){f.ShowInTaskbar=false;f.StartPosition=FormStartPosition.Manual;f.Location=new Point(-30000,-30000);f.Show();Application.DoEvents();using(Bitmap bmp=new Bitmap(f.Width,f.Height)){f.DrawToBitmap(bmp,new Rectangle(0,0,f.Width,f.Height));bmp.Save(args[1]);}}return 0;}
      if(args.Length!=0) return 1;
      Application.Run(new Setup());return 0;
    }
}
