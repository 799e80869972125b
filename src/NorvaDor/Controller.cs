using System;
using System.Collections;
using System.Threading;

namespace NorvaDor
{
	/// <summary>
	/// Sends named commands through the port, one channel a command, and writes each with its
	/// result to the open command monitor. Values are milliseconds.
	/// </summary>
	public class Controller
	{
		private static Hashtable table = new Hashtable() {
			{ "E", (byte)0x45 }, { "W", (byte)0x57 }, { "N", (byte)0x4E }, { "S", (byte)0x53 },
			{ "SLEW G", (byte)0x10 }, { "RELEASE ON", (byte)0x72 }, { "RELEASE OFF", (byte)0x73 },
			{ "TEMP", (byte)0x74 } };
		private main pForm;
		private GenericPort port;

		public Controller(main form, GenericPort port)
		{
			pForm = form;
			this.port = port;
		}

		/// <summary>
		/// True when the reply code is 0x00.
		/// </summary>
		public bool send(string command, int value)
		{
			return send_command(command, value).control == 0x00;
		}

		public COM_buffer send_command(string command, int value)
		{
			COM_buffer reply;
			object pipe = port.alocate_pipe();
			if (pipe == null)
			{
				reply = new COM_buffer(0xFD);
			}
			else
			{
				ManualResetEvent wakeme = new ManualResetEvent(false);
				COM_buffer order = new COM_buffer((byte)table[command]);
				order.interval = (uint)value | 0x80000000;
				port.Set_command(pipe, order);
				reply = port.start(pipe, wakeme) ? port.Get_response(pipe) : new COM_buffer(0xFC);
				port.release_pipe(pipe);
				wakeme.Close();
			}
			CmdMon mon = pForm.cmdmon;
			if (mon != null && !mon.IsDisposed)
			{
				mon.ADD(command + " " + value + " : "
					+ ((reply.control == 0x00) ? "OK" : GenericPort.error_message(reply.control)));
			}
			return reply;
		}
	}
}
