using System;
namespace USB_HID_port
{ 
     /// <summary>
     /// Exception for the HID layer; the helpers give messages a fixed "Msg:" prefix.
     /// </summary>
     public class HIDDeviceException : ApplicationException 
    { 
        public HIDDeviceException( string strMessage) : base(strMessage) {}
        //These are a couple of custom helpers to create exceptions based on
        // the win32 error code or just create exceptions with a standard
        // format for these classes:
        public static HIDDeviceException GenerateWithWinError(string strMessage)
        {
            // Appends the last Win32 error as 8 hex digits; call it right after the failing API
            // call, before anything else overwrites that error.
            return new HIDDeviceException(string.Format("Msg:{0} WinEr:{1:X8}", strMessage,
            System.Runtime.InteropServices.Marshal.GetLastWin32Error() ) );
        }
        public static HIDDeviceException GenerateError(string strMessage)
        {
            return new HIDDeviceException(string.Format("Msg:{0}", strMessage));
        }
    }
}
