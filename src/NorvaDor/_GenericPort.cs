/*
 * Wraps one of three transports, a USB HID device, a serial port or a telescope driver loaded from
 * an add-in DLL, behind a form that owns a fixed pool of four command pipes. A caller takes a pipe
 * with alocate_pipe, stores a COM_buffer with Set_command, calls start, which blocks until the
 * pipe's work is done, reads Get_response and hands the pipe back with release_pipe. open_port and
 * get_ports probe a device with command 0x00, open_port adding 0x51 when TS_ST_mode is positive,
 * and close_port sends 0x52 and 0x04 the same way. Device events are marshalled onto the form's
 * thread and fed to a receiver whose waiting list the pipes share. Each HIDcomminucator runs its
 * own worker thread that frames a request with a sequence number, registers it in that list, sends
 * it under the shared lock and waits to be unlocked.
 */
using System;
using System.Collections;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using Serial;

namespace NorvaDor
{
    /// <summary>
    /// Derives from Form so it has a window handle to give to HID.RegisterHandle and a thread to
    /// marshal device events onto; the which value picked in the constructor fixes the transport
    /// for the object's whole life, and only that transport's fields are ever non-null.
    /// </summary>
    public class GenericPort : Form
    {
        /// <summary>
        /// Send lock handed to every pipe; HIDcomminucator locks on it around SendData, so requests
        /// from the four pipes reach the device one at a time.
        /// </summary>
        static object lockking = new object();

        /// <summary>
        /// Product and vendor IDs kept as hexadecimal text and parsed with NumberStyles.HexNumber
        /// before each HID match in open_port and get_ports.
        /// </summary>
        private const string p_ID = "0011";
        private const string v_ID = "20E1";

        /// <summary>
        /// Supplies COMport for the ASCOM transport and TS_ST_mode, which decides whether open_port
        /// and close_port send the extra 0x51 and 0x52 commands.
        /// </summary>
        private Settings CurS;


        /// <summary>
        /// Passed to the HID and ASCOM pipes; HIDcomminucator multiplies a command interval by it
        /// to get milliseconds unless the interval's top bit is set.
        /// </summary>
        private int timeunit;
        /// <summary>
        /// Holds a Which value as an int; every switch dispatches on it, and any other value leaves
        /// all transports null so the members fall through to their defaults (null pipe, false,
        /// empty string, zero).
        /// </summary>
        private int which;
        /// <summary>
        /// Set by open_port, held true only for the length of a HID get_ports scan, and cleared by
        /// close_port, by HID removal and by USBPortmissing; start, Get_response and the revision
        /// properties refuse to act while it is false.
        /// </summary>
        private bool opened;
        /// <summary>
        /// True only while open_port runs, so a HID arrival event raised in the middle of a check
        /// does not call open_port again.
        /// </summary>
        private bool checking;

        private USB_HID_port.UsbHidPort HID = null;
        private HID_recieve HIDreciever = null;
        /// <summary>
        /// Four pipes sharing one receiver and one send lock; each pipe is either handed out by
        /// alocate_pipe or free, so no more than four callers hold one at a time.
        /// </summary>
        private HIDcomminucator[] HID_pipes = null;


        private Serial.USBSerialPort COM = null;
        private COM_recieve COMreciever = null;
        private COMcomminucator[] COM_pipes = null;
        /// <summary>
        /// Assembly buffer for serial replies that arrive as two four-byte frames starting with
        /// 0x74: slots 1 and 2 take the first frame's payload, slots 3 and 4 the second's, and the
        /// fixed first and last bytes frame the six-byte result. A zero in temp[1] means no first
        /// half is pending.
        /// </summary>
        private byte[] temp = new byte[6] { 0x74, 0, 0, 0, 0, 0x0D };
        /// <summary>
        /// Raw serial bytes waiting to be cut into four-byte frames; stackpointer counts the valid
        /// bytes at the front, and consumed bytes are shifted down to index 0.
        /// </summary>
        private byte[] stack = new byte[256];
        private int stackpointer;


        private b_SGR.Telescope ASCOM = null;
        private ASCOMcomminucator[] ASCOM_pipes = null;

        public enum Which { HID = 0, COM = 1, ASCOM = 2 }

