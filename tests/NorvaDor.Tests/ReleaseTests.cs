/*
 * Runs exposure sequences through RELEASE.releaseWorker on a connected window and checks the frame
 * records. The tests cover shutter commands over HID, the second delay between loops, and a camera
 * add-in that is either present or missing.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using NorvaDor;
using Xunit;

namespace NorvaDor.Tests
{
	public class ReleaseTests
	{
		private static void slot(main f, int count, int time)
		{
			f.S.current.expose[0].enabled = true;
			f.S.current.expose[0].count = count;
			f.S.current.expose[0].time = time;
		}

		[Fact]
		public void Run_over_HID_takes_each_frame_with_the_shutter_and_records_it()
		{
			main f = Rig.connected();
			try
			{
				slot(f, 2, 1);
				// releaseWorker returns only when the run is over, so the records can be checked
				// straight away.
				new RELEASE(f).releaseWorker();
				Assert.Equal(2, f.Releases.Count);
				releaselog second = (releaselog)f.Releases[1];
				Assert.Equal(2, second.shot);
				Assert.InRange(second.period, 1.0, 2.0);
				Assert.Equal(2, Regex.Matches(Rig.monitor(f), "RELEASE ON 0 : OK").Count);
				Assert.Equal(2, Regex.Matches(Rig.monitor(f), "RELEASE OFF 0 : OK").Count);
				Assert.Equal(4, f.Errors.Count);
				Assert.Equal("", f.GetText("Counter"));
			}
			finally
			{
				f.Dispose();
			}
		}

		[Fact]
		public void Later_loop_waits_delay2_before_its_first_slot_when_slot_0_is_off()
		{
			main f = Rig.connected();
			try
			{
				f.S.current.expose[1].enabled = true;
				f.S.current.expose[1].count = 1;
				f.S.current.expose[1].time = 1;
				f.S.current.loopcount = 2;
				f.S.current.DelayTime2 = 2;
				// Only slot 1 is enabled, so each of the two loops takes one frame, and the gap
				// between those frames must include DelayTime2.
				new RELEASE(f).releaseWorker();
				Assert.Equal(2, f.Releases.Count);
				TimeSpan between = ((releaselog)f.Releases[1]).open - ((releaselog)f.Releases[0]).close;
				// delayloop ends up to one 25 ms step early; without the wait the gap is a few ms.
				Assert.True(between.TotalSeconds >= 1.5);
			}
			finally
			{
				f.Dispose();
			}
		}

		[Fact]
		public void Run_with_an_addin_takes_the_frames_through_it()
		{
			// The add-in path is written with backslashes, which are turned into the local
			// separator. An empty camera.dll is enough because the add-in connects when its file
			// exists.
			string addin = Setting.addin_path().Replace('\\', Path.DirectorySeparatorChar);
			Directory.CreateDirectory(addin);
			File.WriteAllText(Path.Combine(addin, "camera.dll"), "");
			main f = Rig.connected();
			try
			{
				slot(f, 1, 1);
				f.S.current.releaseAddin = "camera.dll";
				new RELEASE(f).releaseWorker();
				Assert.Single(f.Releases);
				// Frames are taken through the add-in, so no RELEASE command reaches the
				// controller.
				Assert.DoesNotContain("RELEASE", Rig.monitor(f));
			}
			finally
			{
				f.Dispose();
				Directory.Delete(addin, true);
			}
		}

		[Fact]
		public void Run_with_a_missing_addin_stops_with_the_translated_message()
		{
			main f = Rig.connected();
			try
			{
				slot(f, 1, 1);
				f.S.current.releaseAddin = "missing.dll";
				// A missing add-in brings up a box captioned Exposure, and Rig.answer closes it so
				// the run can stop.
				System.Threading.ManualResetEvent seen = Rig.answer("Exposure");
				new RELEASE(f).releaseWorker();
				Assert.True(seen.WaitOne(0));
				Assert.Empty(f.Releases);
			}
			finally
			{
				f.Dispose();
			}
		}
	}
}
