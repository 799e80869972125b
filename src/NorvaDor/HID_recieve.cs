using System;

namespace NorvaDor
{
	/// <summary>
	/// Receiver shared by the HID channels. A report is [code, seq hi, seq lo, result, n, payload];
	/// the channel waiting for seq gets the result and payload.
	/// </summary>
	public class HID_recieve
	{
		private Waittinglist waittinglist = new Waittinglist();
		private USB_HID_port.SpecifiedDevice dev;
		private byte HardR, SoftR;

		public USB_HID_port.SpecifiedDevice device
		{
			get { return dev; }
			set { dev = value; }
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

		public Waittinglist getwaittinglist
		{
			get { return waittinglist; }
		}

		public void data_alival(USB_HID_port.DataRecievedEventArgs args)
		{
			byte[] data = args.data;
			waittinglist_value waiter = waittinglist.take((ushort)((data[1] << 8) | data[2]));
			if (waiter == null)
			{
				return;
			}
			byte[] payload = new byte[data[4]];
			Array.Copy(data, 5, payload, 0, payload.Length);
			waiter.pipe.set_response = new COM_buffer(data[3], payload);
			waiter.pipe.unlock();
		}

		public void Dispose()
		{
			waittinglist.Dispose();
		}
	}
}
