/*
 * Drives MainForm inside the test process as Program opens it: Open builds an Updater for a folder
 * and URL and shows the form, and the tests pump messages through Lab.Until while reading private
 * controls and the failed flag by reflection. They cover an update followed by repair and game
 * start, an unreachable server with and without a game file, an install into another folder plus a
 * failing retry case, preview states that write nothing, and dragging, minimising and closing.
 */
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace MelneRio.Tests {
	/// <summary>MainForm opened as Program opens it, read through the controls its flow leaves.</summary>
	public class WindowTests {
		/// <summary>
		/// GetField returns null for a name MainForm lacks, so a renamed field ends the test with a
		/// NullReferenceException.
		/// </summary>
		private static T Get<T>(MainForm f, string name) {
			return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
		}

		private static MainForm Open(string dir, string url, bool install, string preview = null) {
			// Simplified is static, so it is reset before each window to keep earlier tests from
			// changing the texts the assertions compare.
			Localization.Simplified = false;
			Updater u = new Updater { Dir = dir, Url = url, GameExe = "MelneRio.exe", Log = Path.Combine(dir, "launcher.log") };
			MainForm f = new MainForm(u, url, install, preview);
			f.Show();
			return f;
		}

		[Fact]
		public void UpdateShowsTheManifestRepairFetchesAgainAndStartRunsTheGame() {
			using (Server s = new Server()) {
				string dir = Lab.Temp();
				File.WriteAllText(Path.Combine(dir, "MelneRio.exe"), "an older game");
				MainForm f = Open(dir, s.Url, false);
				LauncherButton start = Get<LauncherButton>(f, "start");
				Lab.Until(() => start.Enabled);
				Assert.Equal("100%", Get<Label>(f, "percentage").Text);
				Assert.Contains("notice one", Get<RichTextBox>(f, "notice").Text);
				Assert.Contains("notice two", Get<RichTextBox>(f, "notice").Text);
				Assert.Equal("最新版本：2026.12.14", Get<Label>(f, "version").Text);
				string map = Path.Combine(dir, "pack", "world map.txt");
				string good = File.ReadAllText(Path.Combine(s.Folder, "files", "pack", "world map.txt"));

				// Repair fetches again a damaged file that the cache would vouch for.
				Lab.Damage(map);
				// Damage keeps size and time stamp, so only the hashing done by a repair can
				// notice the change.
				Get<LauncherButton>(f, "repair").PerformClick();
				Lab.Until(() => start.Enabled);
				Assert.Equal(good, File.ReadAllText(map));

				start.PerformClick();
				// Start closes the form; game.log written by the started program shows it ran with
				// the game folder as its working directory.
				Lab.Until(() => f.IsDisposed && File.Exists(Path.Combine(dir, "game.log")));
				Assert.Contains("started in " + dir, File.ReadAllText(Path.Combine(dir, "game.log")));
				Assert.Contains("started MelneRio.exe", Lab.Log(dir));
			}
		}

		[Fact]
		public void UnreachableServerShowsTheErrorAndStartsDirectlyOnlyWithTheGame() {
			string dir = Lab.Temp();
			string url = Lab.FreeUrl();
			MainForm f = Open(dir, url, false);
			// Nothing listens on the URL, so the update fails, and with no game file in the folder
			// start stays disabled.
			Lab.Until(() => Get<bool>(f, "failed"));
			Assert.StartsWith("無法更新：", Get<Label>(f, "status").Text);
			Assert.Equal("直接開始", Get<LauncherButton>(f, "start").Text);
			Assert.False(Get<LauncherButton>(f, "start").Enabled);
			f.Close();

			// With a game file that cannot run, Start is offered and its failure shown.
			File.WriteAllText(Path.Combine(dir, "MelneRio.exe"), "not a program");
			f = Open(dir, url, false);
			Lab.Until(() => Get<bool>(f, "failed"));
			Get<LauncherButton>(f, "start").PerformClick();
			// No waiting follows the click, so the status must already be set when PerformClick
			// returns.
			Assert.StartsWith("無法開始遊戲：", Get<Label>(f, "status").Text);
			f.Close();
		}

		[Fact]
		public void InstallDownloadsTheGameAndHandsOffElseOffersRetry() {
			string launcher = typeof(Updater).Assembly.Location;
			// The built launcher joins the served files before the manifest is written, so the
			// install downloads it into the game folder.
			using (Server s = new Server(files => File.Copy(launcher, Path.Combine(files, Installer.Exe)))) {
				// The test host is the running program here, so the game's launcher comes from the
				// server and its settings are there before.
				string game = Path.Combine(Lab.Temp(), "game");
				Directory.CreateDirectory(game);
				File.WriteAllText(Path.Combine(game, "launcher.ini"), "url=" + s.Url + "\n");
				MainForm f = Open(Lab.Temp(), s.Url, true);
				try {
					Label status = Get<Label>(f, "status");
					// The install page is ready once the status reports the game size; the
					// sample's few small files round to 0.0 GB.
					Lab.Until(() => status.Text.StartsWith("遊戲約 0.0 GB"));
					Get<TextBox>(f, "pathBox").Text = game;
					Get<CheckBox>(f, "desktop").Checked = false;
					Get<LauncherButton>(f, "start").PerformClick();
					Lab.Until(() => f.IsDisposed);
					Assert.True(File.Exists(Path.Combine(game, "pack", "world map.txt")));
					Assert.True(Directory.Exists(Path.Combine(game, "upload")) && Directory.Exists(Path.Combine(game, "screenshot")));
					// The installed launcher starts and checks the game again.
					Lab.Until(() => Regex.Matches(Lab.Log(game), "update from").Count == 2);
				}
				finally {
					Lab.Kill(game);
				}
			}

			// With nothing listening, the install fails and start becomes an enabled retry instead
			// of staying disabled.
			MainForm failing = Open(Lab.Temp(), Lab.FreeUrl(), true);
			Get<TextBox>(failing, "pathBox").Text = Path.Combine(Lab.Temp(), "game");
			Get<CheckBox>(failing, "desktop").Checked = false;
			Get<LauncherButton>(failing, "start").PerformClick();
			Lab.Until(() => Get<bool>(failing, "failed"));
			Assert.StartsWith("無法安裝：", Get<Label>(failing, "status").Text);
			Assert.Equal("重試", Get<LauncherButton>(failing, "start").Text);
			Assert.True(Get<LauncherButton>(failing, "start").Enabled);
			failing.Close();
		}

		[Fact]
		public void PreviewShowsItsStateAndTouchesNoGameFile() {
			string dir = Lab.Temp();
			MainForm f = Open(dir, Lab.FreeUrl(), false, "updating");
			// A preview shows the named state without any server; updating settles at 64% with
			// start disabled.
			Lab.Until(() => Get<Label>(f, "percentage").Text == "64%");
			Assert.Equal("更新中…", Get<LauncherButton>(f, "start").Text);
			Assert.False(Get<LauncherButton>(f, "start").Enabled);
			f.Close();

			f = Open(dir, Lab.FreeUrl(), false, "error");
			Lab.Until(() => Get<bool>(f, "failed"));
			Assert.True(Get<LauncherButton>(f, "start").Enabled);
			f.Close();
			// Both previews used this folder, and it must still be empty: no log and no game file.
			Assert.Empty(Directory.GetFileSystemEntries(dir));
		}

		[Fact]
		public void WindowControlsDragMinimiseAndClose() {
			MainForm f = Open(Lab.Temp(), Lab.FreeUrl(), false, "ready");
			Point at = f.Location;
			MethodInfo down = typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance);
			MethodInfo move = typeof(Control).GetMethod("OnMouseMove", BindingFlags.NonPublic | BindingFlags.Instance);
			// The press at (10,10) and the move to (40,30) give an offset of (30,20), which the
			// form adds to its location.
			down.Invoke(f, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0) });
			move.Invoke(f, new object[] { new MouseEventArgs(MouseButtons.Left, 0, 40, 30, 0) });
			Assert.Equal(new Point(at.X + 30, at.Y + 20), f.Location);

			Get<LauncherButton>(f, "minimize").PerformClick();
			Lab.Until(() => f.WindowState == FormWindowState.Minimized);
			Get<LauncherButton>(f, "close").PerformClick();
			Lab.Until(() => f.IsDisposed);
		}
	}
}
