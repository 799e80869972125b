/*
 * Allows one running instance: a second one finds the named mutex held, shows a beep message box
 * and returns. Otherwise it runs the main form, and on an exception disposes it and exits.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace NorvaDor
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Mutex m = new Mutex(false, Language.get_string("α-SGRⅢ"));
			if (!m.WaitOne(0, false))
			{
				MSGBOX.Show(Language.get_string("二重起動は禁止されています。")
					, Language.get_string("α-SGRⅢ"), MSGBOX.voice_and_sound(MSGBOX.BeepType.SimpleBeep, ""), null);
				return;
			}
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			main f = new main();
			try
			{
				if (f != null) Application.Run(f);
				else
				{
					Application.ExitThread();
					Application.Exit();
				}
			}
			catch
			{
				f.Dispose();
				Application.ExitThread();
				Application.Exit();
			}
			// Keeps the mutex referenced until Run returns, so it is not collected during the run.
			GC.KeepAlive(m);
		}
	}
}
