using System;
using System.Collections;
using System.Threading;
using System.Windows.Forms;
using NorvaDor;
using Xunit;

// The forms, the stand-in devices and the settings file are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorvaDor.Tests
{
	internal static class Rig
	{
		/// <summary>
		/// The main window with its port opened on the first controller found, as its connect
		/// button does, and its command monitor.
		/// </summary>
		public static main connected()
		{
			main f = new main();
			ArrayList ports = f.port.get_ports(16);
			Assert.True(f.port.open_port((string)ports[0]));
			f.cmdmon = new CmdMon(f);
			return f;
		}

		public static string monitor(main f)
		{
			return f.cmdmon.Controls["textBox1"].Text;
		}

		/// <summary>
		/// Closes the first message box with this caption; the returned flag tells it was seen.
		/// </summary>
		public static ManualResetEvent answer(string caption)
		{
			ManualResetEvent seen = new ManualResetEvent(false);
			Thread t = new Thread(delegate()
			{
				for (int i = 0; i < 200 && !seen.WaitOne(50); i++)
				{
					Form[] forms = new Form[Application.OpenForms.Count];
					((ICollection)Application.OpenForms).CopyTo(forms, 0);
					foreach (Form box in forms)
					{
						if (box != null && box.Text == caption)
						{
							seen.Set();
							box.BeginInvoke(new MethodInvoker(box.Close));
						}
					}
				}
			});
			t.IsBackground = true;
			t.Start();
			return seen;
		}
	}
}
