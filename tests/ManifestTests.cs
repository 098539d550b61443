/*
 * Feeds Manifest.Parse literal manifest texts: one mixing a comment, blank and unknown lines, CRLF
 * endings and runs of spaces, whose fields must come through, and a set of broken ones, each of
 * which must throw InvalidDataException.
 */
using System.IO;
using Xunit;

namespace MelneRio.Tests {
	public class ManifestTests {
		/// <summary>
		/// Sixty-four hex digits; the upper-case letters at the front let the first test see that
		/// Parse stores hashes in lower case.
		/// </summary>
		private const string Hash = "AB34567890abcdef1234567890abcdef1234567890abcdef1234567890abcdef";

		[Fact]
		public void ParseReadsVersionNoticesAndFilesAcrossCommentsCrlfAndAlignedFields() {
			Manifest m = Manifest.Parse("# version 0\r\nversion  2026.05.21\r\nnotice   公告 一\r\n\r\nother x\r\nfile " + Hash + " 12 data/a b.pak\r\nfile     " + Hash + "  3  c  d\n");
			Assert.Equal("2026.05.21", m.Version);
			Assert.Equal(new[] { "公告 一" }, m.Notices);
			Assert.Equal(2, m.Files.Count);
			// The double space inside the path survives while runs between fields are collapsed,
			// so the path is the rest of the line.
			Assert.Equal("c  d", m.Files[1].Path);
			Entry e = m.Files[0];
			Assert.Equal("data/a b.pak", e.Path);
			Assert.Equal(12, e.Size);
			Assert.Equal(Hash.ToLowerInvariant(), e.Hash);
		}

		[Theory]
		[InlineData("file abc 1 a.txt")]
		[InlineData("file " + Hash + " 1")]
		[InlineData("file " + Hash + " 1 ../a.txt")]
		[InlineData("file " + Hash + " 1 /a.txt")]
		[InlineData("file " + Hash + " 1 C:a.txt")]
		[InlineData("file " + Hash + " 1 data\\a.txt")]
		[InlineData("version 1\nnotice no files")]
		public void ParseRefusesBadLinesBadPathsAndNoFiles(string text) {
			Assert.Throws<InvalidDataException>(() => Manifest.Parse(text));
		}
	}
}
