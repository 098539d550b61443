/*
 * Beta channel settings: download base, install folder name and a display name in the chosen
 * script.
 */
namespace MelneRio {
	static class Channel {
		public const string Url = "https://downloads.example/beta/";
		public const string Folder = "MelneRioBeta";
		public static string Name { get { return Localization.Choose("激戰龍駒 Beta", "激战龙驹 Beta"); } }
		public static readonly bool Beta = true;
	}
}
