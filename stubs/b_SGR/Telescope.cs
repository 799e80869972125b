// Stand-in for the telescope bridge, which is not here: it would load the bridge add-in and drive
// the mount named by id. Here the mount is simulated: a telescope exists when an id is set, it
// connects when asked, is never parked, and a pulse guide takes its time.
using System;
using System.Threading;

namespace b_SGR
{
	public class Telescope
	{
		private string id;
		private bool connected;

		public Telescope(string bridge, string id)
		{
			this.id = id;
		}

		public bool has_telescope
		{
			get { return id != ""; }
		}

		public bool Connected
		{
			get { return connected; }
			set { connected = value && has_telescope; }
		}

		public bool AtPark
		{
			get { return false; }
		}

		/// <summary>
		/// direction: 0 north, 1 south, 2 east, 3 west; duration in milliseconds.
		/// </summary>
		public void PulseGuide(int direction, int duration)
		{
			if (!connected)
			{
				throw new InvalidOperationException("Not connected to " + id);
			}
			Thread.Sleep(duration);
		}
	}
}
