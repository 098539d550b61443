/*
 * Brings the game folder in line with the remote manifest and keeps a plain log. Run fetches and
 * parses the manifest, refuses folders holding links, compares each listed file through LocalHash,
 * which trusts the cache when size and time stamp match and hashes otherwise, then checks free
 * space and streams differing files through Download and Replace. LocalHash and Download both fill
 * the shared cache dictionary, which SaveCache writes after the check pass and again after the
 * downloads. Progress goes through Report: checking spans 0 to 0.3, downloading 0.3 to 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace MelneRio {
	/// <summary>
	/// Downloads the manifest's files and nothing else. A file is left alone when its size and time stamp
	/// are what the cache remembers, so checking a 2.7 GB game is not 2.7 GB of reading.
	///
	/// The executable updates itself by moving the running one aside.
	/// </summary>
	class Updater {
		private const string CacheFile = "launcher.cache";	// path, size, time stamp and hash of each file

		public string Dir;
		public string Url;
		public string GameExe;
		public string Log;
		public Manifest Manifest;
		public bool LauncherUpdated;

		/// <summary>
		/// An empty delegate by default, so Report can be called without a null check.
		/// </summary>
		public Action<string, double> Report = delegate { };

		/// <summary>
		/// Keyed by manifest path, ignoring case; each value is {path, size, ticks, hash}, as
		/// written to the cache file.
		/// </summary>
		private readonly Dictionary<string, string[]> cache = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

		public void Write(string text) {
			try {
				// Once the log passes 1 MiB (1 << 20 = 1,048,576 bytes) it is deleted and starts
				// over; I/O and access errors while logging are swallowed.
				if (File.Exists(Log) && new FileInfo(Log).Length > 1 << 20) {
					File.Delete(Log);
				}
				File.AppendAllText(Log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text + "\r\n");
			}
			catch (IOException) {
			}
			catch (UnauthorizedAccessException) {
			}
		}

		private static WebClient Client() {
			WebClient c = new WebClient();
			c.Headers[HttpRequestHeader.UserAgent] = "CalneLio/1.0";
			c.Headers[HttpRequestHeader.CacheControl] = "no-cache";
			return c;
		}

		private static string FileUrl(string baseUrl, string path) {
			// Each path segment is escaped on its own, keeping the slashes: data/a b&c.bin becomes
			// files/data/a%20b%26c.bin after the base.
			StringBuilder u = new StringBuilder(baseUrl + "files/");
			string[] parts = path.Split('/');
			for (int i = 0; i < parts.Length; i++) {
				if (i > 0) {
					u.Append('/');
				}
				u.Append(Uri.EscapeDataString(parts[i]));	// not Uri.EscapeUriString, which keeps the & in a path
			}
			return u.ToString();
		}

		private static string Sha256(string file) {
			using (SHA256 sha = SHA256.Create())
			using (FileStream f = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20)) {
				byte[] h = sha.ComputeHash(f);
				StringBuilder b = new StringBuilder(64);
				foreach (byte x in h) {
					b.Append(x.ToString("x2"));
				}
				return b.ToString();
			}
		}

		private void LoadCache() {
			string path = Path.Combine(Dir, CacheFile);
			if (!File.Exists(path)) {
				return;
			}
			try {
				foreach (string line in File.ReadAllLines(path, Encoding.UTF8)) {
					string[] t = line.Split('\t');
					if (t.Length == 4) {
						cache[t[0]] = t;
					}
				}
			}
			catch (IOException) {
			}
		}

		private void SaveCache() {
			try {
				List<string> lines = new List<string>();
				foreach (string[] t in cache.Values) {
					lines.Add(string.Join("\t", t));
				}
				File.WriteAllLines(Path.Combine(Dir, CacheFile), lines.ToArray(), Encoding.UTF8);
			}
			catch (IOException) {
			}
			catch (UnauthorizedAccessException) {
			}
		}

		private string LocalHash(Entry e) {
			string full = Path.Combine(Dir, e.Path.Replace('/', Path.DirectorySeparatorChar));
			FileInfo fi = new FileInfo(full);
			if (!fi.Exists) {
				return null;
			}
			string size = fi.Length.ToString(CultureInfo.InvariantCulture);
			string time = fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
			string[] t;
			if (cache.TryGetValue(e.Path, out t) && t[1] == size && t[2] == time) {
				// Cache hit: size and time stamp are as recorded, so the stored hash is returned
				// without reading the file.
				return t[3];
			}
			if (fi.Length != e.Size) {
				// The marker differs from any 64-character hash, so Run queues the file; nothing
				// is cached for it.
				return "size";   // no hash can match, so none is computed
			}
			string h = Sha256(full);
			cache[e.Path] = new[] { e.Path, size, time, h };
			return h;
		}

		/// <summary>The size of the whole game, by the manifest.</summary>
		public long FetchTotal() {
			// Adds TLS 1.2 to the protocols already enabled instead of replacing them.
			ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
			using (WebClient c = Client()) {
				c.Encoding = Encoding.UTF8;
				Manifest m = Manifest.Parse(c.DownloadString(Url + "manifest.txt"));
				long total = 0;
				foreach (Entry e in m.Files) {
					total += e.Size;
				}
				return total;
			}
		}

		/// <summary>The name of a link among the game folder and its top folders, or null.</summary>
		private static string LinkedFolder(string dir, Manifest manifest) {
			List<string> tops = new List<string>();
			DirectoryInfo folder = new DirectoryInfo(dir);
			if (folder.Exists && (folder.Attributes & FileAttributes.ReparsePoint) != 0) {
				return folder.Name;
			}
			foreach (Entry e in manifest.Files) {
				// Only paths with a slash after at least one character give a top folder:
				// data/a.bin gives data, a.bin gives none.
				int slash = e.Path.IndexOf('/');
				if (slash > 0) {
					string top = e.Path.Substring(0, slash);
					if (!tops.Contains(top)) {
						tops.Add(top);
					}
				}
			}
			foreach (string top in tops) {
				DirectoryInfo d = new DirectoryInfo(Path.Combine(dir, top));
				if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0) {
					return top;
				}
			}
			return null;
		}

		public void Run(bool repair) {
			Write("update from " + Url + (repair ? " (repair)" : ""));
			ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
			Report(Localization.Choose("正在取得更新資訊…", "正在获取更新信息…"), 0);

			string raw;
			using (WebClient c = Client()) {
				c.Encoding = Encoding.UTF8;
				raw = c.DownloadString(Url + "manifest.txt");
			}
			Manifest = Manifest.Parse(raw);
			Write("manifest " + Manifest.Version + ", " + Manifest.Files.Count + " files");
			// Checked before any download, because writing through a link would change files
			// outside the game folder.
			string link = LinkedFolder(Dir, Manifest);
			if (link != null) {
				Write("refused: " + Dir + "\\" + link + " is a link");
				throw new IOException(string.Format(Localization.Choose("這個資料夾裡的「{0}」是連結，更新會蓋掉它指向的檔案。請把遊戲安裝到其他資料夾。", "这个文件夹里的“{0}”是链接，更新会覆盖它指向的文件。请把游戏安装到其他文件夹。"), link));
			}
			cache.Clear();	// also the hashes that an earlier run in this window remembered
			// A repair ignores the saved cache, so every existing file of the right size is hashed
			// again.
			if (!repair) {
				LoadCache();
			}

			// Decide first, so the bar knows how much there is to do.
			List<Entry> todo = new List<Entry>();
			long total = 0;
			for (int i = 0; i < Manifest.Files.Count; i++) {
				Entry e = Manifest.Files[i];
				// Checking fills the first 30% of the bar: file 101 of 200 reports 0.3 * 100 / 200
				// = 0.15.
				Report(string.Format(Localization.Choose("正在檢查檔案 {0} / {1}", "正在检查文件 {0} / {1}"), i + 1, Manifest.Files.Count), 0.3 * i / Manifest.Files.Count);
				if (LocalHash(e) != e.Hash) {
					todo.Add(e);
					total += e.Size;
				}
			}
			// Saved here too, so hashes computed during the check survive a later download
			// failure.
			SaveCache();
			Write(todo.Count + " files to download, " + total + " bytes");
			// A root that DriveInfo rejects with ArgumentException skips the space check; the
			// IOException for too little space still escapes.
			try {
				string root = Path.GetPathRoot(Path.GetFullPath(Dir));
				long free = new DriveInfo(root).AvailableFreeSpace;
				const long slack = 64L << 20;		// the staging copies next to each file
				// Example: 1 GiB to download needs 1 GiB plus 64 MiB (67,108,864 bytes) free,
				// shown as 1.1 GB.
				if (free < total + slack) {
					throw new IOException(string.Format(Localization.Choose("磁碟空間不足：需要 {0:0.0} GB，只剩 {1:0.0} GB。", "磁盘空间不足：需要 {0:0.0} GB，只剩 {1:0.0} GB。"),
					                                   (total + slack) / 1073741824.0, free / 1073741824.0));
				}
			}
			catch (ArgumentException) {
			}
			long done = 0;
			for (int i = 0; i < todo.Count; i++) {
				Entry e = todo[i];
				string label = string.Format(Localization.Choose("正在下載更新 {0} / {1}：{2}", "正在下载更新 {0} / {1}：{2}"), i + 1, todo.Count, e.Path);
				// done counts finished files only; Download adds the bytes it has received so far
				// for the bar.
				Download(e, label, done, total);
				done += e.Size;
			}
			SaveCache();
			Report(todo.Count == 0 ? Localization.Choose("已是最新版本", "已是最新版本") : Localization.Choose("更新完成", "更新完成"), 1);
		}

		/// <summary>One file, streamed to disk so a large patch does not sit in memory.</summary>
		private void Download(Entry e, string label, long doneBytes, long totalBytes) {
			string full = Path.Combine(Dir, e.Path.Replace('/', Path.DirectorySeparatorChar));
			// Data goes to a .download file beside the target, which is moved into place only
			// after it checks out.
			string part = full + ".download";
			Directory.CreateDirectory(Path.GetDirectoryName(full));

			// A dropped connection restarts the file, not the whole patch.
			Exception last = null;
			// Up to three attempts, waiting 1, 2 and 3 seconds after each failure, the last
			// included, before giving up.
			for (int attempt = 1; attempt <= 3; attempt++) {
				try {
					HttpWebRequest req = (HttpWebRequest)WebRequest.Create(FileUrl(Url, e.Path));
					req.UserAgent = "CalneLio/1.0";
					req.Timeout = 30000;
					req.ReadWriteTimeout = 60000;
					using (WebResponse rsp = req.GetResponse())
					using (Stream body = rsp.GetResponseStream())
					using (FileStream o = new FileStream(part, FileMode.Create, FileAccess.Write)) {
						byte[] buf = new byte[1 << 16];
						long got = 0;
						int n;
						DateTime lastReport = DateTime.MinValue;
						while ((n = body.Read(buf, 0, buf.Length)) > 0) {
							o.Write(buf, 0, n);
							got += n;
							// Progress is reported about every 100 ms at most: with total 1000,
							// done 400 and 100 received, the bar shows 0.3 + 0.7 * 0.5 = 0.65; a
							// total of 0 counts as complete.
							if ((DateTime.Now - lastReport).TotalMilliseconds > 100) {
								lastReport = DateTime.Now;
								Report(label, 0.3 + 0.7 * (totalBytes > 0 ? (double)(doneBytes + got) / totalBytes : 1));
							}
						}
					}
					// Length is checked first so a wrong-sized file fails without hashing; a
					// mismatch is retried like a network error.
					if (new FileInfo(part).Length != e.Size || Sha256(part) != e.Hash) {
						throw new InvalidDataException("the downloaded file is not the one in the manifest");
					}
					Replace(e, full, part);
					FileInfo fi = new FileInfo(full);
					// The cache gets the size and time stamp now on disk with the manifest hash,
					// so the next check skips hashing this file.
					cache[e.Path] = new[] { e.Path, fi.Length.ToString(CultureInfo.InvariantCulture),
					                        fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture), e.Hash };
					Write("updated " + e.Path);
					return;
				}
				catch (WebException ex) {
					last = ex;
				}
				catch (IOException ex) {
					last = ex;
				}
				catch (InvalidDataException ex) {
					last = ex;
				}
				Write("download " + e.Path + " attempt " + attempt + ": " + last.Message);
				System.Threading.Thread.Sleep(1000 * attempt);
			}
			try {
				// After three failures the staging file is removed and the last error is rethrown,
				// wrapped with the path.
				File.Delete(part);
			}
			catch (IOException) {
			}
			throw new IOException(e.Path + ": " + last.Message, last);
		}

		private void Replace(Entry e, string full, string part) {
			// True when the target is the running launcher, compared by full path ignoring case.
			bool self = Path.GetFullPath(full).Equals(Path.GetFullPath(System.Windows.Forms.Application.ExecutablePath), StringComparison.OrdinalIgnoreCase);
			if (self) {
				string old = full + ".old";
				if (File.Exists(old)) {
					// A .old left by an earlier update is removed first, since File.Move fails
					// when the destination exists.
					File.Delete(old);
				}
				File.Move(full, old);	// a running file can be renamed but not overwritten
				File.Move(part, full);
				LauncherUpdated = true;
			}
			else {
				if (File.Exists(full)) {
					// Clearing attributes such as read-only lets File.Delete succeed.
					File.SetAttributes(full, FileAttributes.Normal);
					File.Delete(full);
				}
				File.Move(part, full);
			}
		}
	}
}
