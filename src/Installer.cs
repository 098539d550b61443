/*
 * Checks a folder chosen for the game, then installs the running launcher there with optional
 * shortcuts. Check gives null or a localized reason and separately flags non-ASCII paths; Suggest
 * appends the channel folder to a picked parent; Prepare creates the folders, copies the
 * executable in as Exe and calls Shortcut once per shortcut, which drives WScript.Shell by
 * late-bound COM.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MelneRio {
	/// <summary>Copies the launcher into the game folder and puts shortcuts to it.</summary>
	static class Installer {
		public const string DefaultDir = @"C:\Games\MelneRioBeta";
		public const string Exe        = "CalneLio.exe";

		/// <summary>null when the folder is usable, else why not.</summary>
		public static string Check(string dir, out bool nonAscii) {
			nonAscii = false;
			// Empty, relative and UNC paths are refused before GetFullPath, so only a rooted local
			// path reaches the checks below.
			if (dir.Length == 0 || !Path.IsPathRooted(dir) || dir.StartsWith(@"\\")) {
				return Localization.Choose("請選擇本機磁碟上的資料夾，例如 ", "请选择本机磁盘上的文件夹，例如 ") + DefaultDir;
			}
			string full;
			// Normalizing and ending with one backslash keeps the prefix test exact: C:\Program
			// Files\Game matches C:\Program Files\, but C:\Program FilesX does not.
			try { full = Path.GetFullPath(dir).TrimEnd('\\') + "\\"; }
			catch (Exception) { return Localization.Choose("資料夾名稱不正確。", "文件夹名称不正确。"); }

			// These need admin rights and the game writes its settings there.
			Environment.SpecialFolder[] protect = {
				Environment.SpecialFolder.ProgramFiles,
				Environment.SpecialFolder.ProgramFilesX86,
				Environment.SpecialFolder.Windows
			};
			for (int i = 0; i < protect.Length; i++) {
				string folder = Environment.GetFolderPath(protect[i]);
				if (folder.Length > 0 && full.StartsWith(folder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) {
					return Localization.Choose("這個位置要系統管理員權限，遊戲無法在裡面存設定。請換一個，例如 ", "这个位置要系统管理员权限，游戏无法在里面存设置。请换一个，例如 ") + DefaultDir;
				}
			}
			foreach (char c in full) {
				// Any character above 0x7e marks the path as non-ASCII; this only sets nonAscii
				// and does not make the folder unusable.
				if (c > 0x7e) { nonAscii = true; break; }
			}
			return null;
		}

		/// <summary>Picking "C:\" gets you "C:\MelneRioBeta".</summary>
		public static string Suggest(string picked) {
			string last = Path.GetFileName(picked.TrimEnd('\\'));
			// A pick that already ends in the channel folder or holds MelneRio.exe is kept as is,
			// so D:\Games\MelneRioBeta\ does not become ...\MelneRioBeta\MelneRioBeta.
			return last.Equals(Channel.Folder, StringComparison.OrdinalIgnoreCase)
			    || File.Exists(Path.Combine(picked, "MelneRio.exe")) ? picked : Path.Combine(picked, Channel.Folder);
		}

		/// <summary>The folders the game writes into by itself.</summary>
		public static void Prepare(string dir, bool shortcuts, Updater log) {
			Directory.CreateDirectory(dir);
			foreach (string sub in new[] { "upload", "screenshot" }) {
				Directory.CreateDirectory(Path.Combine(dir, sub));
			}
			string exe  = System.Windows.Forms.Application.ExecutablePath;
			string copy = Path.Combine(dir, Exe);
			// Skipped when the launcher already runs from its installed copy, as copying a file
			// onto itself would fail.
			if (!Path.GetFullPath(copy).Equals(Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase)) {
				File.Copy(exe, copy, true);
				string ini = Path.Combine(Path.GetDirectoryName(exe), "launcher.ini");
				// A launcher.ini already in the target is kept, so installing again does not
				// replace its settings.
				if (File.Exists(ini) && !File.Exists(Path.Combine(dir, "launcher.ini"))) {
					File.Copy(ini, Path.Combine(dir, "launcher.ini"));
				}
			}
			log.Write("install into " + dir);

			if (!shortcuts) {
				return;
			}
			// Desktop and Start menu.
			string name = Channel.Name + ".lnk";
			foreach (Environment.SpecialFolder f in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs }) {
				string lnk = Path.Combine(Environment.GetFolderPath(f), name);
				// A failing shortcut is only logged, so it stops neither the other shortcut nor
				// the install.
				try {
					Shortcut(lnk, copy, dir);
					log.Write("shortcut " + lnk);
				}
				catch (Exception ex) {
					log.Write("shortcut " + lnk + ": " + ex.Message);
				}
			}
		}

		/// <summary>Late bound, through WScript.Shell.</summary>
		private static void Shortcut(string lnk, string target, string dir) {
			Type t = Type.GetTypeFromProgID("WScript.Shell");
			object shell = Activator.CreateInstance(t);
			try {
				object link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
				Type lt = link.GetType();
				lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
				lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { dir });
				// The ,0 suffix takes the first icon in the copied executable.
				lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { target + ",0" });
				lt.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { Channel.Name });
				lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
				Marshal.FinalReleaseComObject(link);
			}
			finally {
				Marshal.FinalReleaseComObject(shell);
			}
		}
	}
}
