using System;
using System.Globalization;
using System.IO;

namespace MelneRio {
	/// <summary>
	/// Strings in both scripts. Simplified is chosen when metin2.cfg in the game folder has
	/// SIMPLIFIED_CHINESE 1, or else when Windows runs in a simplified Chinese locale.
	/// </summary>
	static class Localization {
		public static bool Simplified;

		public static string Choose(string tw, string cn) { return Simplified ? cn : tw; }

		/// <summary>
		/// The cfg setting wins. Only when it is absent or unreadable does the Windows UI language
		/// decide.
		/// </summary>
		public static void Detect(string dir) {
			string cfg = Path.Combine(dir, "metin2.cfg");
			try {
				if (File.Exists(cfg)) {
					foreach (string raw in File.ReadAllLines(cfg)) {
						string[] t = raw.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
						if (t.Length == 2 && t[0].Equals("SIMPLIFIED_CHINESE", StringComparison.OrdinalIgnoreCase)) {
							// Any value other than 1 means traditional.
							Simplified = t[1] == "1";
							return;
						}
					}
				}
			}
			catch (IOException) {
			}
			catch (UnauthorizedAccessException) {
			}
			string c = CultureInfo.CurrentUICulture.Name.ToLowerInvariant();
			// zh-TW, zh-HK, zh-MO and zh-Hant give traditional.
			Simplified = c.StartsWith("zh-cn") || c.StartsWith("zh-sg") || c.StartsWith("zh-hans");
		}
	}
}
