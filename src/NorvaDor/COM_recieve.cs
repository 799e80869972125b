using System;

namespace NorvaDor
{
	public delegate void Temp_Clear();

	/// <summary>
	/// Receiver shared by the serial channels. Frames: ACK [0x06, d1, d2, 0x0D], NAK [0x15, error,
	/// 0x15, 0x0D], and the 6-byte temperature block [0x74, c1, c2, c3, c4, 0x0D].
	/// </summary>
	public class COM_recieve
	{
		public Temp_Clear temp_clear;
		private Serial.USBSerialPort dev;
		private COMcomminucator waiter;
		private byte HardR, SoftR;

		public Serial.USBSerialPort device
		{
			get { return dev; }
			set { dev = value; }
		}

		/// <summary>
		/// The channel whose command is out, or null.
		/// </summary>
		public COMcomminucator pipe
		{
			get { return waiter; }
			set { waiter = value; }
		}

		public byte HardRevision
		{
			get { return HardR; }
			set { HardR = value; }
		}

		public byte SoftRevision
		{
			get { return SoftR; }
			set { SoftR = value; }
		}

		public void data_alival(byte[] data)
		{
			COM_buffer reply = null;
			switch (data[0])
			{
				case 0x06:
					reply = new COM_buffer(0x00, new byte[] { data[1], data[2] });
					break;
				case 0x15:
					reply = new COM_buffer(data[1]);
					break;
				case 0x74:
					if (data.Length == 6)
					{
						reply = new COM_buffer(0x00, new byte[] { data[1], data[2], data[3], data[4] });
						temp_clear();
					}
					break;
			}
			COMcomminucator p = waiter;
			if (reply != null && p != null)
			{
				waiter = null;
				p.set_response = reply;
				p.unlock();
			}
		}

		public void Dispose()
		{
			waiter = null;
		}
	}
}
