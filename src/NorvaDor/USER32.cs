using System;
using System.Runtime.InteropServices;

namespace NorvaDor
{
	/// <summary>
	/// Windows only: turns the monitor off and on.
	/// </summary>
	public class USER32
	{
		private const int WM_SYSCOMMAND = 0x0112;
		private const int SC_MONITORPOWER = 0xF170;

		[DllImport("user32.dll")]
		private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

		public static void monitor(IntPtr hWnd, bool on)
		{
			SendMessage(hWnd, WM_SYSCOMMAND, (IntPtr)SC_MONITORPOWER, (IntPtr)(on ? -1 : 2));
		}
	}
}
