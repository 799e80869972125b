// Stand-in for the USB serial port class, which is not here (Mono's SerialPort cannot serve: see
// the README). The simulated guide controller (Device.GuideController) answers on COM3; any other
// port name throws IOException on Open. Commands are [code, value hi, value lo, 0x0D]; replies are
// 4-byte frames ending 0x0D: ACK [0x06, hardware revision, software revision, 0x0D], NAK [0x15,
// error, 0x15, 0x0D], or the temperature as two frames [0x74, c1, c2, 0x0D][0x74, c3, c4, 0x0D].
// A timed code is answered when its time is over. DataReceived is raised from the port's own
// thread, one event at a time; the port is never lost, so USBPortMissing is never raised.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace Serial
{
	public class USBSerialPort
	{
		public delegate void PortMissing();

		private const string controller_port = "COM3";

		private string name = "COM1";
		private bool open;
		private List<byte> input = new List<byte>();
		private List<byte> output = new List<byte>();
		private object raising = new object();

		public int BaudRate;
		public Parity Parity;
		public int DataBits;
		public StopBits StopBits;
		public int WriteTimeout;
		public int ReadTimeout;
		public bool DiscardNull;
		public bool DtrEnable;
		public bool RtsEnable;
		public Handshake Handshake;
		public Encoding Encoding;

		public event SerialDataReceivedEventHandler DataReceived;
		public event SerialErrorReceivedEventHandler ErrorReceived;
		public event PortMissing USBPortMissing;

		public string PortName
		{
			get { return name; }
			set { name = value; }
		}

		public bool IsOpen
		{
			get { return open; }
		}

		public int BytesToRead
		{
			get { lock (input) { return input.Count; } }
		}

		public void Open()
		{
			if (name != controller_port)
			{
				throw new IOException("The port '" + name + "' does not exist.");
			}
			open = true;
		}

		public void Close()
		{
			open = false;
			DiscardInBuffer();
			DiscardOutBuffer();
		}

		public void Dispose()
		{
			Close();
		}

		public int Read(byte[] buffer, int offset, int count)
		{
			lock (input)
			{
				count = Math.Min(count, input.Count);
				input.CopyTo(0, buffer, offset, count);
				input.RemoveRange(0, count);
				return count;
			}
		}

		public void DiscardInBuffer()
		{
			lock (input) { input.Clear(); }
		}

		public void DiscardOutBuffer()
		{
			lock (output) { output.Clear(); }
		}

		/// <summary>
		/// Sends the bytes to the controller, which answers each whole command frame.
		/// </summary>
		public void Write(byte[] buffer, int offset, int count)
		{
			if (!open)
			{
				throw new InvalidOperationException("The port is closed.");
			}
			lock (output)
			{
				for (int i = 0; i < count; i++)
				{
					output.Add(buffer[offset + i]);
					if (output.Count == 4)
					{
						if (output[3] == 0x0D)
						{
							command(output.ToArray());
							output.Clear();
						}
						else
						{
							output.RemoveAt(0);
						}
					}
				}
			}
		}

		private void command(byte[] frame)
		{
			byte[] payload;
			int duration;
			byte result = Device.GuideController.answer(frame[0], (frame[1] << 8) | frame[2], out payload, out duration);
			byte[] reply;
			if (result != 0x00)
			{
				reply = new byte[] { 0x15, result, 0x15, 0x0D };
			}
			else if (frame[0] == 0x74)
			{
				reply = new byte[] { 0x74, payload[0], payload[1], 0x0D, 0x74, payload[2], payload[3], 0x0D };
			}
			else
			{
				reply = new byte[] { 0x06, Device.GuideController.HardRevision, Device.GuideController.SoftRevision, 0x0D };
			}
			Thread line = new Thread(delegate()
			{
				if (duration > 0)
				{
					Thread.Sleep(duration);
				}
				lock (raising)
				{
					if (!open)
					{
						return;
					}
					lock (input)
					{
						foreach (byte b in reply)
						{
							if (!DiscardNull || b != 0x00)
							{
								input.Add(b);
							}
						}
					}
					if (DataReceived != null)
					{
						// The event data's constructor is not public; the receiver does not read it.
						DataReceived(this, null);
					}
				}
			});
			line.IsBackground = true;
			line.Start();
		}
	}
}
