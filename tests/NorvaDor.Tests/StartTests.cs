/*
 * Checks start-up: the main window's default English texts, table look-ups in both directions, the
 * table's required ja-first header and its language fallback, and settings that are saved on close
 * and read by the next window.
 */
using System;
using System.IO;
using NorvaDor;
using Xunit;

namespace NorvaDor.Tests
{
	public class StartTests
	{
		private static string lng = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorvaDor.lng");

		[Fact]
		public void Main_window_shows_its_texts_from_the_shipped_table()
		{
			main f = new main();
			try
			{
				Assert.Equal("en", f.LC.current_language);
				Assert.Equal("Connect", f.Controls.Find("connect", true)[0].Text);
				Assert.Equal("Pause", f.Controls.Find("pause", true)[0].Text);
				Assert.Equal("Left (min)", f.Controls.Find("ProgressCaption", true)[0].Text);
			}
			finally
			{
				f.Dispose();
			}
		}

		[Fact]
		public void Table_maps_both_ways_and_passes_unknown_text()
		{
			Language lc = new Language();
			lc.load_massage(lng);
			// Japanese text is mapped to the current language, English by default, and unknown
			// text comes back unchanged.
			Assert.Equal("Lock on", lc.get_massage("ロックオン"));
			Assert.Equal("it's new", lc.get_massage("it's new"));
			lc.current_language = "ja";
			Assert.Equal("接続", lc.get_massage("Connect"));
		}

		[Fact]
		public void Table_needs_ja_first_and_falls_back_to_its_first_language()
		{
			string path = Path.GetTempFileName();
			try
			{
				File.WriteAllText(path, "en;ja\nConnect;接続\n");
				Language lc = new Language();
				lc.load_massage(path);
				// A table whose header does not start with ja loads nothing.
				Assert.Equal(0, lc.contentsOfTable);

				File.WriteAllText(path, "# comment\n\nja;en;de\n接続;Connect;Verbinden\n");
				lc.current_language = "fr";
				lc.load_massage(path);
				// Comment and blank lines are skipped. fr is not a column, so look-ups use en, the
				// first column after ja.
				Assert.Equal("Connect", lc.get_massage("接続"));
				lc.current_language = "de";
				lc.load_massage(path);
				Assert.Equal("Verbinden", lc.get_massage("接続"));
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void Closing_saves_the_settings_and_shrink_applies_at_the_next_start()
		{
			string xml = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorvaDor.xml");
			main f = new main();
			// The width is taken before shrink is turned on, so it is the full size.
			int width = f.ClientSize.Width;
			try
			{
				f.S.current.shrink = true;
				f.Show();
				f.Close();
				Assert.True(File.Exists(xml));
				main g = new main();
				Assert.True(g.S.current.shrink);
				Assert.True(g.ClientSize.Width < width);
				g.Dispose();
			}
			finally
			{
				f.Dispose();
				// Deleting the saved file keeps later tests on default settings.
				File.Delete(xml);
			}
		}
	}
}
