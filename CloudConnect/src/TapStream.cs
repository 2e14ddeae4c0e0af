using System;
using System.IO;
using System.Runtime.InteropServices;

namespace CloudConnect
{
    class TapStream
    {
        static private Stream adapter = null;
        /// <summary>
        /// The caller opens the TAP adapter and hands it in here; every tunnel packet from the
        /// library is then written to it.
        /// </summary>
        public static void open(Stream _adapter)
        {
            adapter = _adapter;
        }
        /// <summary>
        /// Runs on a library thread, not the form's. Copies the len bytes of one packet and writes
        /// them to the adapter in one write; with no adapter open the packet is dropped. Exceptions
        /// are swallowed so none escapes back into native code.
        /// </summary>
        public static void writeTap(IntPtr user_data, IntPtr data, UInt32 len)
        {
            try
            {
                Stream _adapter = adapter;
                if (_adapter == null)
                    return;
                byte[] packet = new byte[len];
                Marshal.Copy(data, packet, 0, (int)len);
                _adapter.Write(packet, 0, packet.Length);
                _adapter.Flush();
            }
            catch (Exception) { }
        }
    }
}
