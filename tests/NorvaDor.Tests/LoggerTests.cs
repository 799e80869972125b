/*
 * Writes the error, control, drift and frame logs through Logger into a fresh folder, then checks
 * the file names, their contents and that each output empties its list. When the folder cannot be
 * made, a message box must appear and the list must be kept.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NorvaDor;
using Xunit;

namespace NorvaDor.Tests
{
	public class LoggerTests
	{
		[Fact]
		public void Logs_write_errors_corrections_drift_and_frames_then_empty_the_lists()
		{
			// The GUID name keeps each run's folder apart, and the finally block removes it.
			string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log-" + Guid.NewGuid().ToString("N"));
			main f = Rig.connected();
			try
			{
				f.S.ControlLog = true;
				f.S.current.ErrorLogFolder = folder;
				f.locus.Initialize(true);
				f.locus.draw(0.5, -0.5, DateTime.Now);
				f.correct(new point(0.5, -0.5));
				f.S.current.expose[0].enabled = true;
				f.S.current.expose[0].count = 1;
				f.S.current.expose[0].time = 1;
				new RELEASE(f).releaseWorker();

				Logger log = new Logger(f);
				log.ErrorLogOutput();
				log.ControlLogOutput();
				log.ReleasesOutput();
				string[] files = Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n).ToArray();
				// The regex strips the -dddddd-ddddddddd stamp and the extension. In sorted order,
				// Book-E is at 0, ControlLog at 4, ErrorLog at 5 and ReleaseLog at 6.
				Assert.Equal(new string[] { "Book-E", "Book-N", "Book-S", "Book-W", "ControlLog", "ErrorLog", "ReleaseLog" },
					files.Select(n => Regex.Replace(n, @"-\d{6}-\d{9}\.\w+$", "")).ToArray());

				string[] errors = File.ReadAllLines(Path.Combine(folder, files[5]));
				Assert.Contains("\"640 X 480\"", errors[0]);
				Assert.Equal("No,Time,X error,Y error,Temperature,Status", errors[1]);
				// Status is the sixth column, and the three rows read 0, 2 and 3.
				Assert.Equal(new string[] { "0", "2", "3" }, errors.Skip(2).Select(l => l.Split(',')[5]).ToArray());
				string[] control = File.ReadAllLines(Path.Combine(folder, files[4]));
				Assert.Equal(3, control.Length);
				Assert.StartsWith("Time,X start", control[1]);
				// The file holds a title line, the header and one row, for the single correct call
				// above.
				Assert.Contains(",E,0.5,250,1,0,250,0,S,0.5,250,1,0,250,0", control[2]);
				Assert.Contains("<double>0.5</double>", File.ReadAllText(Path.Combine(folder, files[0])));
				string[] frames = File.ReadAllLines(Path.Combine(folder, files[6]));
				Assert.Equal(2, frames.Length);
				Assert.StartsWith("1,1,1,", frames[1]);

				Assert.Empty(f.Errors);
				Assert.Empty(f.Control);
				Assert.Empty(f.Releases);
				log.ErrorLogOutput();
				log.ControlLogOutput();
				log.ReleasesOutput();
				// With every list empty, a second output writes no new file, so the count stays at
				// 7.
				Assert.Equal(7, Directory.GetFiles(folder).Length);
			}
			finally
			{
				f.Dispose();
				if (Directory.Exists(folder)) Directory.Delete(folder, true);
				File.Delete("shutter.LOG");
			}
		}

		[Fact]
		public void Logs_to_a_folder_that_cannot_be_made_say_so_and_keep_the_list()
		{
			string file = Path.GetTempFileName();
			main f = new main();
			try
			{
				// A temporary file cannot hold a folder, so creating the log folder fails.
				f.S.current.ErrorLogFolder = Path.Combine(file, "log");
				f.Errors.Add(new errorlog(0, new position(DateTime.Now, new point(1, 1), 0), 0));
				System.Threading.ManualResetEvent seen = Rig.answer(f.Text);
				new Logger(f).ErrorLogOutput();
				// WaitOne(0) does not wait: the box, captioned with the window title, must already
				// have appeared before ErrorLogOutput returned.
				Assert.True(seen.WaitOne(0));
				Assert.Single(f.Errors);
			}
			finally
			{
				f.Dispose();
				File.Delete(file);
			}
		}
	}
}
