/*
 * Launcher entry point. It reads key=value settings from launcher.ini beside the executable, fills
 * an Updater with the base URL, game executable, folder and log path, then picks a mode from the
 * arguments. --preview only shows the window, --install checks and prepares a folder then updates,
 * and --update-only updates without a window. Otherwise the window opens. The exit code is 0 on
 * success and 1 after a logged failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
namespace MelneRio
{
    static class Program
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        static int Main(string[] args)
        {
            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            var cfg=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            string ini=Path.Combine(dir,"launcher.ini");
            // Lines starting with ';' are skipped, as are lines where '=' is missing or first.
            // Keys ignore case, and a repeated key keeps its last value.
            if(File.Exists(ini))foreach(string l in File.ReadAllLines(ini,Encoding.UTF8)){int eq=l.IndexOf('=');if(eq>0&&!l.TrimStart().StartsWith(";"))cfg[l.Substring(0,eq).Trim()]=l.Substring(eq+1).Trim();}
            Updater u=new Updater();u.Dir=dir;
            // The base URL always ends with '/' after this line.
            u.Url=cfg.ContainsKey("url")?cfg["url"]:"https://dl.game-site.example/beta/";if(!u.Url.EndsWith("/"))u.Url+="/";
            u.GameExe=cfg.ContainsKey("game")?cfg["game"]:"MelneRio.exe";
            u.Log=Path.Combine(dir,"launcher.log");
            string site=cfg.ContainsKey("site")?cfg["site"]:"https://game-site.example/";
            int previewArg=Array.IndexOf(args,"--preview");
            if(previewArg>=0){
                Localization.Detect(dir);
                if(Array.IndexOf(args,"--simplified")>=0)Localization.Simplified=true;
                // A missing or unknown mode falls back to "ready". For example, "--preview
                // install" passes true as the install flag.
                string mode=previewArg+1<args.Length?args[previewArg+1]:"ready";if(mode!="updating"&&mode!="error"&&mode!="install")mode="ready";
                try{SetProcessDPIAware();}catch(EntryPointNotFoundException){}
                Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm(u,site,mode=="install",mode));return 0;
            }
            // Removes a leftover copy named after the executable plus ".old", ignoring any
            // failure.
            try{File.Delete(Application.ExecutablePath+".old");}catch(Exception){}
            Localization.Detect(dir);
            int installArg=Array.IndexOf(args,"--install");
            if(installArg>=0)
            {
                try
                {
                    // The token after --install is the target unless it starts with "--". So
                    // "--install --no-shortcuts" uses Installer.DefaultDir.
                    string target=installArg+1<args.Length&&!args[installArg+1].StartsWith("--")?args[installArg+1]:Installer.DefaultDir;
                    bool nonAscii;
                    string checkErr=Installer.Check(target,out nonAscii);
                    if(checkErr!=null)throw new IOException(checkErr);
                    // The folder and log move to the full target path only after Check returned no
                    // error.
                    u.Dir=Path.GetFullPath(target);u.Log=Path.Combine(u.Dir,"launcher.log");
                    Installer.Prepare(u.Dir,Array.IndexOf(args,"--no-shortcuts")<0,u);
                    u.Run(false);return 0;
                }
                catch(Exception ex){u.Write("failed: "+ex);return 1;}
            }
            if(Array.IndexOf(args,"--update-only")>=0)
            {
                try{u.Run(Array.IndexOf(args,"--repair")>=0);return 0;}
                catch(Exception ex){u.Write("failed: "+ex);return 1;}
            }
            try{SetProcessDPIAware();}catch(EntryPointNotFoundException){}
            Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
            // Opens in install state when the game executable is absent from the launcher folder.
            Application.Run(new MainForm(u,site,!File.Exists(Path.Combine(dir,u.GameExe)),null));return 0;
        }
    }
}
