using System;
using System.Threading;

namespace NorvaDor
{
	/// <summary>
	/// Serial channel: one command at a time on the line, under the lock shared by the channels.
	/// start sends [code, value hi, value lo, 0x0D] and waits for the receiver's reply.
	/// </summary>
	public class COMcomminucator
	{
		private object sendlock;
		private COM_recieve reciever;
		private ManualResetEvent lockking = new ManualResetEvent(false);
		private bool inUse;
		private bool threadlock_flag;
		private COM_buffer ibuf = new COM_buffer();
		private COM_buffer obuf = new COM_buffer();

		public COMcomminucator(COM_recieve reciever, object Lock, Settings S)
		{
			this.reciever = reciever;
			this.sendlock = Lock;
		}

		public void Dispose()
		{
			lockking.Close();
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
			lockking.Set();
		}

		/// <summary>
		/// Timed commands (0x10 to 0x60) answer after their time, so the wait is the read timeout
		/// plus that time; no reply gives 0x83.
		/// </summary>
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
				int value = (int)(obuf.interval & 0x7FFFFFFF);
				int wait = reciever.device.ReadTimeout;
				if (obuf.control >= 0x10 && obuf.control <= 0x60 && (obuf.control & 0x0F) == 0)
				{
					wait += value;
				}
				lock (sendlock)
				{
					lockking.Reset();
					ibuf = new COM_buffer(0x83);
					reciever.pipe = this;
					reciever.device.Write(new byte[] { obuf.control, (byte)(value >> 8), (byte)value, 0x0D }, 0, 4);
					lockking.WaitOne(wait);
					reciever.pipe = null;
				}
				if (obuf.control == 0x00 && ibuf.control == 0x00)
				{
					reciever.HardRevision = ibuf.buffer[0];
					reciever.SoftRevision = ibuf.buffer[1];
				}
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
