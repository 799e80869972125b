using System;

namespace NorvaDor
{
	/// <summary>
	/// One command or reply: control is the command or result code, buffer the payload, interval
	/// the time of a timed command (bit 31 set: milliseconds, else time units).
	/// </summary>
	public class COM_buffer
	{
		public byte control;
		public byte[] buffer = new byte[0];
		public uint interval;

		public COM_buffer()
		{
		}

		public COM_buffer(byte control)
		{
			this.control = control;
		}

		public COM_buffer(byte control, byte[] buffer)
		{
			this.control = control;
			this.buffer = buffer;
		}
	}
}
