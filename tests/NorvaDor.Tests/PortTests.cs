/*
 * Opens each kind of port GenericPort offers (HID, serial and the telescope bridge) and checks
 * handshake revisions, temperature, timed slews, refusals and closing. Most checks go through
 * Controller.send and send_command. Two tests work one level lower, on the HID pipe and on
 * GenericPort's own pipe calls.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using NorvaDor;
using USB_HID_port;
using Xunit;

namespace NorvaDor.Tests
{
	public class PortTests
	{
		private static double temperature(COM_buffer reply)
		{
			Assert.Equal(0x00, reply.control);
			// The reading starts at 20.0 and falls 1 degree every 10 minutes of process time, so
			// the range −10 to 20 holds for 300 minutes.
			return double.Parse(Encoding.ASCII.GetString(reply.buffer), CultureInfo.InvariantCulture);
		}

		[Fact]
		public void HID_handshake_temperature_and_slew_that_waits_for_its_end()
		{
			main f = Rig.connected();
			try
			{
				Assert.Equal(1, f.port.HardRevision);
				Assert.Equal(2, f.port.SoftRevision);
				Assert.InRange(temperature(f.ctrl.send_command("TEMP", 0)), -10.0, 20.0);
				Stopwatch sw = Stopwatch.StartNew();
				// A timed code is reported again only when its time is over, so a 300 ms slew
				// cannot return sooner.
				Assert.True(f.ctrl.send("SLEW G", 300));
				Assert.True(sw.ElapsedMilliseconds >= 300);
				Assert.Contains("SLEW G 300 : OK", Rig.monitor(f));

				Assert.True(f.port.close_port());
				Assert.Equal("", f.port.DevicePath);
				Assert.False(f.ctrl.send("TEMP", 0));
				Assert.Contains("TEMP 0 : Port not Open", Rig.monitor(f));
			}
			finally
			{
				f.Dispose();
			}
		}

		[Fact]
		public void HID_path_of_no_controller_does_not_open()
		{
			main f = new main();
			try
			{
				Assert.False(f.port.open_port(@"\\?\hid#vid_0000&pid_0000#other"));
				Assert.False(f.port.isOpen);
			}
			finally
			{
				f.Dispose();
			}
		}

		[Fact]
		public void HID_wait_with_no_reply_gives_response_timeout()
		{
			UsbHidPort hid = new UsbHidPort();
			hid.VendorId = 0x20E1;
			hid.ProductId = 0x0011;
			// Once vendor 0x20E1 and product 0x0011 are set, the match list holds the controller's
			// one path, and CheckMatchedDevicePresent opens it.
			hid.DevicePath = (string)hid.getMatchedDevices()[0];
			Assert.True(hid.CheckMatchedDevicePresent());
			HID_recieve reciever = new HID_recieve();
			reciever.device = hid.SpecifiedDevice;
			// Unplugged: what is sent gets no reply.
			hid.remove_specified_device();
			HIDcomminucator pipe = new HIDcomminucator(reciever, new object(), new Settings(), 1);
			try
			{
				pipe.set_command = new COM_buffer(0x74);
				Assert.True(pipe.start(new ManualResetEvent(false)));
				// The closed device makes SendData return without any report, so the wait ends
				// with 0x83.
				Assert.Equal(0x83, pipe.get_response.control);
			}
			finally
			{
				pipe.Dispose();
				reciever.Dispose();
			}
		}

		[Fact]
		public void Serial_handshake_on_COM3_temperature_in_two_frames_and_refusal()
		{
			main f = new main();
			Settings s = new Settings();
			s.TS_ST_mode = 1;
			GenericPort port = new GenericPort((int)GenericPort.Which.COM, s, 1);
			try
			{
				ArrayList ports = port.get_ports(16);
				// Only COM3 opens, so it is the one port listed.
				Assert.Equal(new object[] { "COM3" }, ports.ToArray());
				Assert.True(port.open_port("COM3"));
				Assert.Equal(1, port.HardRevision);
				Assert.Equal(2, port.SoftRevision);
				Controller ctrl = new Controller(f, port);
				Assert.InRange(temperature(ctrl.send_command("TEMP", 0)), -10.0, 20.0);
				// The temperature is asked for twice, so a reply left partly read would spoil the
				// second reading.
				Assert.InRange(temperature(ctrl.send_command("TEMP", 0)), -10.0, 20.0);
				Assert.True(ctrl.send("SLEW G", 200));

				object pipe = port.alocate_pipe();
				// 0x7F is not a code the controller knows, so it answers with a NAK frame carrying
				// error 0x84.
				port.Set_command(pipe, new COM_buffer(0x7F));
				Assert.True(port.start(pipe, new ManualResetEvent(false)));
				Assert.Equal(0x84, port.Get_response(pipe).control);
				port.release_pipe(pipe);
				Assert.True(port.close_port());
				Assert.False(port.isOpen);
			}
			finally
			{
				port.Dispose();
				f.Dispose();
			}
		}

		[Fact]
		public void Bridge_pulse_guides_and_refuses_what_a_mount_cannot_do()
		{
			main f = new main();
			Settings s = new Settings();
			s.COMport = "Telescope.Simulator";
			GenericPort port = new GenericPort((int)GenericPort.Which.ASCOM, s, 1);
			try
			{
				// Each open hands its channel back, so a fifth open still finds one of the four.
				for (int i = 0; i < 5; i++) Assert.True(port.open_port((string)port.get_ports(16)[0]));
				Assert.Equal("Telescope.Simulator", port.DevicePath);
				Controller ctrl = new Controller(f, port);
				Assert.True(ctrl.send("N", 0));
				Stopwatch sw = Stopwatch.StartNew();
				Assert.True(ctrl.send("SLEW G", 200));
				// PulseGuide sleeps for the length of the pulse, so the slew takes at least 200
				// ms. TEMP is refused with 0x84.
				Assert.True(sw.ElapsedMilliseconds >= 200);
				Assert.Equal(0x84, ctrl.send_command("TEMP", 0).control);
				Assert.True(port.close_port());
			}
			finally
			{
				port.Dispose();
				f.Dispose();
			}
		}

		[Fact]
		public void Bridge_without_a_port_setting_finds_no_port()
		{
			GenericPort port = new GenericPort((int)GenericPort.Which.ASCOM, new Settings(), 1);
			try
			{
				// An empty port setting lists no telescope, and opening an empty name fails.
				Assert.Empty(port.get_ports(16));
				Assert.False(port.open_port(""));
			}
			finally
			{
				port.Dispose();
			}
		}
	}
}
