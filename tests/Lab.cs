using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The window tests share Localization.Simplified and the display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelneRio.Tests {
	/// <summary>Folders, the built launcher and waiting, as the tests use them.</summary>
	static class Lab {
		public static readonly string Root = Path.GetFullPath(Path.Combine(Here(), "..", ".."));

		private static string Here([CallerFilePath] string file = "") { return file; }

		public static string Temp() {
			string dir = Path.Combine(Path.GetTempPath(), "calnelio-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>A loopback URL where nothing listens.</summary>
		public static string FreeUrl() {
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return "http://127.0.0.1:" + port + "/";
		}

		/// <summary>A folder with a copy of the built launcher and a launcher.ini that points at url.</summary>
		public static string Launcher(string url) {
			string dir = Temp();
			File.Copy(typeof(Updater).Assembly.Location, Path.Combine(dir, Installer.Exe));
			File.WriteAllText(Path.Combine(dir, "launcher.ini"), "url=" + url + "\nsite=" + url + "\n");
			return dir;
		}

		public static Process Start(string dir, string args) {
			return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(dir, Installer.Exe) + "\" " + args) { UseShellExecute = false });
		}

		/// <summary>Runs the launcher in dir to its end and gives its exit code.</summary>
		public static int Run(string dir, string args) {
			using (Process p = Start(dir, args)) {
				Assert.True(p.WaitForExit(120000), "the launcher did not exit");
				return p.ExitCode;
			}
		}

		/// <summary>Ends the launchers that run from dir.</summary>
		public static void Kill(string dir) {
			Process.Start("pkill", "-f " + dir).WaitForExit();
		}

		/// <summary>Overwrites file with as many other bytes, keeping its time stamp to the nanosecond.</summary>
		public static void Damage(string file) {
			string stamp = file + ".stamp";
			Process.Start("touch", "-r \"" + file + "\" \"" + stamp + "\"").WaitForExit();
			File.WriteAllText(file, new string('x', (int)new FileInfo(file).Length));
			Process.Start("touch", "-r \"" + stamp + "\" \"" + file + "\"").WaitForExit();
		}

		public static string Log(string dir) {
			string log = Path.Combine(dir, "launcher.log");
			return File.Exists(log) ? File.ReadAllText(log) : "";
		}

		/// <summary>Pumps the window messages until done holds.</summary>
		public static void Until(Func<bool> done) {
			Stopwatch w = Stopwatch.StartNew();
			while (!done()) {
				Assert.True(w.Elapsed.TotalSeconds < 60, "timed out");
				Application.DoEvents();
				Thread.Sleep(20);
			}
		}
	}

	/// <summary>stubs/update_server.py serving a copy of stubs/sample on a free loopback port.</summary>
	sealed class Server : IDisposable {
		public readonly string Folder = Lab.Temp();
		public readonly string Url = Lab.FreeUrl();
		private readonly Process process;

		/// <summary>change may add or alter files before the manifest is written.</summary>
		public Server(Action<string> change = null) {
			string from = Path.Combine(Lab.Root, "stubs", "sample", "files");
			foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) {
				string to = Path.Combine(Folder, "files") + f.Substring(from.Length);
				Directory.CreateDirectory(Path.GetDirectoryName(to));
				File.Copy(f, to);
			}
			if (change != null) {
				change(Path.Combine(Folder, "files"));
			}
			int port = new Uri(Url).Port;
			process = Process.Start(new ProcessStartInfo("python3", string.Format(
				"\"{0}\" \"{1}\" {2} --version 2026.12.14 --notice \"notice one\" --notice \"notice two\"",
				Path.Combine(Lab.Root, "stubs", "update_server.py"), Folder, port)) { UseShellExecute = false });
			Lab.Until(() => {
				try { using (new TcpClient("127.0.0.1", port)) return true; }
				catch (SocketException) { return false; }
			});
		}

		public void Dispose() {
			process.Kill();
			process.Dispose();
		}
	}
}
