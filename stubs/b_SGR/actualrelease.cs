// Stand-in for the camera release add-in loader, which is not here: it would load the add-in at
// path and have it fire the camera. Here it connects only when the add-in file exists, and a
// release succeeds while it is connected.
using System;
using System.IO;

namespace b_SGR
{
	public class actualrelease
	{
		private string file = "";
		private bool connected;

		public actualrelease(string name, bool retry)
		{
		}

		public string path
		{
			get { return file; }
			set { file = value; }
		}

		public bool connect
		{
			get { return connected; }
			set { connected = value && File.Exists(file); }
		}

		public bool release(int expose)
		{
			return connected;
		}

		public void dispose()
		{
			connected = false;
		}
	}
}
