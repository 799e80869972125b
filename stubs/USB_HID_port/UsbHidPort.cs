// Stand-in for the rest of the Windows USB HID library, which is not here: the members GenericPort
// calls, with one simulated guide controller (Device.GuideController) at one device path, vendor
// 0x20E1, product 0x0011. Opening another path throws HIDDeviceException. Replies come on another
// thread through OnDataRecieved, as the library raises them. No device comes or goes, so the
// arrival and removal events are never raised.
using System;
using System.Collections;
using System.Threading;
using System.Windows.Forms;

namespace USB_HID_port
{
	public class DataRecievedEventArgs : EventArgs
	{
		public readonly byte[] data;

		public DataRecievedEventArgs(byte[] data)
		{
			this.data = data;
		}
	}

	public class DataSendEventArgs : EventArgs
	{
		public readonly byte[] data;

		public DataSendEventArgs(byte[] data)
		{
			this.data = data;
		}
	}

	public delegate void DataRecievedEventHandler(object sender, DataRecievedEventArgs args);
	public delegate void DataSendEventHandler(object sender, DataSendEventArgs args);

	/// <summary>
	/// An opened device. A request is [code, seq hi, seq lo] or, for a timed code, [code, seq hi,
	/// seq lo, ms as 4 bytes big-endian]; each report is [code, seq hi, seq lo, result, n, payload],
	/// and a timed code gets a second report when its time is over.
	/// </summary>
	public class SpecifiedDevice
	{
		private UsbHidPort port;

		internal SpecifiedDevice(UsbHidPort port)
		{
			this.port = port;
		}

		internal void Close()
		{
			port = null;
		}

		public void SendData(byte[] data)
		{
			UsbHidPort p = port;
			if (p == null)
			{
				return;
			}
			p.sent(data);
			int value = (data.Length >= 7) ? (data[3] << 24) | (data[4] << 16) | (data[5] << 8) | data[6] : 0;
			byte[] payload;
			int duration;
			byte result = Device.GuideController.answer(data[0], value, out payload, out duration);
			byte[] report = new byte[5 + payload.Length];
			report[0] = data[0];
			report[1] = data[1];
			report[2] = data[2];
			report[3] = result;
			report[4] = (byte)payload.Length;
			Array.Copy(payload, 0, report, 5, payload.Length);
			Thread reply = new Thread(delegate()
			{
				p.recieved(report);
				if (duration >= 0)
				{
					Thread.Sleep(duration);
					p.recieved(new byte[] { data[0], data[1], data[2], 0x00, 0 });
				}
			});
			reply.IsBackground = true;
			reply.Start();
		}
	}

	public class UsbHidPort
	{
		private const string controller_path = @"\\?\hid#vid_20e1&pid_0011#guide-controller";
		private const int controller_vendor = 0x20E1;
		private const int controller_product = 0x0011;

		private int vendor, product;
		private string path = "";
		private SpecifiedDevice device;

		public event EventHandler OnSpecifiedDeviceArrived;
		public event EventHandler OnSpecifiedDeviceRemoved;
		public event EventHandler OnDeviceloosed;
		public event DataSendEventHandler OnDataSend;
		public event DataRecievedEventHandler OnDataRecieved;

		public int VendorId
		{
			get { return vendor; }
			set { vendor = value; }
		}

		public int ProductId
		{
			get { return product; }
			set { product = value; }
		}

		public string DevicePath
		{
			get { return path; }
			set { path = value; }
		}

		public SpecifiedDevice SpecifiedDevice
		{
			get { return device; }
		}

		/// <summary>
		/// Paths of the devices with the set vendor and product.
		/// </summary>
		public ArrayList getMatchedDevices()
		{
			ArrayList al = new ArrayList();
			if (vendor == controller_vendor && product == controller_product)
			{
				al.Add(controller_path);
			}
			return al;
		}

		/// <summary>
		/// Opens the device at DevicePath when it has the set vendor and product.
		/// </summary>
		public bool CheckMatchedDevicePresent()
		{
			if (path != controller_path)
			{
				throw HIDDeviceException.GenerateError("Failed to open device " + path);
			}
			if (vendor != controller_vendor || product != controller_product)
			{
				return false;
			}
			if (device == null)
			{
				device = new SpecifiedDevice(this);
			}
			return true;
		}

		public void remove_specified_device()
		{
			if (device != null)
			{
				device.Close();
				device = null;
			}
		}

		public void RegisterHandle(IntPtr handle)
		{
		}

		public void ParseMessages(ref Message m)
		{
		}

		public void Dispose()
		{
			remove_specified_device();
		}

		internal void sent(byte[] data)
		{
			if (OnDataSend != null)
			{
				OnDataSend(this, new DataSendEventArgs(data));
			}
		}

		internal void recieved(byte[] data)
		{
			if (OnDataRecieved != null)
			{
				OnDataRecieved(this, new DataRecievedEventArgs(data));
			}
		}
	}
}
