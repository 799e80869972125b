using System;
using System.Threading;

namespace NorvaDor
{
	/// <summary>
	/// Bridge channel: the guide commands become pulse guides of the telescope. A direction
	/// command is remembered for the next slew; commands the mount has no use for give 0x84.
	/// </summary>
	public class ASCOMcomminucator
	{
		private object sendlock;
		private b_SGR.Telescope telescope;
		private int timeunit;
		private bool inUse;
		private bool threadlock_flag;
		/// <summary>
		/// Shared by the channels, as a controller keeps the direction for its next slew.
		/// </summary>
		private static int direction;
		private COM_buffer ibuf = new COM_buffer();
		private COM_buffer obuf = new COM_buffer();

		public ASCOMcomminucator(b_SGR.Telescope telescope, object Lock, Settings S, int timeunit)
		{
			this.telescope = telescope;
			this.sendlock = Lock;
			this.timeunit = timeunit;
		}

		public void Dispose()
		{
		}

		public bool alocate
		{
			get { return inUse; }
			set { inUse = value; }
		}

		public COM_buffer set_command
		{
			set { obuf = value; }
		}

		public COM_buffer set_response
		{
			set { ibuf = value; }
		}

		public COM_buffer get_response
		{
			get { return ibuf; }
		}

		public bool busy
		{
			get { return threadlock_flag; }
		}

		public void unlock()
		{
		}

		public bool start(ManualResetEvent wakeme)
		{
			if (threadlock_flag)
			{
				return false;
			}
			threadlock_flag = true;
			wakeme.Reset();
			try
			{
				byte result = 0x00;
				switch (obuf.control)
				{
					case 0x00:
						result = (byte)(telescope.Connected ? 0x00 : 0xFC);
						break;
					case 0x04:
						break;
					case 0x4E:		// N
						direction = 0;
						break;
					case 0x53:		// S
						direction = 1;
						break;
					case 0x45:		// E
						direction = 2;
						break;
					case 0x57:		// W
						direction = 3;
						break;
					case 0x10:		// slew G
						int ms = ((obuf.interval & 0x80000000) != 0)
							? (int)(obuf.interval & 0x7FFFFFFF) : (int)(obuf.interval * timeunit);
						lock (sendlock)
						{
							telescope.PulseGuide(direction, ms);
						}
						break;
					default:
						result = 0x84;
						break;
				}
				set_response = new COM_buffer(result);
			}
			finally
			{
				threadlock_flag = false;
				wakeme.Set();
			}
			return true;
		}
	}
}
