/*
 * Shows a read-only log window that stamps each added message with the time of day. ADD can be
 * called from any thread: off the UI thread it re-enters itself through Invoke, so the append and
 * scroll always run on the thread that owns the text box. The constructor translates the caption
 * through the owner's language table and may shrink the form. The window position is restored from
 * the owner's current settings on Load and written back on FormClosing.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace NorvaDor
{
	public class CmdMon : System.Windows.Forms.Form
	{
		private main pForm;
		private IContainer components;
		private TextBox textBox1;

		public CmdMon(main form)
		{
			InitializeComponent();
			pForm = form;
			// Text still holds the designer caption here, so this must come after
			// InitializeComponent.
			this.Text = pForm.LC.get_massage(this.Text);
			if (form.S.current.shrink) Shrink.do_it(this);
		}
		private delegate void ADDCallback(string msg);
		internal void ADD(string msg)
		{
			if (textBox1.InvokeRequired)
			{
				this.Invoke(new ADDCallback(this.ADD), new object[] { msg });
			}
			else
			{
				// With the text box scrolled to the caret after each append, the newest line stays
				// in view.
				textBox1.AppendText(DateTime.Now.ToString("HH:mm:ss.fff") + ":" + msg + "\r\n");
				textBox1.ScrollToCaret();
			}
		}
		private void CmdMon_Resize(object sender, System.EventArgs e)
		{
			textBox1.Width = this.ClientSize.Width;
			textBox1.Height = this.ClientSize.Height;
			textBox1.ScrollToCaret();
		}

		private void CmdMon_Load(object sender, EventArgs e)
		{
			Location = pForm.S.current.Location_cmdmon;
		}

		private void CmdMon_FormClosing(object sender, FormClosingEventArgs e)
		{
			pForm.S.current.Location_cmdmon = Location;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			ComponentResourceManager resources = new ComponentResourceManager(typeof(CmdMon));
			this.textBox1 = new TextBox();
			this.SuspendLayout();
			this.textBox1.BackColor = SystemColors.Info;
			this.textBox1.Dock = DockStyle.Fill;
			this.textBox1.Location = new Point(0, 0);
			this.textBox1.MaxLength = 327670;
			this.textBox1.Multiline = true;
			this.textBox1.Name = "textBox1";
			this.textBox1.ReadOnly = true;
			this.textBox1.ScrollBars = ScrollBars.Vertical;
			this.textBox1.Size = new Size(292, 402);
			this.textBox1.TabIndex = 1;
			this.AutoScaleDimensions = new SizeF(6F, 12F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(292, 402);
			this.Controls.Add(this.textBox1);
			this.Icon = (Icon)resources.GetObject("$this.Icon");
			this.MaximizeBox = false;
			this.Name = "CmdMon";
			this.Text = "コマンドモニタ";
			this.Load += new EventHandler(this.CmdMon_Load);
			this.FormClosing += new FormClosingEventHandler(this.CmdMon_FormClosing);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
