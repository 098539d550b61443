using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace MelneRio.Tests {
	/// <summary>The built CalneLio.exe run from a folder of its own, beside a launcher.ini that points at the server stand-in.</summary>
	public class CommandLineTests {
		[Fact]
		public void InstallPutsTheGameTheLauncherAndItsSettingsIntoTheFolder() {
			using (Server s = new Server()) {
				string launcher = Lab.Launcher(s.Url);
				string game = Path.Combine(launcher, "game");
				Assert.Equal(0, Lab.Run(launcher, "--install \"" + game + "\" --no-shortcuts"));
				foreach (string f in new[] { "MelneRio.exe", "readme.txt", "pack/world map.txt", Installer.Exe, "launcher.ini" }) {
					Assert.True(File.Exists(Path.Combine(game, f)), f);
				}
				Assert.True(Directory.Exists(Path.Combine(game, "upload")) && Directory.Exists(Path.Combine(game, "screenshot")));
				Assert.DoesNotContain("shortcut", Lab.Log(game));

				// An existing launcher.ini in the target is kept.
				string other = Path.Combine(launcher, "other");
				Directory.CreateDirectory(other);
				File.WriteAllText(Path.Combine(other, "launcher.ini"), "url=" + s.Url + "\ngame=Other.exe\n");
				Assert.Equal(0, Lab.Run(launcher, "--install \"" + other + "\" --no-shortcuts"));
				Assert.Equal("url=" + s.Url + "\ngame=Other.exe\n", File.ReadAllText(Path.Combine(other, "launcher.ini")));

				// A refused folder: exit code 1, and the reason in the log beside the launcher.
				Assert.Equal(1, Lab.Run(launcher, "--install games --no-shortcuts"));
				Assert.Contains("failed: ", Lab.Log(launcher));
			}
		}

		[Fact]
		public void UpdateFetchesTheGameAndRepairHashesWhatTheCacheSkips() {
			using (Server s = new Server()) {
				string dir = Lab.Launcher(s.Url);
				Assert.Equal(0, Lab.Run(dir, "--update-only"));
				string readme = Path.Combine(dir, "readme.txt");
				string good = File.ReadAllText(Path.Combine(s.Folder, "files", "readme.txt"));
				Assert.Equal(good, File.ReadAllText(readme));
				Assert.True(File.Exists(Path.Combine(dir, "pack", "world map.txt")));

				// The cache vouches for the damaged file, and only a repair hashes it again.
				Lab.Damage(readme);
				Assert.Equal(0, Lab.Run(dir, "--update-only"));
				Assert.NotEqual(good, File.ReadAllText(readme));
				Assert.Equal(0, Lab.Run(dir, "--update-only --repair"));
				Assert.Equal(good, File.ReadAllText(readme));
			}
		}

		[Fact]
		public void SelfUpdateReplacesTheLauncherAndTheRestartedOneDeletesTheOld() {
			byte[] newer = null;
			Action<string> newLauncher = files => {
				string exe = Path.Combine(files, Installer.Exe);
				File.Copy(typeof(Updater).Assembly.Location, exe);
				File.AppendAllText(exe, "new");
				newer = File.ReadAllBytes(exe);
			};
			using (Server s = new Server(newLauncher)) {
				string dir = Lab.Launcher(s.Url);
				File.Copy(Path.Combine(s.Folder, "files", "MelneRio.exe"), Path.Combine(dir, "MelneRio.exe"));
				try {
					// The window updates itself, starts the new launcher and closes.
					using (Process window = Lab.Start(dir, "")) {
						Assert.True(window.WaitForExit(60000));
					}
					Assert.Equal(newer, File.ReadAllBytes(Path.Combine(dir, Installer.Exe)));
					Assert.Contains("updated " + Installer.Exe, Lab.Log(dir));
					Lab.Until(() => Regex.Matches(Lab.Log(dir), "0 files to download").Count == 1);
					Assert.False(File.Exists(Path.Combine(dir, Installer.Exe + ".old")));
				}
				finally {
					Lab.Kill(dir);
				}
			}
		}

		[Fact]
		public void FailuresExitWithOneAndLogTheReason() {
			string dir = Lab.Launcher(Lab.FreeUrl());
			Assert.Equal(1, Lab.Run(dir, "--update-only"));
			Assert.Contains("failed: System.Net.WebException", Lab.Log(dir));

			using (Server s = new Server()) {
				// A download that does not match its entry is tried three times, then given up.
				Lab.Damage(Path.Combine(s.Folder, "files", "readme.txt"));
				dir = Lab.Launcher(s.Url);
				Assert.Equal(1, Lab.Run(dir, "--update-only"));
				Assert.Contains("readme.txt attempt 3: the downloaded file is not the one in the manifest", Lab.Log(dir));
				Assert.Contains("failed: ", Lab.Log(dir));
				Assert.False(File.Exists(Path.Combine(dir, "readme.txt")) || File.Exists(Path.Combine(dir, "readme.txt.download")));

				// A linked top folder, and a linked game folder, are refused before anything is written.
				Action<string, string> ln = (target, name) => Process.Start("ln", "-s \"" + target + "\" \"" + name + "\"").WaitForExit();
				dir = Lab.Launcher(s.Url);
				ln(Lab.Temp(), Path.Combine(dir, "pack"));
				Assert.Equal(1, Lab.Run(dir, "--update-only"));
				Assert.Contains("refused: ", Lab.Log(dir));
				string link = dir + "-link";
				ln(Lab.Launcher(s.Url), link);
				Assert.Equal(1, Lab.Run(link, "--update-only"));
				Assert.Contains("refused: ", Lab.Log(link));
				Assert.False(File.Exists(Path.Combine(link, "MelneRio.exe")));
			}
		}
	}
}