        public GenericPort(int which, Settings CurS, int timeunit)
        {

            this.which = which;
            this.CurS = CurS;
            this.timeunit = timeunit;
            // Replaces the static lock with a new object; the pipes built below all capture this
            // one object, so they serialize their sends with each other.
            lockking = new object();

            // Only the selected transport and its receiver and pipes are created; the rest stay
            // null, and Dispose and the other members use those null checks and the which switch
            // to tell transports apart.
            switch (which)
            {
                case (int)Which.HID:
                    HID = new USB_HID_port.UsbHidPort();
                    HIDreciever = new HID_recieve();
                    // Every HID pipe starts its own worker thread in its constructor, so four
                    // worker threads exist from here until Dispose.
                    HID_pipes = new HIDcomminucator[4] { 
                        new HIDcomminucator(HIDreciever, lockking, CurS, timeunit),
                        new HIDcomminucator(HIDreciever, lockking, CurS, timeunit),
                        new HIDcomminucator(HIDreciever, lockking, CurS, timeunit),
                        new HIDcomminucator(HIDreciever, lockking, CurS, timeunit)};


                    // Arrival opens the device when no check is running, removal clears opened,
                    // and received reports go to HIDreciever; the send and lost handlers only
                    // marshal to the form thread.
                    HID.OnSpecifiedDeviceArrived += new EventHandler(HID_OnSpecifiedDeviceArrived);
                    HID.OnSpecifiedDeviceRemoved += new EventHandler(HID_OnSpecifiedDeviceRemoved);
                    HID.OnDataSend += new USB_HID_port.DataSendEventHandler(HID_OnDataSend);
                    HID.OnDataRecieved += new USB_HID_port.DataRecievedEventHandler(HID_OnDataRecieved);

                    HID.OnDeviceloosed += new EventHandler(HID_OnDeviceLoosed);


                    break;
                case (int)Which.COM:
                    // Serial line settings: 9600 baud, eight data bits, no parity, one stop bit,
                    // no handshake, 500 ms read and write timeouts and ASCII text encoding.
                    COM = new Serial.USBSerialPort();
                    COM.BaudRate = 9600;
                    COM.Parity = System.IO.Ports.Parity.None;
                    COM.DataBits = 8;
                    COM.StopBits = System.IO.Ports.StopBits.One;

                    COM.WriteTimeout = 500;
                    COM.ReadTimeout = 500;

                    COM.DiscardNull = true;
                    COM.DtrEnable = false;
                    COM.RtsEnable = false;
                    COM.Handshake = System.IO.Ports.Handshake.None;
                    COM.Encoding = new System.Text.ASCIIEncoding();

                    COMreciever = new COM_recieve();
                    // Lets the receiver reset the 0x74 assembly state through Clear_temp, so the
                    // next 0x74 frame is again taken as a first half.
                    COMreciever.temp_clear = new Temp_Clear(Clear_temp);
                    COM_pipes = new COMcomminucator[4] { 
                        new COMcomminucator(COMreciever, lockking, CurS), 
                        new COMcomminucator(COMreciever, lockking, CurS),
                        new COMcomminucator(COMreciever, lockking, CurS),
                        new COMcomminucator(COMreciever, lockking, CurS)};


                    // Incoming bytes are framed in COM_OnDataReceived, errors flush the output
                    // buffer, and a missing USB serial port marks the port closed.
                    COM.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(COM_OnDataReceived);
                    COM.ErrorReceived += new System.IO.Ports.SerialErrorReceivedEventHandler(COM_OnErrorReceived);
                    COM.USBPortMissing += new Serial.USBSerialPort.PortMissing(USBPortmissing);

                    break;
                case (int)Which.ASCOM:
                    // The telescope is loaded only when a port name is configured; the pipes are
                    // still built with a null telescope, and open_port, close_port and get_ports
                    // then do nothing for this transport.
                    if (CurS.COMport != "")
                    {
                        // The bridge DLL is looked up in the folder returned by
                        // Setting.addin_path.
                        string b_SGR_path = Setting.addin_path() + "\\" + "ASCOMbridge.dll";
                        ASCOM = new b_SGR.Telescope(b_SGR_path, CurS.COMport);
                    }
                    ASCOM_pipes = new ASCOMcomminucator[4] { 
                        new ASCOMcomminucator(ASCOM, lockking, CurS, timeunit),
                        new ASCOMcomminucator(ASCOM, lockking, CurS, timeunit),
                        new ASCOMcomminucator(ASCOM, lockking, CurS, timeunit),
                        new ASCOMcomminucator(ASCOM, lockking, CurS, timeunit)};
                    break;
                default:
                    break;
            }

        }
        /// <summary>
        /// Tears down receiver, then pipes, then device for each transport; only the transport
        /// chosen in the constructor has non-null fields, so the other blocks are skipped.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (HIDreciever != null)
                {
                    HIDreciever.Dispose();
                }
                if (HID_pipes != null)
                {
                    // Disposing a HID pipe wakes any caller still blocked in start with control
                    // 0x88 and stops its worker thread.
                    for (int i = 0; i < HID_pipes.Length; i++)
                    {
                        if (HID_pipes[i] != null)
                        {
                            HID_pipes[i].Dispose();
                        }
                    }
                }
                if (HID != null)
                {
                    HID.Dispose();
                }


                if (COMreciever != null)
                {
                    COMreciever.Dispose();
                }
                if (COM_pipes != null)
                {
                    for (int i = 0; i < COM_pipes.Length; i++)
                    {
                        if (COM_pipes[i] != null)
                        {
                            COM_pipes[i].Dispose();
                        }
                    }
                }
                if (COM != null)
                {
                    // Closes the serial port before disposing it.
                    COM.Close();
                    COM.Dispose();
                }

