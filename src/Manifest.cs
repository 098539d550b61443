using System;
using System.Collections.Generic;
using System.IO;

namespace MelneRio {
	internal class Entry {
		public string Path;
		public string Hash;
		public long Size;
	}

	/// <summary>
	/// The manifest:
	///
	///   # a line starting with a hash is a comment
	///   version  2026.05.21
	///   notice   公告
	///   file     <64 hex> <size> <path>
	///
	/// Update only downloads what is missing or different.
	/// </summary>
	class Manifest {
		public string Version = "";
		public List<string> Notices = new List<string>();
		public List<Entry> Files = new List<Entry>();

		public static Manifest Parse(string text) {
			Manifest m = new Manifest();
			foreach (string raw in text.Split('\n')) {
				// Accepts both \n and \r\n line ends. Unknown keywords are ignored.
				string line = raw.TrimEnd('\r');
				if (line.Length == 0 || line[0] == '#') {
					continue;
				}
				if (line.StartsWith("version ")) {
					m.Version = line.Substring(8).Trim();
				}
				else if (line.StartsWith("notice ")) {
					m.Notices.Add(line.Substring(7).TrimStart(' '));
				}
				else if (line.StartsWith("file ")) {
					// Split into at most four parts, so the path itself may contain spaces. A run of
					// spaces between fields, as in the aligned example above, counts as one.
					string[] t = line.Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
					if (t.Length != 4 || t[1].Length != 64) {
						throw new InvalidDataException("bad manifest line: " + line);
					}
					Entry e = new Entry();
					e.Hash = t[1].ToLowerInvariant();
					// A size that is not a number throws FormatException, not
					// InvalidDataException.
					e.Size = long.Parse(t[2], System.Globalization.CultureInfo.InvariantCulture);
					e.Path = t[3];
					// Paths must be relative and use forward slashes, so no entry can point
					// outside the game folder.
					if (e.Path.Contains("..") || e.Path.StartsWith("/") || e.Path.Contains(":") || e.Path.Contains("\\")) {
						throw new InvalidDataException("bad path in manifest: " + e.Path);
					}
					m.Files.Add(e);
				}
			}
			// An empty file list is an error, never an update to nothing.
			if (m.Files.Count == 0) {
				throw new InvalidDataException("the manifest lists no files");
			}
			return m;
		}
	}
}
