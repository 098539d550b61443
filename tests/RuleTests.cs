/*
 * Checks rules that apply outside any window: folder checks and suggestions in Installer, language
 * detection from metin2.cfg, and the size limit on the updater's log.
 */
using System.Globalization;
using System.IO;
using Xunit;

namespace MelneRio.Tests {
	public class RuleTests {
		[Fact]
		public void CheckAcceptsANonAsciiFolderAndFlagsIt() {
			bool nonAscii;
			Assert.Null(Installer.Check("/tmp/遊戲", out nonAscii));
			Assert.True(nonAscii);
			Assert.Null(Installer.Check("/tmp/game", out nonAscii));
			Assert.False(nonAscii);
		}

		[Fact]
		public void SuggestAddsTheGameFolderUnlessThePickIsOne() {
			string dir = Lab.Temp();
			// Suggest appends MelneRioBeta to a plain folder, keeps a path already ending in it,
			// and keeps a folder already holding MelneRio.exe.
			string named = Path.Combine(dir, "MelneRioBeta");
			Assert.Equal(named, Installer.Suggest(dir));
			Assert.Equal(named, Installer.Suggest(named));
			File.WriteAllText(Path.Combine(dir, "MelneRio.exe"), "");
			Assert.Equal(dir, Installer.Suggest(dir));
		}

		[Fact]
		public void LanguageFollowsMetin2CfgElseTheUiCulture() {
			string dir = Lab.Temp();
			string cfg = Path.Combine(dir, "metin2.cfg");
			CultureInfo ui = CultureInfo.CurrentUICulture;
			try {
				// Each culture opposes the cfg value, so the result can only come from the file;
				// without the file, zh-CN gives true.
				CultureInfo.CurrentUICulture = new CultureInfo("zh-TW");
				File.WriteAllText(cfg, "WIDTH 1024\nSIMPLIFIED_CHINESE 1\n");
				Localization.Detect(dir);
				Assert.True(Localization.Simplified);
				CultureInfo.CurrentUICulture = new CultureInfo("zh-CN");
				File.WriteAllText(cfg, "SIMPLIFIED_CHINESE\t0\n");
				Localization.Detect(dir);
				Assert.False(Localization.Simplified);
				File.Delete(cfg);
				Localization.Detect(dir);
				Assert.True(Localization.Simplified);
			}
			finally {
				CultureInfo.CurrentUICulture = ui;
				// Simplified is static and read by the window tests, so it is put back.
				Localization.Simplified = false;
			}
		}

		[Fact]
		public void TheLogIsDeletedOncePastOneMegabyte() {
			string log = Path.Combine(Lab.Temp(), "launcher.log");
			// One byte past a megabyte; after Write only the new line, ending in CRLF, remains.
			File.WriteAllText(log, new string('x', (1 << 20) + 1));
			new Updater { Log = log }.Write("fresh");
			Assert.EndsWith("fresh\r\n", File.ReadAllText(log));
			Assert.True(new FileInfo(log).Length < 100);
		}
	}
}