                if (ASCOM_pipes != null)
                {
                    for (int i = 0; i < ASCOM_pipes.Length; i++)
                    {
                        if (ASCOM_pipes[i] != null)
                        {
                            ASCOM_pipes[i].Dispose();
                        }
                    }
                }
                if (ASCOM != null)
                {
                    // Only a telescope that reports has_telescope is disconnected and released;
                    // otherwise the reference is left as it is.
                    if (ASCOM.has_telescope)
                    {
                        if (ASCOM.Connected)
                        {
                            ASCOM.Connected = false;
                        }
                        ASCOM = null;
                    }
                }

            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Once the window handle exists it is handed to HID; messages reaching this window are
        /// then passed to HID in WndProc.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (HID != null)
            {
                HID.RegisterHandle(this.Handle);
            }
        }
        /// <summary>
        /// Every window message is offered to HID.ParseMessages before default processing, but only
        /// in HID mode.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (HID != null)
            {
                HID.ParseMessages(ref m);
            }
            base.WndProc(ref m);        //Pass message to base class DefWndProc.
        }
        /// <summary>
        /// Formats bytes as two-digit uppercase hex, each followed by a comma; { 0x01, 0xFF } gives
        /// "01,FF," and an empty array gives an empty string.
        /// </summary>
        private String tostring(byte[] b)
        {
            String s = "";
            for (int i = 0; i < b.Length; i++)
            {
                s += b[i].ToString("X2") + ",";
            }
            return s;
        }
        /// <summary>
        /// Runs on the form's thread after marshalling; each HID report goes to
        /// HIDreciever.data_alival, and is dropped when no receiver exists.
        /// </summary>
        private void HID_OnDataRecieved(object sender, USB_HID_port.DataRecievedEventArgs args)
        {
            if (this.InvokeRequired)
            {
                //invoke the deligate flow for UI tread safe
                this.Invoke(new USB_HID_port.DataRecievedEventHandler(HID_OnDataRecieved), sender, args);
                return;
            }

            if (HIDreciever != null)
            {
                HIDreciever.data_alival(args);
            }
        }              
        private void HID_OnDataSend(object sender, USB_HID_port.DataSendEventArgs args)
        {
            if (this.InvokeRequired)
            {
                //invoke the deligate flow for UI tread safe
                this.Invoke(new USB_HID_port.DataSendEventHandler(HID_OnDataSend), sender, args);
                return;
            }
        }
        /// <summary>
        /// Opens the newly arrived device automatically unless a port is already open, no path is
        /// set, or open_port is already running its check.
        /// </summary>
        private void HID_OnSpecifiedDeviceArrived(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                //invoke the deligate flow for UI tread safe
                this.Invoke(new EventHandler(HID_OnSpecifiedDeviceArrived), sender, e);
                return;
            }

            if (!opened && HID.DevicePath != "" && !checking)
            {
                open_port(HID.DevicePath);
            }
        }
        /// <summary>
        /// Only clears opened; the device and pipes stay as they are until open_port or close_port
        /// runs.
        /// </summary>
        private void HID_OnSpecifiedDeviceRemoved(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                //invoke the deligate flow for UI tread safe
                this.Invoke(new EventHandler(HID_OnSpecifiedDeviceRemoved), sender, e);
                return;
            }

            opened = false;
        }
        /// <summary>
        /// Marshals to the form thread and does nothing else.
        /// </summary>
        private void HID_OnDeviceLoosed(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                //invoke the deligate flow for UI tread safe
                this.Invoke(new EventHandler(HID_OnDeviceLoosed), sender, e);
                return;
            }
        }

        /// <summary>
        /// Handler for the USB serial port's USBPortMissing event; like HID removal, it only clears
        /// opened.
        /// </summary>
        private void USBPortmissing()
        {
            opened = false;
        }


        /// <summary>
        /// Reads every waiting byte into stack and cuts the buffer into four-byte frames whose last
        /// byte is 0x0D. A frame starting with 0x74 is one half of a six-byte reply gathered in
        /// temp; any other frame goes to the receiver as it is. When the first four bytes do not
        /// end in 0x0D, one byte is dropped and the window slides on, e.g. 41 11 22 33 0D gives up
        /// 41 and then delivers 11 22 33 0D. Fewer than four leftover bytes wait in stack for the
        /// next event.
        /// </summary>
        private void COM_OnDataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
           
            if (this.InvokeRequired)
            {
                //invoke the deligate flow for UI tread safe
                this.Invoke(new System.IO.Ports.SerialDataReceivedEventHandler(COM_OnDataReceived), sender, e);
                return;
            }
            // One four-byte array is reused for every frame cut in this call.
            byte[] data = new byte[4];

            if (COMreciever != null)
            {
                // BytesToRead bytes are appended at stackpointer, so leftover and new bytes
                // together have to fit in the 256-byte stack.
                int byteread = COM.BytesToRead;
                COM.Read(stack, stackpointer, byteread);
                stackpointer += byteread;
              

                while (stackpointer >= 4)
                {
                    for (int i = 0; i < data.Length; i++)
                    {
                        data[i] = stack[i];
                    }

                    // A frame is accepted only when its fourth byte is 0x0D.
                    if (data[3] == 0x0D)
                    {
                        if (data[0] == 0x74)
                        {
                            // No first half pending: store this frame's two payload bytes and
                            // deliver nothing yet.
                            if (temp[1] == 0)
                            {
                                temp[1] = data[1];
                                temp[2] = data[2];
                            }
                            else
                            {
                                // Second half: complete temp and deliver all six bytes; temp[1]
                                // stays set until Clear_temp zeroes it, so a further 0x74 frame
                                // before that overwrites slots 3 and 4 and delivers again.
                                temp[3] = data[1];
                                temp[4] = data[2];

                                COMreciever.data_alival(temp);
                            }
                        }
                        else
                        {
                            COMreciever.data_alival(data);
                        }
                        // Shifts the remaining bytes down by four so the next frame starts at
                        // index 0; with 6 bytes buffered, bytes 4 and 5 move to 0 and 1 and
                        // stackpointer drops to 2.
                        for (int i = 4; i < stackpointer; i++)
                        {
                            stack[i - 4] = stack[i];
                        }
                        stackpointer -= 4;
                    }
                    else
                    {
                        // Resynchronises by discarding the first byte and retrying with the next
                        // four.
                        for (int i = 1; i < stackpointer; i++)
                        {
                            stack[i - 1] = stack[i];
                        }
                        stackpointer--;
                    }
                }
            }
            else
            {
                // With no receiver the incoming bytes are thrown away instead of being buffered.
                COM.DiscardInBuffer();
            }
        }
        /// <summary>
        /// Called through the receiver's temp_clear delegate; zeroing temp[1] marks that no first
        /// half of a 0x74 reply is pending.
        /// </summary>
        private void Clear_temp()
        {
            temp[1] = 0;
        }
        /// <summary>
        /// After a serial error the pending output in the driver's buffer is discarded; the input
        /// side is left alone.
        /// </summary>
        private void COM_OnErrorReceived(object sender, System.IO.Ports.SerialErrorReceivedEventArgs e)
        {
            if (this.InvokeRequired)
            {
                //invoke the deligate flow for UI tread safe
                this.Invoke(new System.IO.Ports.SerialErrorReceivedEventHandler(COM_OnErrorReceived), sender, e);
                return;
            }
            COM.DiscardOutBuffer();
        }

        /// <summary>
        /// Hands out the first pipe whose alocate flag is false and marks it taken, under a lock on
        /// this form so two threads cannot claim the same pipe. Returns null when all four are
        /// taken or which is not a known transport; open_port, close_port and get_ports treat null
        /// as failure.
        /// </summary>
        public object alocate_pipe()
        {
            switch (which)
            {
                case (int)Which.HID:
                    lock (this)
                    {
                        for (int i = 0; i < HID_pipes.Length; i++)
                        {
                            if (!HID_pipes[i].alocate)
                            {
                                HID_pipes[i].alocate = true;
                                return HID_pipes[i];
                            }
                        }
                    }
                    break;
                case (int)Which.COM:
                    lock (this)
                    {
                        for (int i = 0; i < COM_pipes.Length; i++)
                        {
                            if (!COM_pipes[i].alocate)
                            {
                                COM_pipes[i].alocate = true;
                                return COM_pipes[i];
                            }
                        }
                    }
                    break;
                case (int)Which.ASCOM:
                    lock (this)
                    {
                        for (int i = 0; i < ASCOM_pipes.Length; i++)
                        {
                            if (!ASCOM_pipes[i].alocate)
                            {
                                ASCOM_pipes[i].alocate = true;
                                return ASCOM_pipes[i];
                            }
                        }
                    }
                    break;
                default:
                    break;
            }
            return null;
        }
        /// <summary>
        /// Clears the alocate flag of the pool entry equal to pipe, without the lock alocate_pipe
        /// takes. A null pipe matches nothing and releases nothing; a pipe of another communicator
        /// type makes the cast throw InvalidCastException.
        /// </summary>
        public void release_pipe(object pipe)
        {
            switch (which)
            {
                case (int)Which.HID:
                    for (int i = 0; i < HID_pipes.Length; i++)
                    {
                        if (HID_pipes[i].Equals((HIDcomminucator)pipe))
                        {
                            HID_pipes[i].alocate = false;
                            break;
                        }
                    }
                    break;
                case (int)Which.COM:
                    for (int i = 0; i < COM_pipes.Length; i++)
                    {
                        if (COM_pipes[i].Equals((COMcomminucator)pipe))
                        {
                            COM_pipes[i].alocate = false;
                            break;
                        }
                    }
                    break;
                case (int)Which.ASCOM:
                    for (int i = 0; i < ASCOM_pipes.Length; i++)
                    {
                        if (ASCOM_pipes[i].Equals((ASCOMcomminucator)pipe))
                        {
                            ASCOM_pipes[i].alocate = false;
                            break;
                        }
                    }
                    break;
                default:
                    break;
            }
        }
        public bool isOpen
        {
            get
            {

                return opened;
            }
        }
        /// <summary>
        /// Zero while the port is closed and always zero for ASCOM; for HID and COM the value comes
        /// from the receiver, where a HID pipe stores it after a successful 0x00 identity check.
        /// </summary>
        public byte HardRevision
        {
            get
            {
                if (!opened)
                {
                    return 0;
                }
                switch (which)
                {
                    case (int)Which.HID:
                        return HIDreciever.HardRevision;
                    case (int)Which.COM:
                        return COMreciever.HardRevision;
                    case (int)Which.ASCOM:
                        return 0;
                    default:
                        break;
                }
                return 0;
            }
        }
        /// <summary>
        /// Same rules as HardRevision, using the second revision byte of the identity reply.
        /// </summary>
        public byte SoftRevision
        {
            get
            {
                if (!opened)
                {
                    return 0;
                }
                switch (which)
                {
                    case (int)Which.HID:
                        return HIDreciever.SoftRevision;
                    case (int)Which.COM:
                        return COMreciever.SoftRevision;
                    case (int)Which.ASCOM:
                        return 0;
                    default:
                        break;
                }
                return 0;
            }
        }
        /// <summary>
        /// Empty while closed; otherwise the HID device path, the serial port name or the
        /// configured telescope port, matching what get_ports lists for each transport.
        /// </summary>
        public string DevicePath
        {
            get
            {
                if (opened)
                {
                    switch (which)
                    {
                        case (int)Which.HID:
                            return HID.DevicePath;
                        case (int)Which.COM:
                            return COM.PortName;
                        case (int)Which.ASCOM:
                            return CurS.COMport;
                        default:
                            break;
                    }
                }
                return "";
            }
        }
        /// <summary>
        /// Stores the command in the pipe without checking opened; pipe must come from alocate_pipe
        /// on this object, since the cast to the transport's communicator type throws otherwise.
        /// </summary>
        public void Set_command(object pipe, COM_buffer value)
        {
            switch (which)
            {
                case (int)Which.HID:
                    ((HIDcomminucator)pipe).set_command = value;
                    break;
                case (int)Which.COM:
                    ((COMcomminucator)pipe).set_command = value;
                    break;
                case (int)Which.ASCOM:
                    ((ASCOMcomminucator)pipe).set_command = value;
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Returns a fresh COM_buffer instead of the pipe's response while the port is closed or
        /// which is unknown.
        /// </summary>
        public COM_buffer Get_response(object pipe)
        {
            if (!opened)
            {
                return new COM_buffer();
            }
            switch (which)
            {
                case (int)Which.HID:
                    return ((HIDcomminucator)pipe).get_response;
                case (int)Which.COM:
                    return ((COMcomminucator)pipe).get_response;
                case (int)Which.ASCOM:
                    return ((ASCOMcomminucator)pipe).get_response;
                default:
                    break;
            }
            return new COM_buffer();
        }
        /// <summary>
        /// Returns false without touching the pipe while closed. Otherwise the pipe's start runs
        /// the stored command; for HID it blocks the caller until the worker finishes, and returns
        /// false at once if the pipe is still busy.
        /// </summary>
        public bool start(object pipe, ManualResetEvent wakeme)
        {
            if (!opened)
            {
                return false;
            }
            switch (which)
            {
                case (int)Which.HID:
                    return ((HIDcomminucator)pipe).start(wakeme);
                case (int)Which.COM:
                    return ((COMcomminucator)pipe).start(wakeme);
                case (int)Which.ASCOM:
                    return ((ASCOMcomminucator)pipe).start(wakeme);
                default:
                    break;
            }
            return false;
        }
        /// <summary>
        /// An unknown transport reports true, that is, busy.
        /// </summary>
        public bool busy(object pipe)
        {
            switch (which)
            {
                case (int)Which.HID:
                    return ((HIDcomminucator)pipe).busy;
                case (int)Which.COM:
                    return ((COMcomminucator)pipe).busy;
                case (int)Which.ASCOM:
                    return ((ASCOMcomminucator)pipe).busy;
                default:
                    break;
            }
            return true;
        }
        /// <summary>
        /// Closes or forgets any current device, points the transport at devicepath and probes it
        /// with command 0x00 through a borrowed pipe; in TS_ST mode command 0x51 must also succeed.
        /// The result lands in opened and is returned. Exceptions from the device are swallowed and
        /// opened keeps whatever value it had reached, and for HID and COM the pipe is given back
        /// in finally. Runs synchronously: each start blocks until its command completes.
        /// </summary>
        public bool open_port(string devicepath)
        {
            // One event reused as the wake-up signal for every start call in this method, closed
            // before returning.
            ManualResetEvent checker = new ManualResetEvent(false);
            // opened is cleared first so a failed probe leaves the port reported as closed.
            opened = false;
            object pipe = null;
            checking = true;
            switch (which)
            {
                case (int)Which.HID:
                    if (HID != null)
                    {
                        // When the path changes, the current device is removed before the new one
                        // is matched.
                        if (HID.DevicePath != devicepath)
                        {
                            HID.remove_specified_device();
                        }
                        HID.ProductId = int.Parse(p_ID, System.Globalization.NumberStyles.HexNumber);
                        HID.VendorId = int.Parse(v_ID, System.Globalization.NumberStyles.HexNumber);
                        HID.DevicePath = devicepath;
                        try
                        {
                            // Proceeds only when a device with these IDs is present at the path.
                            if (HID.CheckMatchedDevicePresent())
                            {
                                pipe = alocate_pipe();
                                if (pipe != null)
                                {
                                    HIDcomminucator p = ((HIDcomminucator)pipe);
                                    // The receiver must point at the device before start, since
                                    // the pipe's worker sends through reciever.device and answers
                                    // 0xFF when it is null.
                                    HIDreciever.device = HID.SpecifiedDevice;
                                    p.set_command = new COM_buffer(0x00);
                                    p.start(checker);
                                    // For HID, 0x00 succeeds only when the reply carried the
                                    // identity bytes, so opened means the device identified
                                    // itself.
                                    opened = p.get_response.control == 0x00;
                                    // With TS_ST_mode above zero the device also has to accept
                                    // command 0x51; both results are combined with &=.
                                    if ((CurS.TS_ST_mode > 0) && opened)
                                    {
                                        p.set_command = new COM_buffer(0x51);
                                        p.start(checker);
                                        opened &= p.get_response.control == 0x00;

                                    }
                                }
                                else
                                {
                                    // No free pipe: the device is dropped and opened stays false.
                                    HID.remove_specified_device();
                                }
                            }
                        }
                        catch
                        {
                        }
                        finally
                        {
                            if (pipe != null)
                            {
                                this.release_pipe(pipe);
                            }
                        }
                    }
                    break;
                case (int)Which.COM:
                    if (COM != null)
                    {
                        // The serial port is closed before its name is changed, as SerialPort does
                        // not allow renaming an open port.
                        if (COM.IsOpen)
                        {
                            COM.Close();
                        }
                        COM.PortName = devicepath;
                        try
                        {
                            COM.Open();

                            if (COM.IsOpen)
                            {
                                pipe = this.alocate_pipe();
                                if (pipe != null)
                                {
                                    COMcomminucator p = ((COMcomminucator)pipe);
                                    // Binds the receiver to the serial port before the probe
                                    // command is started.
                                    COMreciever.device = COM;
                                    p.set_command = new COM_buffer(0x00);
                                    p.start(checker);
                                    opened = p.get_response.control == 0x00;
                                    if ((CurS.TS_ST_mode > 0) && opened)
                                    {
                                        p.set_command = new COM_buffer(0x51);
                                        p.start(checker);
                                        opened &= p.get_response.control == 0x00;

                                    }
                                }
                                else
                                {
                                    // No free pipe: the port is closed again and opened stays
                                    // false.
                                    COM.Close();
                                }

                            }
                        }
                        catch
                        {
                        }
                        finally
                        {
                            if (pipe != null)
                            {
                                this.release_pipe(pipe);
                            }
                        }
                    }
                    break;
                case (int)Which.ASCOM:
                    // Works only with a telescope that exists and reports has_telescope; otherwise
                    // opened stays false.
                    if (ASCOM != null && ASCOM.has_telescope)
                    {
                        // A connected telescope is disconnected first, so every open starts from a
                        // fresh connection; a failed connect is swallowed and shows up through
                        // Connected.
                        if (ASCOM.Connected)
                        {
                            ASCOM.Connected = false;
                        }
                        try
                        {
                            ASCOM.Connected = true;
                        }
                        catch
                        {
                        }
                        // Connection state decides opened; the probe below runs only on a
                        // connected telescope.
                        opened = ASCOM.Connected;
                        if (opened)
                        {
                            pipe = this.alocate_pipe();
                            if (pipe != null)
                            {
                                ASCOMcomminucator p = ((ASCOMcomminucator)pipe);
                                p.set_command = new COM_buffer(0x00);
                                p.start(checker);
                                // opened is already true at this point, so this branch can only
                                // confirm it.
                                if (p.get_response.control == 0x00)
                                {
                                    opened = true;
                                }
                                this.release_pipe(pipe);
                            }
                            else
                            {
                                // No free pipe: the telescope is disconnected and opened follows
                                // Connected, which is then false.
                                ASCOM.Connected = false;
                                opened = ASCOM.Connected;
                            }
                            if (opened)
                            {
                                // A parked telescope must be unparked by the user: the message box
                                // repeats until AtPark turns false or the connection drops, and
                                // opened then mirrors Connected.
                                if (ASCOM.AtPark)
                                {
                                    while (ASCOM.Connected && ASCOM.AtPark)
                                    {
                                        MessageBox.Show("UNPARK please.", this.Text, MessageBoxButtons.OK);
                                    }
                                    opened = ASCOM.Connected;
                                }
                                
                            }
                        }
                    }
                    break;
                default:
                    break;
            }
            // Reenables automatic opening on HID arrival and closes the event before returning.
            checking = false;
            checker.Close();
            return opened;
        }
        /// <summary>
        /// Borrows a pipe, sends 0x52 first when TS_ST_mode is positive and the port is open, then
        /// 0x04, and finally removes the HID device, closes the serial port or disconnects the
        /// telescope. Only when this succeeds is opened cleared, so a failed close leaves the port
        /// reported as open.
        /// </summary>
        public bool close_port()
        {
            ManualResetEvent checker = new ManualResetEvent(false);
            bool ok = false;
            object pipe = null;
            switch (which)
            {
                case (int)Which.HID:
                    // Needs a selected HID device path; with none, ok stays false.
                    if ((HID != null) && (HID.DevicePath != ""))
                    {
                        try
                        {
                            pipe = this.alocate_pipe();
                            if (pipe != null)
                            {
                                HIDcomminucator p = ((HIDcomminucator)pipe);
                                // Rebinds the receiver to the current device before sending the
                                // closing commands.
                                HIDreciever.device = HID.SpecifiedDevice;
                                if ((CurS.TS_ST_mode > 0) && opened)
                                {
                                    p.set_command = new COM_buffer(0x52);
                                    p.start(checker);
                                }
                                p.set_command = new COM_buffer(0x04);
                                p.start(checker);
                                // The responses to 0x52 and 0x04 are not examined; the device is
                                // removed regardless.
                                HID.remove_specified_device();
                                ok = true;
                            }
                        }
                        catch
                        {
                        }
                        finally
                        {
                            if (pipe != null)
                            {
                                this.release_pipe(pipe);
                            }
                        }
                    }
                    break;
                case (int)Which.COM:
                    if ((COM != null) && (COM.IsOpen))
                    {
                        
                        try
                        {
                            pipe = this.alocate_pipe();
                            if (pipe != null)
                            {
                                COMcomminucator p = ((COMcomminucator)pipe);
                                COMreciever.device = COM;
                                if ((CurS.TS_ST_mode > 0) && opened)
                                {
                                    p.set_command = new COM_buffer(0x52);
                                    p.start(checker);
                                }
                                p.set_command = new COM_buffer(0x04);
                                p.start(checker);
                                // The port is closed after the commands whatever their responses
                                // were.
                                COM.Close();
                                ok = true;
                            }
                        }
                        catch
                        {
                        }
                        finally
                        {
                            if (pipe != null)
                            {
                                this.release_pipe(pipe);
                            }
                        }
                    }

                    break;
                case (int)Which.ASCOM:
                    if (ASCOM != null && ASCOM.has_telescope)
                    {
                        if (ASCOM.Connected)
                        {
                            try
                            {

                                pipe = this.alocate_pipe();
                                if (pipe != null)
                                {
                                    ASCOMcomminucator p = ((ASCOMcomminucator)pipe);
                                    p.set_command = new COM_buffer(0x04);
                                    p.start(checker);
                                    ASCOM.Connected = false;
                                }
                            }
                            catch
                            {
                            }
                            finally
                            {
                                if (pipe != null)
                                {
                                    this.release_pipe(pipe);
                                }
                            }
                            // For the telescope, success is judged by Connected alone after the
                            // attempt.
                            ok = !ASCOM.Connected;
                        }
                    }
                    break;
                default:
                    break;
            }
            checker.Close();
            if (ok)
            {
                opened = false;
            }
            return ok;
        }
        /// <summary>
        /// Lists the device paths or port names that answer command 0x00, sending 0x04 to each
        /// responder afterwards. HID scans every device matching the IDs, COM tries COM1 up to
        /// COMcount, and ASCOM just returns the configured port when a telescope is loaded. Leaves
        /// opened false for HID and the serial port closed for COM, whatever their state before the
        /// call.
        /// </summary>
        public ArrayList get_ports(int count)
        {
            ArrayList devices = new ArrayList();
            ManualResetEvent checker = new ManualResetEvent(false);
            object pipe = null;
            // The same two command buffers are reused for every probed device.
            COM_buffer init = new COM_buffer(0x00);
            COM_buffer quit = new COM_buffer(0x04);

            switch (which)
            {
                case (int)Which.HID:
                    if (HID != null)
                    {
                        // opened is held true during the scan so that
                        // HID_OnSpecifiedDeviceArrived, which acts only when opened is false, does
                        // not open a device while paths are being switched.
                        opened = true;
                        HID.ProductId = int.Parse(p_ID, System.Globalization.NumberStyles.HexNumber);
                        HID.VendorId = int.Parse(v_ID, System.Globalization.NumberStyles.HexNumber);
                        pipe = this.alocate_pipe();
                        if (pipe != null)
                        {
                            HIDcomminucator com = (HIDcomminucator)pipe;
                            ArrayList al;
                            al = HID.getMatchedDevices();

                            foreach (string s in al)
                            {
                                bool open_flag = false;
                                // Each candidate path is selected in turn and removed again in
                                // finally when it was found present.
                                HID.DevicePath = s;
                                try
                                {
                                    open_flag = HID.CheckMatchedDevicePresent();
                                    if (open_flag)
                                    {
                                        HIDreciever.device = HID.SpecifiedDevice;
                                        com.set_command = init;
                                        com.start(checker);
                                        // Only devices whose identity reply passes are listed, and
                                        // each of them is sent 0x04 afterwards.
                                        if (com.get_response.control == 0x00)
                                        {
                                            devices.Add(HID.DevicePath);
                                            com.set_command = quit;
                                            com.start(checker);
                                        }
                                    }
                                }
                                catch
                                {
                                }
                                finally
                                {
                                    if (open_flag)
                                    {
                                        HID.remove_specified_device();
                                    }
                                }
                                Application.DoEvents();       //Let the GUI do some work
                            }
                            al.Clear();
                            al = null;
                        }
                        if (pipe != null)
                        {
                            this.release_pipe(pipe);
                        }
                        opened = false;
                    }
                    break;
                case (int)Which.COM:
                    if (COM != null)
                    {
                        if (COM.IsOpen)
                        {
                            COM.Close();
                        }

                        // Caps the scan at COM256, e.g. count 300 probes COM1 to COM256; a count
                        // below 1 probes nothing.
                        if (count > 256)
                        {
                            count = 256;
                        }
                        pipe = this.alocate_pipe();
                        if (pipe != null)
                        {
                            COMcomminucator com = (COMcomminucator)pipe;
                            // Each port name is opened, probed and closed again in finally, so an
                            // exception on an absent port just moves on to the next number.
                            for (int i = 1; i <= count; i++)
                            {
                                COM.PortName = "COM" + i;
                                try
                                {
                                    COM.Open();

                                    com.set_command = init;
                                    COMreciever.device = COM;
                                    com.start(checker);
                                    if (com.get_response.control == 0x00)
                                    {
                                        devices.Add(COM.PortName);
                                        com.set_command = quit;
                                        com.start(checker);
                                    }
                                }
                                catch
                                {
                                }
                                finally
                                {
                                    if (COM.IsOpen)
                                    {
                                        COM.Close();
                                    }
                                }
                                Application.DoEvents();       //Let the GUI do some work
                            }
                        }
                        if (pipe != null)
                        {
                            this.release_pipe(pipe);
                        }
                    }

                    break;
                case (int)Which.ASCOM:
                    if (ASCOM != null && ASCOM.has_telescope)
                    {
                        // No probing for the telescope: the configured port is listed whenever the
                        // driver reports has_telescope.
                        devices.Add(CurS.COMport);
                    }
                    break;
                default:
                    break;
            }
            checker.Close();
            return devices;
        }
        /// <summary>
        /// Maps a status byte, such as a response's control value, to a message in English, or in
        /// Japanese when the current thread culture name starts with "ja"; any code not listed
        /// gives an empty string. It covers values this file sets, such as 0x04 for a failed
        /// identity check, 0x05 when a sequence cannot be queued, 0x88 on pipe disposal and 0xFF
        /// with no device.
        /// </summary>
        public static String error_message(Byte code)
        {
            String text = "";
            // Substring(0, 2) needs a culture name of at least two characters.
            if (System.Threading.Thread.CurrentThread.CurrentCulture.Name.Substring(0, 2) != "ja")
            {
                switch (code)
                {
                    case 0x01:
                        text = "Transmission command error.";
                        break;
                    case 0x02:
                        text = "Transmission format error.";
                        break;
                    case 0x03:
                        text = "Transmission Timeout.";
                        break;
                    case 0x04:
                        text = "Transmission error.";
                        break;
                    case 0x05:
                        text = "Port busy.";
                        break;
                    case 0x81:
                        text = "No response.";
                        break;
                    case 0x82:
                        text = "Negative response.";
                        break;
                    case 0x83:
                        text = "Response timeout.";
                        break;
                    case 0x84:
                        text = "Invalid command.";
                        break;
                    case 0x85:
                        text = "No data response.";
                        break;
                    case 0x86:
                        text = "CRC error.";
                        break;
                    case 0x88:
                        text = "Abort.";
                        break;
                    case 0xFC:
                        text = "Port not Open";
                        break;
                    case 0xFD:
                        text = "No Pipe";
                        break;
                    case 0xFE:
                        text = "Communication error";
                        break;
                    case 0xFF:
                        text = "Port error";
                        break;
                    default:
                        break;
                }
            }
            else
            {
                switch (code)
                {
                    case 0x01:
                        text = "コマンド エラー";
                        break;
                    case 0x02:
                        text = "フォーマット エラー";
                        break;
                    case 0x03:
                        text = "タイムアウト";
                        break;
                    case 0x04:
                        text = "送信エラー";
                        break;
                    case 0x05:
                        text = "ビジー";
                        break;
                    case 0x81:
                        text = "無応答";
                        break;
                    case 0x82:
                        text = "否定応答";
                        break;
                    case 0x83:
                        text = "受信タイムアウト";
                        break;
                    case 0x84:
                        text = "コマンド拒否";
                        break;
                    case 0x85:
                        text = "データ応答なし";
                        break;
                    case 0x86:
                        text = "ＣＲＣ異常";
                        break;
                    case 0x88:
                        text = "中断";
                        break;
                    case 0xFC:
                        text = "ポート未オープン";
                        break;
                    case 0xFD:
                        text = "パイプ取得失敗";
                        break;
                    case 0xFE:
                        text = "通信失敗";
                        break;
                    case 0xFF:
                        text = "ポート異常";
                        break;
                    default:
                        break;
                }
            }
            return text;
        }


    }
    /// <summary>
    /// One command channel with a dedicated worker thread. start hands a command to the worker and
    /// blocks the caller until the worker has sent it, waited for the reply and, for timed
    /// commands, for a second completion reply, and left the result in ibuf.
    /// </summary>
    public class HIDcomminucator
    {
        /// <summary>
        /// Milliseconds added to every waiting-list lifetime: the first entry gets now plus 250 ms,
        /// the second now plus the command timeout plus 250 ms.
        /// </summary>
        private const int alph = 250;
        /// <summary>
        /// lockking is set by unlock() to end the worker's wait for a reply, threadlock wakes the
        /// worker for a new command, and parentlock is the caller's event that the worker sets when
        /// the command is done.
        /// </summary>
        private ManualResetEvent lockking, threadlock, parentlock;
        /// <summary>
        /// True while the worker is processing a command; during that time start refuses new work
        /// and busy reports true.
        /// </summary>
        private bool threadlock_flag;
        private Thread TH;
        /// <summary>
        /// Lock object shared by all pipes of one GenericPort and taken around every SendData.
        /// </summary>
        private object sendlock;

        /// <summary>
        /// The receiver's waiting list, shared by all its pipes; it supplies sequence numbers and
        /// holds the entries that tie a sequence to this pipe.
        /// </summary>
        private Waittinglist waittinglist;
        private byte HardR, SoftR;
        private bool inUse;
        private HID_recieve reciever;
        private bool Alive = true;
        private int timeunit;

        /// <summary>
        /// ibuf holds the last response and obuf the command to send next; both are replaced
        /// wholesale through the set_ properties.
        /// </summary>
        private COM_buffer ibuf = new COM_buffer();
        private COM_buffer obuf = new COM_buffer();

        private byte[] identity = new byte[5] { (byte)'a', (byte)'-', (byte)'S', (byte)'G', (byte)'R' }; // Matching aSGR

        /// <summary>
        /// Takes the waiting list from the receiver and starts the worker, which blocks on
        /// threadlock until start signals it; Lock is used only as the send lock.
        /// </summary>
        public HIDcomminucator(HID_recieve reciever, object Lock, Settings S, int timeunit)
        {
            this.reciever = reciever;
            this.waittinglist = reciever.getwaittinglist;
            this.timeunit = timeunit;
            this.sendlock = Lock;
          
            lockking = new ManualResetEvent(false);
            threadlock = new ManualResetEvent(false);

            TH = new Thread(new ThreadStart(thread_worker));
            TH.Start();
        }
        /// <summary>
        /// A caller still waiting in start is released with control 0x88 in ibuf before the worker
        /// is aborted and both events are closed; exceptions from setting the caller's event are
        /// ignored.
        /// </summary>
        public void Dispose()
        {
            if (parentlock != null)
            {
                ibuf.control = 0x88;
                try
                {
                    parentlock.Set();
                }
                catch
                {
                }
            }

            Alive = false;
            TH.Abort();

            lockking.Close();
            threadlock.Close();
        }
        /// <summary>
        /// Pool flag read and written by GenericPort.alocate_pipe and release_pipe; the pipe itself
        /// never checks it.
        /// </summary>
        public bool alocate
        {
            get { return inUse; }
            set { inUse = value; }
        }
        public byte HardRevision
        {
            get { return HardR; }
        }
        public byte SoftRevision
        {
            get { return SoftR; }
        }
        public COM_buffer set_command
        {
            set { obuf = value; }
        }
        /// <summary>
        /// Replaces ibuf; a reply stored here before unlock() is what the worker sees when its wait
        /// ends.
        /// </summary>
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
        /// <summary>
        /// Ends the worker's current wait in thread_worker; the worker then goes on with whatever
        /// ibuf holds.
        /// </summary>
        public void unlock()
        {
            lockking.Set();
        }
        /// <summary>
        /// Synchronous hand-off: returns false at once while the worker is busy, otherwise wakes
        /// the worker and blocks until it sets wakeme, then pauses 10 ms. The command must already
        /// be stored with set_command.
        /// </summary>
        public bool start(ManualResetEvent wakeme)
        {
            if (threadlock_flag)
            {
                return false;
            }
            else
            {
                // Stored before the worker is woken, so the worker finds the event to set when it
                // finishes.
                parentlock = wakeme;
                // Cleared so the wait below ends only when this command completes, even if wakeme
                // was reused and is still set from a previous call.
                wakeme.Reset();
                // ManualResetEvent.Set reports success; if it fails the caller is not blocked.
                bool ok = threadlock.Set();
                if (ok)
                {
                    wakeme.WaitOne();
                }


                Thread.Sleep(10);
                return ok;
            }
        }

        /// <summary>
        /// Loop of the worker thread: wait for threadlock, build the request from obuf, register it
        /// in the waiting list under a fresh sequence, send it, wait for unlock(), check the reply,
        /// then wake the caller and wait again. The loop ends when Alive is cleared, which Dispose
        /// does together with aborting the thread.
        /// </summary>
        public void thread_worker()
        {
            while (Alive)
            {
                threadlock.WaitOne();
                // Marks the pipe busy before any work, so start turns down further commands
                // meanwhile.
                threadlock_flag = true;
                // Without a device the command is not sent and the caller gets control 0xFF.
                if (reciever.device != null)
                {
                    int timeout = 0;
                    byte[] request;
                    // Picks the request length and the timeout used for the second, completion
                    // wait; commands without a case get a three-byte header and no second wait.
                    switch (obuf.control)
                    {
                        case 0x0F:      //Setting controll
                            // Sets only the timeout; the request is the bare three-byte header.
                            timeout = 30 * 1000;
                            request = new byte[3];
                            break;
                        case 0x10:		// slew G
                        case 0x20:		// slew C
                        case 0x30:		// slew V
                            // With the top bit set, the low 31 bits are milliseconds as given,
                            // e.g. 0x800003E8 gives 1000 ms.
                            if ((obuf.interval & 0x80000000) != 0)
                            {
                                timeout = (int)(obuf.interval & 0x7FFFFFFF);
                            }
                            else
                            {
                                // Otherwise interval counts timeunit steps, e.g. interval 5 with
                                // timeunit 100 gives 500 ms.
                                timeout = (int)(obuf.interval * timeunit);
                            }
                            request = new byte[7];

                            // The timeout is sent big-endian in bytes 3 to 6; 500 ms becomes 00 00
                            // 01 F4.
                            request[3] = (byte)((timeout >> 24) & 0xFF);
                            request[4] = (byte)((timeout >> 16) & 0xFF);
                            request[5] = (byte)((timeout >> 8) & 0xFF);
                            request[6] = (byte)((timeout) & 0xFF);
                            break;
                        case 0x40:		// change controll
                        case 0x50:		// Tracking speed change
                        case 0x60:		// ST Tracking correction
                            // Same timeout rules and request layout as the slew commands above.
                            if ((obuf.interval & 0x80000000) != 0)
                            {
                                timeout = (int)(obuf.interval & 0x7FFFFFFF);
                            }
                            else
                            {
                                timeout = (int)(obuf.interval * timeunit);
                            }
                            request = new byte[7];

                            request[3] = (byte)((timeout >> 24) & 0xFF);
                            request[4] = (byte)((timeout >> 16) & 0xFF);
                            request[5] = (byte)((timeout >> 8) & 0xFF);
                            request[6] = (byte)((timeout) & 0xFF);
                            break;
                        case 0x80:		// firmware write
                            // The payload of obuf.buffer follows the header unchanged, and the
                            // second wait uses 3000 ms.
                            timeout = 3000;
                            request = new byte[3 + obuf.buffer.Length];
                            for (int i = 0; i < obuf.buffer.Length; i++)
                            {
                                request[3 + i] = obuf.buffer[i];
                            }
                            break;
                        default:
                            request = new byte[3];
                            break;

                    }

                    // The sequence is written big-endian after the command byte, e.g. 0x1234 gives
                    // request bytes 0x12 and 0x34; the same number keys this pipe's entry in the
                    // waiting list.
                    ushort seq = waittinglist.get_sequence;
                    request[0] = obuf.control;
                    request[1] = (byte)((seq >> 8) & 0xFF);
                    request[2] = (byte)(seq & 0xFF);

                    // Clears any earlier unlock so the wait below ends only for this command.
                    lockking.Reset();
                    // Default response of control 0x00 with an empty buffer, which stands unless
                    // set_response replaces ibuf before unlock() is called.
                    ibuf.control = 0x00;
                    ibuf.buffer = new byte[0];



                    // The entry carries this pipe, the command byte and a lifetime of 250 ms from
                    // now.
                    waittinglist_value waitingmember = new waittinglist_value(Environment.TickCount + alph, this);
                    waitingmember.control = obuf.control;
                    // Sends only when the sequence could be added; otherwise control 0x05 is
                    // reported without sending.
                    if (waittinglist.ADD(seq, waitingmember))
                    {
                        HID_send(request);
                        lockking.WaitOne();
                    }
                    else
                    {
                        ibuf.control = 0x05;
                    }
                    // Rearms lockking for a possible second wait.
                    lockking.Reset();
                    // Command 0x00 is the identity probe: the reply counts only if it is exactly
                    // seven bytes, the five identity bytes followed by the hardware and software
                    // revision, and anything else turns control into 0x04.
                    if (ibuf.control == 0x00 && obuf.control == 0x00)
                    {
                        ibuf.control = 0x04;
                        if (ibuf.buffer.Length == identity.Length + 2)
                        {
                            int i = 0;
                            for (i = 0; i < identity.Length; i++)
                            {
                                if (ibuf.buffer[i] != identity[i])
                                {
                                    break;
                                }
                            }
                            // All five identity bytes matched; e.g. identity followed by 0x02 0x05
                            // sets HardRevision 2 and SoftRevision 5 on the receiver.
                            if (i == identity.Length)
                            {
                                reciever.HardRevision = ibuf.buffer[identity.Length];
                                reciever.SoftRevision = ibuf.buffer[identity.Length + 1];
                                ibuf.control = 0x00;
                            }
                        }
                    }
                    else if (ibuf.control == 0x00 && timeout > 0)
                    {
                        // A successful timed command gets a second entry under the same sequence,
                        // marked as not first, with lifetime now plus timeout plus 250 ms (a 500
                        // ms slew gets 750 ms), and the worker waits again for the completion
                        // reply; if that entry cannot be added the result is 0x05.
                        waitingmember.lifetime = Environment.TickCount + timeout + alph;
                        waitingmember.first = false;
                        if (waittinglist.ADD(seq, waitingmember))
                        {
                            lockking.WaitOne();
                        }
                        else
                        {
                            ibuf.control = 0x05;
                        }
                    }
                }
                else
                {
                    ibuf = new COM_buffer(0xFF, new byte[] { });
                }
                try
                {
                    // Wakes the caller blocked in start and drops the reference, so a later
                    // Dispose does not set a finished caller's event or overwrite its result with
                    // 0x88.
                    if (parentlock != null)
                    {
                        parentlock.Set();
                    }
                    parentlock = null;
                }
                catch
                {
                }

                // Rearms threadlock before clearing the busy flag, so the worker blocks again
                // until the next start sets it.
                threadlock.Reset();
                threadlock_flag = false;
            }
        }

        /// <summary>
        /// Sends one request under the shared lock, so only one pipe of the port writes to the
        /// device at a time; does nothing when the device is gone.
        /// </summary>
        private void HID_send(byte[] data)
        {
            if (reciever.device != null)
            {
                lock (sendlock)
                {
                    reciever.device.SendData(data);
                }
            }
        }  

    }
}
