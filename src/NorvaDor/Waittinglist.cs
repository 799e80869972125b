using System;
using System.Collections;
using System.Threading;

namespace NorvaDor
{
	public class waittinglist_value
	{
		public byte control;
		public int lifetime;
		public bool first = true;
		private HIDcomminucator owner;

		public waittinglist_value(int lifetime, HIDcomminucator pipe)
		{
			this.lifetime = lifetime;
			owner = pipe;
		}

		public HIDcomminucator pipe
		{
			get { return owner; }
		}
	}

	/// <summary>
	/// Channels waiting for a HID reply, by sequence number. An entry past its lifetime is removed
	/// and its channel gets 0x83.
	/// </summary>
	public class Waittinglist
	{
		private Hashtable list = new Hashtable();
		private int sequence;
		private bool Alive = true;
		private Thread TH;

		public Waittinglist()
		{
			TH = new Thread(new ThreadStart(expire));
			TH.IsBackground = true;
			TH.Start();
		}

		public void Dispose()
		{
			Alive = false;
		}

		public ushort get_sequence
		{
			get { return (ushort)Interlocked.Increment(ref sequence); }
		}

		public bool ADD(ushort seq, waittinglist_value value)
		{
			lock (list)
			{
				if (list.ContainsKey(seq))
				{
					return false;
				}
				list.Add(seq, value);
				return true;
			}
		}

		/// <summary>
		/// Takes out the entry of seq, or null when nobody waits for it.
		/// </summary>
		public waittinglist_value take(ushort seq)
		{
			lock (list)
			{
				waittinglist_value v = (waittinglist_value)list[seq];
				list.Remove(seq);
				return v;
			}
		}

		private void expire()
		{
			while (Alive)
			{
				Thread.Sleep(20);
				ArrayList expired = new ArrayList();
				lock (list)
				{
					foreach (DictionaryEntry e in list)
					{
						if (Environment.TickCount - ((waittinglist_value)e.Value).lifetime > 0)
						{
							expired.Add(e.Key);
						}
					}
					foreach (ushort seq in expired)
					{
						waittinglist_value v = (waittinglist_value)list[seq];
						list.Remove(seq);
						v.pipe.set_response = new COM_buffer(0x83);
						v.pipe.unlock();
					}
				}
			}
		}
	}
}
