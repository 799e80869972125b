/*
 * Runs a blocking exposure sequence: for each loop, the six slots that are enabled, with count and
 * time above zero, are shot in order. Delays, optional mirror lock-up, dark-frame waits, interval
 * waits and dither waits come between frames. is_Addin picks the shutter path on each call: the
 * add-in wrapper aREL, or RELEASE ON/OFF sent through the owner's ctrl. Each finished frame's
 * releaselog goes into the owner's Releases list. A planned total time computed up front feeds the
 * remaining-minutes display, and pauses move its start forward.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace NorvaDor
{
	public class RELEASE
	{
		private main pForm;
		private Settings CurS;
		private Grouper box;
		/// <summary>
		/// Planned run length in seconds, measured from the TickCount held in total_release_start.
		/// </summary>
		private int total_release_time;
		private int total_release_start;

		/// <summary>
		/// slots counts the usable slots; slots_left counts down the slots left in the current loop;
		/// taken counts frames taken since the loop began.
		/// </summary>
		private int slots;
		private int slots_left;
		private int taken;

		/// <summary>
		/// Set from outside and polled by release_pause before each slot and each interval wait.
		/// </summary>
		private bool pause;
		private b_SGR.actualrelease aREL;
		/// <summary>
		/// Add-in path of the last release; releaseWorker drops aREL when this differs from
		/// aREL.path.
		/// </summary>
		private string old_path = "";

		public RELEASE(main form)
		{
			pForm = form;
			CurS = form.S.current;
			box = form.release_group;
		}
		~RELEASE()
		{
			if (aREL != null) aREL.dispose();
		}

		public bool Pause
		{
			get { return pause; }
			set { pause = value; }
		}

		public string old_DLL
		{
			get { return old_path; }
		}

		public void aREL_dispose()
		{
			if (aREL != null)
			{
				aREL.dispose();
				aREL = null;
			}
		}

		public void releaseWorker()
		{
			slots = 0;
			pause = false;
			bool result = true;
			if (aREL != null && old_path != aREL.path) aREL_dispose();
			if (aREL == null)
				aREL = new b_SGR.actualrelease("a-SGR", false);
			if (pForm.Releases == null) pForm.Releases = new System.Collections.ArrayList();

			total_release_time = 0;
			for (int i = 0; i < 6; i++)
			{
				if (CurS.expose[i].enabled)
				{
					// Per-slot seconds: count times time, doubled with dark compensation, plus
					// per-frame and Delay terms under mirror-up, per-frame seconds in Nikon time
					// mode, and Interval between frames; e.g. count 3, time 60, Interval 5 gives
					// 180 + 10 = 190.
					int T = CurS.expose[i].count * CurS.expose[i].time;
					if (T > 0)
					{
						slots++;
						total_release_time += T;
						if (CurS.expose[i].darkcomp) total_release_time += T;
						if (CurS.CanonMirrorUP)
						{
							total_release_time += CurS.expose[i].count;
							total_release_time += (CurS.expose[i].count - 1) * CurS.DelayTime;
						}
						if (CurS.NikonTimeMode) total_release_time += CurS.expose[i].count;
						total_release_time += (CurS.expose[i].count - 1) * CurS.IntervalTime;
					}
				}
			}
			// With no usable slot nothing is shot and only the cleanup at the end runs.
			if (total_release_time > 0)
			{
				// Between-slot waits come slots * loopcount - 1 times, because the first slot of the
				// whole run takes no Delay2 wait.
				total_release_time *= CurS.loopcount;
				// E.g. the 190 s slot alone with loopcount 2, Delay 10, Delay2 30: 380 + 10 + 30 ×
				// 1 = 420.
				total_release_time += CurS.DelayTime;
				if (CurS.CanonMirrorUP) total_release_time += (CurS.DelayTime + 1) * (slots * CurS.loopcount - 1);
				total_release_time += CurS.DelayTime2 * (slots * CurS.loopcount - 1);
				total_release_start = Environment.TickCount;

				pForm.SetBackColor("release", Color.DarkBlue);
				for (int l = 0; l < CurS.loopcount; l++)
				{
					slots_left = slots;
					pForm.SetText("loop", (l + 1).ToString() + "\r\nof " + CurS.loopcount.ToString());
					taken = 0;

					for (int t = 0; t < 6; t++)
					{
						pForm.now_exposing = false;
						if (CurS.expose[t].enabled && CurS.expose[t].count > 0 && CurS.expose[t].time > 0)
						{
							pForm.SetText("Turn", (slots - slots_left + 1).ToString() + "\r\nof " + slots.ToString());
							pForm.SetText("Counter", "1\r\nof " + CurS.expose[t].count.ToString());

							release_pause();
							dither_wait();

							// Delay2 goes before every slot except the first of the run. taken is
							// zero only until the first frame of the loop, so the second test
							// catches the first used slot of each later loop.
							if ((t > 0 && taken > 0) || (taken == 0 && l > 0))
							{
								Control delay = box.Controls["Delay2"];
								result = delayloop(CurS.DelayTime2, delay, false);
								if (!result) break;
							}

							// Without mirror-up, MirrorUP only adds the Delay wait, and only for
							// the first slot of each loop.
							if (CurS.CanonMirrorUP || taken == 0)
							{
								result = MirrorUP(true);
								if (!result) break;
							}

							// A failed delay, mirror or shutter step ends both the slot and the
							// loop iteration.
							result = releasesesstion(CurS.expose[t].count, CurS.expose[t].time, t + 1, l + 1);
							if (!result) break;

							slots_left--;
						}
					}
					if (!result) break;
				}
			}
			pForm.dither_set = false;
			Thread.Sleep(1000);
			pForm.releaseClear();
		}

		/// <summary>
		/// Shoots one slot's frames and returns false at the first failed command. Per frame, the
		/// shutter opens and the releaselog starts from the owner's textBoxTMP text. After the
		/// exposure wait and 200 ms the shutter closes, the log closes, and the record joins
		/// Releases. In Nikon time mode, mirror-up and close are sent first, and delayloop re-sends
		/// open near the end.
		/// </summary>
		private bool releasesesstion(int count, int timer, int turn, int loop)
		{
			bool result = true;
			releaselog record;

			for (int i = 1; i <= count; i++)
			{
				// taken feeds releaseWorker's choice of the Delay2 wait and mirror lock-up.
				taken++;
				pForm.SetText("Counter", i.ToString() + "\r\nof " + count.ToString());
				pForm.SetBackColor("release", Color.DarkRed);
				if (CurS.ScreenOFF) USER32.monitor(pForm.Handle, false);
				pForm.now_exposing = true;
				pForm.SetText("expose", timer.ToString());

				if (CurS.NikonTimeMode)
				{
					result = mirror_UP();
					delayloop(1, null, false);
					result &= shutter_OFF();
				}
				else
				{
					result = shutter_ON(timer);
				}
				if (!result) break;
				record = new releaselog(pForm.GetText("textBoxTMP"), loop, turn, i);
				// Error entries 2 and 3 bracket each frame with its slot number and frame number.
				if (pForm.Errors != null)
					pForm.Errors.Add(new errorlog(2,
						new position(DateTime.Now, new point(turn, i), 0), pForm.calTemp));

				result &= delayloop(timer, box.Controls["expose"], true);
				Thread.Sleep(200);
				if (!result) break;
				result &= shutter_OFF();
				pForm.now_exposing = false;
				if (!result) break;

				record.Close(pForm.GetText("textBoxTMP"));
				if (pForm.Errors != null)
					pForm.Errors.Add(new errorlog(3,
						new position(DateTime.Now, new point(turn, i), 0), pForm.calTemp));

				pForm.Releases.Add(record);
				if (CurS.ScreenOFF) USER32.monitor(pForm.Handle, true);

				if (!result) break;
				// The dark-frame wait is as long as the exposure, with the expose display
				// recolored and then given the Delay box's color.
				if (CurS.expose[turn - 1].darkcomp)
				{
					if (pForm.ForeColor.Equals(Color.Red))
					{
						pForm.SetForeColor("expose", Color.DarkBlue);
					}
					else
					{
						pForm.SetForeColor("expose", Color.DarkRed);
					}
					delayloop(timer, box.Controls["expose"], false);
					pForm.SetForeColor("expose", box.Controls["Delay"].ForeColor);
				}

				pForm.dither_set = false;
				// The last frame skips the dither, interval and mirror waits.
				if (count - i == 0) break;

				dither_wait();
				intervaltimer();
				result = MirrorUP(false);
				if (!result) break;
			}
			pForm.now_exposing = false;
			pForm.SetText("Counter", "");
			return result;
		}

		/// <summary>
		/// Waits sec seconds in 25 ms steps. C, if given, counts down in whole seconds, and
		/// Progress shows the minutes left in the run. A sec of zero or less returns at once.
		/// </summary>
		private bool delayloop(int sec, Control C, bool shutter)
		{
			int mSec, deadline, remain;
			string smSec, progress;
			const int wait = 25;
			bool result = true;

			if (sec > 0)
			{
				deadline = sec * 1000 + Environment.TickCount;
				smSec = sec.ToString();
				if (C != null) pForm.SetText(C.Name, smSec);
				do
				{
					Thread.Sleep(wait);
					mSec = deadline - Environment.TickCount;
					// Rounds up, e.g. 1500 ms left shows (1500 + 999) / 1000 = 2.
					smSec = ((mSec < 0 ? 0 : mSec + 999) / 1000).ToString();
					if (C != null && C.Text != smSec)
					{
						pForm.SetText(C.Name, smSec);
						if (shutter && CurS.NikonTimeMode)
						{
							// With shutter set in Nikon time mode, reaching 1 or less on the
							// display sends the open command, and a failure returns at once.
							if (int.Parse(smSec) <= 1) result = shutter_ON(1);
							if (result == false) return result;
						}
					}
					Control Cont = box.Controls["Progress"];
					remain = Environment.TickCount - total_release_start;
					// Elapsed seconds are taken from the plan, then whole minutes; e.g. plan 420 s
					// and 125000 ms elapsed give (420 - 125) / 60 = 4.
					remain = (total_release_time - remain / 1000) / 60;
					if (remain < 0) remain = 0;
					progress = remain.ToString();
					if (Cont.Text != progress) pForm.SetText(Cont.Name, progress);
				} while (mSec - wait > 0);
				if (C != null) pForm.SetText(C.Name, "");
			}
			return result;
		}

		/// <summary>
		/// With mirror-up: lock up, hold one second, send close, then wait Delay. Otherwise only a
		/// first call waits Delay. Delay results do not affect the return value.
		/// </summary>
		private bool MirrorUP(bool first)
		{
			bool result = true;

			if (CurS.CanonMirrorUP)
			{
				result = mirror_UP();
				if (!result) return result;
				pForm.SetBackColor("release", Color.DarkOrange);
				delayloop(1, null, false);
				result = shutter_OFF();
				if (!result) return result;
				pForm.SetBackColor("release", Color.DarkBlue);
				delayloop(CurS.DelayTime, box.Controls["Delay"], false);
			}
			else if (first)
			{
				delayloop(CurS.DelayTime, box.Controls["Delay"], false);
			}

			return result;
		}

		private void intervaltimer()
		{
			release_pause();
			pForm.SetBackColor("release", Color.DarkBlue);
			delayloop(CurS.IntervalTime, box.Controls["Delay3"], false);
		}

		/// <summary>
		/// Blocks while pause is set, then blinks the button for 30 × 1 s before resuming. It
		/// shifts total_release_start by the whole stop, so the time display leaves the stop out.
		/// </summary>
		private void release_pause()
		{
			if (pause)
			{
				int tc = Environment.TickCount;
				pForm.SetText("pause", pForm.LC.get_massage("再  開"));
				pForm.SetBackColor("pause", Color.DarkRed);

				while (pause) { Thread.Sleep(100); }
				for (int i = 0; i < 30; i++)
				{
					pForm.SetBackColor("pause", Color.DimGray);
					Thread.Sleep(500);
					pForm.SetBackColor("pause", Color.DarkRed);
					Thread.Sleep(500);
				}
				pForm.SetText("pause", pForm.LC.get_massage("中  断"));
				pForm.SetBackColor("pause", Color.DimGray);

				total_release_start += Environment.TickCount - tc;
			}
		}

		/// <summary>
		/// Unless metcalfemode is 3, with a dither diameter above zero and lockon, blocks until the
		/// owner reports dither set and complete, blinking the indicator every CuptureInterval ms.
		/// </summary>
		private void dither_wait()
		{
			if (pForm.video.mtcf.metcalfemode != 3
				&& pForm.S.current.ditherdiameter > 0
				&& pForm.lockon)
			{
				bool shown = true;
				while (!pForm.dither_set || !pForm.dither_comp)
				{
					Thread.Sleep(pForm.S.current.CuptureInterval);
					shown = !shown;
					pForm.visible(pForm.dither, shown);
				}
				pForm.visible(pForm.dither, true);
			}
		}

		/// <summary>
		/// Appends a CSV line of time and the loop, turn and counter texts, line breaks turned into
		/// spaces, to shutter.LOG in Shift-JIS. A new file gets the header first; it already ends
		/// in CRLF, so a blank line follows it.
		/// </summary>
		private void shutter_LOG(string message)
		{
			string path = "shutter.LOG";
			string context = "Time,Loop,Turn,Counter,Shutter\r\n";
			if (!File.Exists(path))
			{
				StreamWriter nsw = new StreamWriter(path, true, System.Text.Encoding.GetEncoding("shift_jis"));
				nsw.WriteLine(context);
				nsw.Close();
				nsw.Dispose();
			}
			StreamWriter sw = new StreamWriter(path, true, System.Text.Encoding.GetEncoding("shift_jis"));
			string loop = pForm.GetText("loop").Replace("\r\n", " ");
			string turn = pForm.GetText("Turn").Replace("\r\n", " ");
			string counter = pForm.GetText("Counter").Replace("\r\n", " ");
			context = DateTime.Now.ToString("HH:mm:ss.fff") + "," + loop + "," + turn + "," + counter + "," + message;
			sw.WriteLine(context);
			sw.Close();
			sw.Dispose();
		}

		private bool mirror_UP()
		{
			if (pForm.S.ControlLog) shutter_LOG("Mirror UP");
			// In add-in mode mirror-up is an add-in release of zero seconds, and shutter_OFF only
			// returns true.
			if (pForm.is_Addin())
				return extshutter_ON(0);
			else
				return pForm.ctrl.send("RELEASE ON", 0);
		}

		private bool shutter_ON(int expose)
		{
			if (pForm.S.ControlLog) shutter_LOG("Shutter OPEN");
			if (pForm.is_Addin())
				return extshutter_ON(expose);
			else
				return pForm.ctrl.send("RELEASE ON", 0);
		}

		private bool shutter_OFF()
		{
			if (pForm.S.ControlLog) shutter_LOG("Shutter CLOSE");
			if (pForm.is_Addin())
				return true;
			else
				return pForm.ctrl.send("RELEASE OFF", 0);
		}

		/// <summary>
		/// Connects the add-in if needed, then releases. connect is set and read back; on failure a
		/// fresh wrapper is polled six times at 100 ms before a message and false. Release is
		/// retried with a fresh wrapper every 100 ms until it succeeds or expose + 30 seconds pass.
		/// An exception shows a message and gives false.
		/// </summary>
		private bool extshutter_ON(int expose)
		{
			if (!pForm.is_Addin()) return false;

			bool result = false;
			if (CurS.releaseAddin != "" && expose >= 0)
			{
				string path = Setting.addin_path() + @"\" + CurS.releaseAddin;
				try
				{
					if (!aREL.connect)
					{
						aREL.path = path;
						aREL.connect = true;
						if (!aREL.connect)
						{
							aREL.dispose();
							aREL = new b_SGR.actualrelease("a-SGR", true);
							aREL.path = path;
							aREL.connect = true;
							int j = 5;
							while (!aREL.connect && j-- >= 0) Thread.Sleep(100);
							if (!aREL.connect)
							{
								MessageBox.Show(pForm.LC.get_massage("アドインよりの撮影が出来ません。")
									, pForm.LC.get_massage("撮　影"));
								return false;
							}
						}
					}
					// E.g. expose 60 allows retries for 90 s.
					int dt = (expose + 30) * 1000 + Environment.TickCount;
					do
					{
						result = aREL.release(expose);
						if (result) break;
						Thread.Sleep(100);
						aREL.dispose();
						aREL = new b_SGR.actualrelease("a-SGR", true);
						aREL.path = path;
						aREL.connect = true;
					} while (dt > Environment.TickCount);

					// Recorded whether or not a retry succeeded.
					old_path = path;
				}
				catch
				{
					MessageBox.Show(pForm.LC.get_massage("アドインよりの撮影が出来ません。")
						, pForm.LC.get_massage("撮　影"));
				}
			}
			return result;
		}
	}
}
