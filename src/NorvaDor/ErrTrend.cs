/*
 * Draws the guide error trend: draw_array keeps the sample list and asks for a repaint, and
 * OnPaint copies the error samples under the list's SyncRoot lock, then scales both traces to fit
 * the client area. Time runs left to right from the first to the last kept sample. Both traces
 * share one vertical scale, the largest absolute x or y error, so their heights can be compared.
 * Closing by the user hides the form, so it can be shown again with its samples.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace NorvaDor
{
	/// <summary>
	/// Plots the X (red) and Y (blue) guide error of the samples over time. Closing only hides it.
	/// </summary>
	public class ErrTrend : Form
	{
		private ArrayList samples = new ArrayList();

		public ErrTrend(main form)
		{
			this.Text = form.LC.get_massage("エラートレンド");
			this.ClientSize = new Size(400, 200);
			this.BackColor = Color.White;
			this.DoubleBuffered = true;
			this.ShowInTaskbar = false;
			this.FormClosing += new FormClosingEventHandler(ErrTrend_FormClosing);
			if (form.S.current.shrink) Shrink.do_it(this);
		}

		public void draw_array(ArrayList errors)
		{
			// Keeps the list itself, not a copy, so samples added later appear on the next
			// repaint.
			samples = errors;
			Invalidate();
		}

		private void ErrTrend_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (e.CloseReason == CloseReason.UserClosing)
			{
				e.Cancel = true;
				Hide();
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			ArrayList errors = new ArrayList();
			// Copies under the list's lock so painting never walks the list while another thread
			// is adding to it.
			lock (samples.SyncRoot)
			{
				foreach (errorlog er in samples)
				{
					// Release marks (status 2 and 3) carry the frame number, not an error.
					if (er.status < 2) errors.Add(er);
				}
			}
			int w = ClientSize.Width, h = ClientSize.Height;
			e.Graphics.DrawLine(Pens.Gray, 0, h / 2, w, h / 2);
			// DrawLines needs at least two points; with fewer, only the zero line is drawn.
			if (errors.Count < 2) return;
			DateTime first = ((errorlog)errors[0]).pos.t;
			double span = (((errorlog)errors[errors.Count - 1]).pos.t - first).TotalSeconds;
			// Starting at 1 keeps tiny errors from filling the height and avoids dividing by zero
			// when every error is 0.
			double range = 1.0;
			foreach (errorlog er in errors)
			{
				range = Math.Max(range, Math.Max(Math.Abs(er.pos.p.x), Math.Abs(er.pos.p.y)));
			}
			PointF[] xs = new PointF[errors.Count];
			PointF[] ys = new PointF[errors.Count];
			for (int i = 0; i < errors.Count; i++)
			{
				errorlog er = (errorlog)errors[i];
				// Example: width 400, samples spanning 10 s, one at 5 s lands at 5/10*399 = 199.5.
				// With a zero span every point sits at x 0.
				float t = (float)((span > 0) ? (er.pos.t - first).TotalSeconds / span * (w - 1) : 0);
				// A positive error plots above the middle line, with a 2 pixel margin: height 200,
				// range 4, error 2 gives 100 - 2/4*98 = 51.
				xs[i] = new PointF(t, (float)(h / 2 - er.pos.p.x / range * (h / 2 - 2)));
				ys[i] = new PointF(t, (float)(h / 2 - er.pos.p.y / range * (h / 2 - 2)));
			}
			e.Graphics.DrawLines(Pens.Red, xs);
			e.Graphics.DrawLines(Pens.Blue, ys);
		}
	}
}
