// Stand-in for the guide controller hardware, which is not here. The HID and serial stand-ins both
// pass the commands they get to it. It knows the identity, the temperature (a slowly falling
// reading), the timed codes 0x10-0x60, the release and direction codes, the TS/ST mode codes 0x51
// (on) and 0x52 (off) and the quit code; any other code is refused with 0x84.
using System;
using System.Globalization;
using System.Text;

namespace Device
{
	public class GuideController
	{
		public const byte HardRevision = 1;
		public const byte SoftRevision = 2;
		private static int born = Environment.TickCount;

		/// <summary>
		/// Returns the result code and its payload; duration is the time in ms until a timed command
		/// ends, or -1 for one that ends at once.
		/// </summary>
		public static byte answer(byte code, int value, out byte[] payload, out int duration)
		{
			payload = new byte[0];
			duration = -1;
			switch (code)
			{
				case 0x00:
					payload = new byte[] { (byte)'a', (byte)'-', (byte)'S', (byte)'G', (byte)'R', HardRevision, SoftRevision };
					return 0x00;
				case 0x04:		// quit
				case 0x51:		// TS/ST mode on
				case 0x52:		// TS/ST mode off
				case 0x45:		// E
				case 0x57:		// W
				case 0x4E:		// N
				case 0x53:		// S
				case 0x72:		// release on
				case 0x73:		// release off
					return 0x00;
				case 0x74:		// temperature, 4 characters
					double t = 20.0 - (Environment.TickCount - born) / 600000.0;
					payload = Encoding.ASCII.GetBytes(t.ToString("00.0", CultureInfo.InvariantCulture));
					return 0x00;
				case 0x10:
				case 0x20:
				case 0x30:
				case 0x40:
				case 0x50:
				case 0x60:
					duration = value;
					return 0x00;
			}
			return 0x84;
		}
	}
}
