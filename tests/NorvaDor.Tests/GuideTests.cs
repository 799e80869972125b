/*
 * Tests the main window's guiding. Its capture timer fills the error list, and correct turns an
 * error into controller commands, which are recorded in Control, LEAN and the command monitor.
 * Expected star places come from a fresh DirectShow.Capture, whose frames the window's capture
 * must repeat from frame 1.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using NorvaDor;
using Xunit;

namespace NorvaDor.Tests
{
	public class GuideTests
	{
		private static readonly PointF centre = new PointF(320F, 240F);

		/// <summary>
		/// Runs the shown window's capture timer until the error list holds count samples.
		/// </summary>
		private static point[] samples(main f, int count)
		{
			// The message pump lets the form's timer tick, and the 10 s cap keeps a stalled timer
			// from hanging the run.
			Stopwatch sw = Stopwatch.StartNew();
			while (f.Errors.Count < count && sw.ElapsedMilliseconds < 10000)
			{
				Application.DoEvents();
				Thread.Sleep(5);
			}
			point[] p = new point[count];
			for (int i = 0; i < count; i++) p[i] = ((errorlog)f.Errors[i]).pos.p;
			return p;
		}

		private static main shown(bool average)
		{
			main f = new main();
			// A short interval keeps the waits for samples brief.
			f.S.current.CuptureInterval = 50;
			f.S.current.UseAverage = average;
			f.Show();
			return f;
		}

		[Fact]
		public void Capture_plots_the_star_from_the_frame_centre_then_from_its_place_at_lock_on()
		{
			DirectShow.Capture camera = new DirectShow.Capture();
			// For frame 1 the phase is 2π/60, so s1 is about (320 + 2·sin 6°, 240 + sin 12°) ≈
			// (320.209, 240.208).
			PointF s1 = camera.star(), s2 = camera.star(), s3 = camera.star();
			main f = shown(false);
			try
			{
				samples(f, 2);
				((CheckBox)f.Controls.Find("lockonCheck", true)[0]).Checked = true;
				// Before lock-on, errors are measured from the frame centre. The third sample
				// comes after lock-on at frame 2, so it is measured from s2 and has status 1.
				point[] p = samples(f, 3);
				Assert.Equal(s1.X - centre.X, p[0].x, 5);
				Assert.Equal(s1.Y - centre.Y, p[0].y, 5);
				Assert.Equal(s3.X - s2.X, p[2].x, 5);
				Assert.Equal(s3.Y - s2.Y, p[2].y, 5);
				Assert.Equal(1, ((errorlog)f.Errors[2]).status);
			}
			finally
			{
				f.Dispose();
			}
		}

		[Fact]
		public void Average_plots_the_mean_of_the_last_four_errors()
		{
			DirectShow.Capture camera = new DirectShow.Capture();
			double x = 0;
			for (int i = 1; i <= 5; i++)
			{
				PointF s = camera.star();
				// The loop skips frame 1 and adds a quarter of each X error from frames 2 to 5, so
				// the fifth sample must be their mean.
				if (i > 1) x += (s.X - centre.X) / 4;
			}
			main f = shown(true);
			try
			{
				Assert.Equal(x, samples(f, 5)[4].x, 5);
			}
			finally
			{
				f.Dispose();
			}
		}

		[Fact]
		public void Correction_goes_toward_the_error_for_its_time_with_backlash_on_reversal()
		{
			main f = Rig.connected();
			try
			{
				f.S.current.GuideTime = 100;
				f.S.current.vfactor = 2.0;
				f.S.current.Backlash = 30;
				// With GuideTime 100 and vfactor 2, an error of 1.5 gives E for 1.5 × 100 × 2 =
				// 300, and 0.25 gives S for 50. There is no reversal yet, so no backlash is added.
				f.correct(new point(1.5, -0.25));
				// X reverses to W, giving 1.0 × 200 = 200 plus the backlash of 30, so 230. A Y
				// error of 0.001 sends no Y command.
				f.correct(new point(-1.0, 0.001));
				controllog a = (controllog)f.Control[0];
				controllog b = (controllog)f.Control[1];
				Assert.Equal("E", a.Xaxis.direction);
				Assert.Equal(300, a.Xaxis.time);
				Assert.Equal(0, a.Xaxis.backlash);
				Assert.Equal(0x00, a.Xaxis.resulte);
				Assert.Equal("S", a.Yaxis.direction);
				Assert.Equal(50, a.Yaxis.commandtime);
				Assert.Equal("W", b.Xaxis.direction);
				Assert.Equal(30, b.Xaxis.backlash);
				Assert.Equal(230, b.Xaxis.commandtime);
				Assert.Equal("", b.Yaxis.direction);
				Assert.Equal(0, b.Yaxis.commandtime);
				Assert.Equal(new double[] { 1.5 }, f.LEAN[0].B.distance);
				Assert.Equal(new double[] { 1.0 }, f.LEAN[1].B.distance);
				Assert.Empty(f.LEAN[2].B.distance);
				Assert.Equal(new double[] { 0.25 }, f.LEAN[3].B.distance);
				Assert.Contains("W 0 : OK", Rig.monitor(f));
				Assert.Contains("SLEW G 230 : OK", Rig.monitor(f));
				Assert.Equal(f.calTemp.ToString("0.0"), f.GetText("textBoxTMP"));
			}
			finally
			{
				f.Dispose();
			}
		}

		[Fact]
		public void Dither_runs_once_until_a_frame_clears_it_and_never_while_exposing()
		{
			main f = Rig.connected();
			try
			{
				f.S.current.ditherdiameter = 4;
				// A set dither diameter makes the first correction a dither, which logs no control
				// entry. The next correction, made while dither_set is still true, is an ordinary
				// one.
				f.correct(new point(1, 1));
				Assert.True(f.dither_set);
				Assert.True(f.dither_comp);
				Assert.Empty(f.Control);
				f.correct(new point(1, 1));
				Assert.Single(f.Control);

				f.dither_set = false;
				// With the flag cleared but an exposure running, no new dither starts.
				f.now_exposing = true;
				f.correct(new point(1, 1));
				Assert.False(f.dither_set);
				Assert.Equal(2, f.Control.Count);
			}
			finally
			{
				f.Dispose();
			}
		}

		[Fact]
		public void Corrections_with_no_port_open_fail_at_once()
		{
			main f = new main();
			try
			{
				Stopwatch sw = Stopwatch.StartNew();
				// No port is open, so the command must fail at once with 0xFC rather than wait.
				f.correct(new point(2, 0));
				Assert.True(sw.ElapsedMilliseconds < 1000);
				Assert.Equal(0xFC, ((controllog)f.Control[0]).Xaxis.resulte);
			}
			finally
			{
				f.Dispose();
			}
		}
	}
}
