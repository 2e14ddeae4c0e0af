/*
 * Wraps a native SDK library in static methods for the Windows Forms UI: creating and destroying
 * the SDK handle, account login and signup, password reset, device management, connecting and
 * disconnecting, and feeding tunnel packets. Each public call turns its string arguments into
 * null-terminated UTF-8 buffers and picks the 32-bit or 64-bit import set from the process
 * bitness. It then passes the shared `sdk` handle and a function pointer to a static managed
 * callback. When the native side calls back, the callback decodes any byte payload as UTF-8 and
 * calls `Invoke` on the form given to `init`, so the caller's handler runs on the UI thread.
 * `init` must run first, because it stores both the form and the handle that every other call
 * reads.
 */
using System;
using System.Text;
using System.Net.NetworkInformation;
using System.Security;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Resources;
using System.Management;
using System.Runtime.Serialization.Json;
using System.IO.Pipes;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Drawing.Drawing2D;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;


namespace CloudConnect
{
    /// <summary>
    /// All state is static, so the whole process shares one SDK instance, one form and one pending
    /// handler per operation.
    /// </summary>
    class ccsdk
    {
        /// <summary>
        /// Callback shape for results that arrive as a byte buffer plus a length; the buffer is
        /// valid only during the call, so receivers copy it before returning.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void CallbackDelegate(IntPtr user_data,IntPtr ret_data,UInt32 sz);
        /// <summary>
        /// Callback shape for pass/fail results; a `bool` parameter in a delegate is marshalled by
        /// default as a 4-byte Win32 BOOL.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void BoolCallbackDelegate(IntPtr user_data, bool ret_data);
        /// <summary>
        /// Callback shape for the periodic traffic report registered once in `init`; the three
        /// values are passed unchanged to the handler given to `init`.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void KeepaliveCallbackDelegate(IntPtr user_data, UInt64 download , UInt64 upload, UInt16 r);
        /// <summary>
        /// Callback shape with no result.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void VoidCallbackDelegate(IntPtr user_data);

        /// <summary>
        /// Imports for 32-bit processes; the entry points match `Api64`, except that there are no
        /// device-management functions here.
        /// </summary>
        private static class Api32
        {
            /// <summary>
            /// Every argument is an `IntPtr`, so the `CharSet` setting has no effect on them;
            /// strings are sent as UTF-8 buffers built by `StringToHGlobal`.
            /// </summary>
            [DllImport("ccsdk32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr ccCreateSDK(IntPtr platform, IntPtr device, IntPtr udid, IntPtr version, bool is_en, IntPtr user_data, IntPtr callback);
            [DllImport("ccsdk32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern bool ccDestorySDK(IntPtr sdk);
            [DllImport("ccsdk32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr ccGetError(IntPtr sdk);

            [DllImport("ccsdk32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccGetAuthentication(IntPtr sdk, IntPtr name, IntPtr user_data, IntPtr callback);
            [DllImport("ccsdk32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccLogin(IntPtr sdk, IntPtr username, IntPtr password, IntPtr totp, IntPtr u2f, IntPtr user_data, IntPtr callback);
            [DllImport("ccsdk32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccSetDeviceKey(IntPtr sdk, IntPtr pubkey);
            [DllImport("ccsdk32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccCheckSecret(IntPtr sdk, IntPtr username, IntPtr secret, IntPtr user_data, IntPtr callback);

            [DllImport("ccsdk32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccTransLogin(IntPtr sdk, IntPtr user_data, IntPtr callback);
            /// <summary>
            /// `connect` passes zero for all three user-data slots, then supplies the result
            /// callback, the packet-read callback and the connection-error callback, in that order.
            /// </summary>
            [DllImport("ccsdk32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccConnect(IntPtr sdk, IntPtr user_data, IntPtr user_data2,IntPtr user_data3, IntPtr callback, IntPtr udpReadback, IntPtr connectionError);
            [DllImport("ccsdk32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccDisconnect(IntPtr sdk, IntPtr user_data, IntPtr callback);

            [DllImport("ccsdk32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccSendSignupCode(IntPtr sdk,IntPtr groupname, IntPtr phone, IntPtr user_data, IntPtr callback);
            [DllImport("ccsdk32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccCheckSignupCode(IntPtr sdk, IntPtr groupname, IntPtr phone, IntPtr code, IntPtr user_data, IntPtr callback);
            [DllImport("ccsdk32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccSignup(IntPtr sdk,IntPtr groupname,IntPtr phone,IntPtr password,IntPtr name,IntPtr comment, IntPtr user_data, IntPtr callback);
            [DllImport("ccsdk32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccSendResetPasswordCode(IntPtr sdk, IntPtr username, IntPtr user_data, IntPtr callback);
            [DllImport("ccsdk32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccCheckResetPasswordCode(IntPtr sdk, IntPtr username, IntPtr code, IntPtr user_data, IntPtr callback);
            [DllImport("ccsdk32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccSetNewPassword(IntPtr sdk, IntPtr username, IntPtr password, IntPtr user_data, IntPtr callback);


            /// <summary>
            /// Writes a block of packet bytes to the native tunnel and returns its int status
            /// unchanged to `feedTunnel`.
            /// </summary>
            [DllImport("ccsdk32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern int ccBlockTunWrite(IntPtr sdk, IntPtr data, UInt32 len);
            [DllImport("ccsdk32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern bool ccMakeAlive(IntPtr sdk);
            [DllImport("ccsdk32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern bool ccHibernate(IntPtr sdk);
            [DllImport("ccsdk32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern bool ccWakeup(IntPtr sdk);
        }
        /// <summary>
        /// Imports for 64-bit processes, loaded from a separate library file; this set alone
        /// declares `ccGetDevices` and `ccDeleteDevice`.
        /// </summary>
        private static class Api64
        {
            [DllImport("ccsdk.dll",CharSet=CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr ccCreateSDK(IntPtr platform, IntPtr device, IntPtr udid, IntPtr version , bool is_en, IntPtr user_data, IntPtr callback);
            [DllImport("ccsdk.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern bool ccDestorySDK(IntPtr sdk);
            [DllImport("ccsdk.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr ccGetError(IntPtr sdk);

            [DllImport("ccsdk.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccGetAuthentication(IntPtr sdk, IntPtr name , IntPtr user_data , IntPtr callback);
            [DllImport("ccsdk.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccLogin(IntPtr sdk, IntPtr username, IntPtr password , IntPtr totp, IntPtr u2f, IntPtr user_data, IntPtr callback);
            [DllImport("ccsdk.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccSetDeviceKey(IntPtr sdk , IntPtr pubkey);
            [DllImport("ccsdk.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccCheckSecret(IntPtr sdk, IntPtr username, IntPtr secret, IntPtr user_data, IntPtr callback);

            [DllImport("ccsdk.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccTransLogin(IntPtr sdk, IntPtr user_data, IntPtr callback);
            [DllImport("ccsdk.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccConnect(IntPtr sdk, IntPtr user_data, IntPtr user_data2, IntPtr user_data3, IntPtr callback , IntPtr udpReadback , IntPtr connectionError);
            [DllImport("ccsdk.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccDisconnect(IntPtr sdk, IntPtr user_data, IntPtr callback);


            [DllImport("ccsdk.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccSendSignupCode(IntPtr sdk, IntPtr groupname, IntPtr phone, IntPtr user_data, IntPtr callback);
            [DllImport("ccsdk.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccCheckSignupCode(IntPtr sdk, IntPtr groupname, IntPtr phone, IntPtr code, IntPtr user_data, IntPtr callback);
            [DllImport("ccsdk.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccSignup(IntPtr sdk, IntPtr groupname, IntPtr phone, IntPtr password, IntPtr name, IntPtr comment, IntPtr user_data, IntPtr callback);
            [DllImport("ccsdk.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccSendResetPasswordCode(IntPtr sdk, IntPtr username, IntPtr user_data, IntPtr callback);
            [DllImport("ccsdk.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccCheckResetPasswordCode(IntPtr sdk, IntPtr username, IntPtr code, IntPtr user_data, IntPtr callback);
            [DllImport("ccsdk.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccSetNewPassword(IntPtr sdk, IntPtr username, IntPtr password, IntPtr user_data, IntPtr callback);

            // 设备管理
            [DllImport("ccsdk.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccGetDevices(IntPtr sdk, IntPtr user_data, IntPtr callback);
            /// <summary>
            /// The device id is a UTF-8 buffer, and completion arrives through a bool callback.
            /// </summary>
            [DllImport("ccsdk.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void ccDeleteDevice(IntPtr sdk,IntPtr udid,IntPtr user_data,IntPtr callback);
            

            [DllImport("ccsdk.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern int ccBlockTunWrite(IntPtr sdk, IntPtr data, UInt32 len);

            [DllImport("ccsdk.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern bool ccMakeAlive(IntPtr sdk);

            [DllImport("ccsdk.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern bool ccHibernate(IntPtr sdk);
            [DllImport("ccsdk.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern bool ccWakeup(IntPtr sdk);

        }

        /// <summary>
        /// Returns whatever the native call reports; if the call throws (for example when the
        /// library cannot be loaded), the exception is swallowed and the result stays false.
        /// </summary>
        public static bool MakeAlive()
        {
            bool ret = false;
            try
            {
                ret = Environment.Is64BitProcess ? Api64.ccMakeAlive(sdk) : Api32.ccMakeAlive(sdk);
            }
            catch (Exception) { }
            
            return ret;
        }
        /// <summary>
        /// Fire-and-forget: the native bool result is ignored and any exception is swallowed.
        /// </summary>
        public static void Hibernate()
        {
            try
            {
                if (Environment.Is64BitProcess)
                    Api64.ccHibernate(sdk);
                else
                    Api32.ccHibernate(sdk);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Counterpart of `Hibernate`, with the same handling: the result is ignored and exceptions
        /// are swallowed.
        /// </summary>
        public static void Wakeup()
        {
            try {
                if (Environment.Is64BitProcess)
                    Api64.ccWakeup(sdk);
                else
                    Api32.ccWakeup(sdk);
            }
            catch(Exception) { }
        }
        
        /// <summary>
        /// Native SDK handle: it is zero until `init` succeeds and set back to zero by `destory`;
        /// every wrapper passes it through without checking it.
        /// </summary>
        static private IntPtr sdk = IntPtr.Zero; 

        /// <summary>
        /// UI form whose `Invoke` moves every native callback onto the UI thread; it is set by
        /// `init` and used by all callbacks.
        /// </summary>
        static Form form;
        /// <summary>
        /// Traffic-report handler registered by `init`; it is called with download, upload and `r`
        /// on the UI thread.
        /// </summary>
        static private Action<UInt64, UInt64, UInt16> _keepalive_callback = null;
        /// <summary>
        /// The native side calls this on its own thread. It is skipped once the form is disposed,
        /// and any exception, including one from the handler inside `Invoke`, is swallowed so that
        /// none reaches native code.
        /// </summary>
        private static void keepalive_callback(IntPtr user_data, UInt64 download,UInt64 upload,UInt16 r)
        {
            try
            {
                if (!form.IsDisposed)
                {
                    form.Invoke(new Action(() =>
                    {
                        _keepalive_callback(download, upload, r);
                    }));
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Holding the delegate in a static field keeps it reachable, so the function pointer taken
        /// from it stays valid for as long as the native side keeps it.
        /// </summary>
        private static KeepaliveCallbackDelegate keepalive_cb = keepalive_callback;

        /// <summary>
        /// Stores the form and the traffic handler, then creates the native SDK. If the first
        /// create returns zero, it tries once more with the same buffers, and it returns false only
        /// if both attempts fail.
        /// </summary>
        public static bool init(Form _form ,string platform , string devicename , string udid , string version, bool isEN, Action<UInt64, UInt64, UInt16> callback)
        {
            _keepalive_callback = callback;
            bool ret = true;
            form = _form;
            // Four UTF-8 buffers that live only until the frees below; they are released whether
            // or not creation succeeded.
            IntPtr _platform = StringToHGlobal(platform);
            IntPtr _devicename = StringToHGlobal(devicename);
            IntPtr _udid = StringToHGlobal(udid);
            IntPtr _version = StringToHGlobal(version);
            // Adds a GC handle that keeps the delegate alive independently of the static field;
            // the handle is not stored.
            GCHandle.Alloc(keepalive_cb);
            // `GetFunctionPointerForDelegate` does not itself keep the delegate alive, which is
            // why the static field and the handle above matter.
            IntPtr _cb = Marshal.GetFunctionPointerForDelegate<KeepaliveCallbackDelegate>(keepalive_cb);
            sdk = Environment.Is64BitProcess ? Api64.ccCreateSDK(_platform, _devicename, _udid, _version, isEN, IntPtr.Zero, _cb) : Api32.ccCreateSDK(_platform, _devicename, _udid, _version, isEN, IntPtr.Zero, _cb);
            // Second create attempt with identical arguments; if it also returns zero, `sdk` stays
            // zero and `ok()` reports false.
            if (sdk == IntPtr.Zero) {
                sdk = Environment.Is64BitProcess ? Api64.ccCreateSDK(_platform, _devicename, _udid, _version, isEN, IntPtr.Zero, _cb) : Api32.ccCreateSDK(_platform, _devicename, _udid, _version, isEN, IntPtr.Zero, _cb);
            }
            if (sdk == IntPtr.Zero)
                ret = false;
            // The buffers are freed after the create calls return, so they must not be used by the
            // native side after that.
            Marshal.FreeHGlobal(_platform);
            Marshal.FreeHGlobal(_devicename);
            Marshal.FreeHGlobal(_udid);
            Marshal.FreeHGlobal(_version);
            return ret;
        }
        /// <summary>
        /// True only between a successful `init` and the next `destory`.
        /// </summary>
        public static bool ok()
        {
            return sdk != IntPtr.Zero;
        }
        /// <summary>
        /// A second call does nothing, because the handle is cleared after the first destroy.
        /// </summary>
        public static void destory()
        {
            if (sdk != IntPtr.Zero)
            {
                if (Environment.Is64BitProcess)
                    Api64.ccDestorySDK(sdk);
                else
                    Api32.ccDestorySDK(sdk);
                // Clearing the handle makes `ok()` false and keeps a later `destory` from freeing
                // it again.
                sdk = IntPtr.Zero;
            }
        }
        /// <summary>
        /// Returns the native last-error text decoded from UTF-8, or an empty string if the native
        /// call throws or returns a null pointer.
        /// </summary>
        public static string getError()
        {
            string str = "";
            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Environment.Is64BitProcess ? Api64.ccGetError(sdk) : Api32.ccGetError(sdk);
            }
            catch (Exception) { }
            // The length is unknown, so the loop grows the array by one byte and copies again
            // until the last copied byte is zero. For the bytes 'a','b',0, `index` ends at 3, the
            // array is trimmed to 2, and the result is "ab".
            if (ptr != IntPtr.Zero)
            {
                int index = 0;
                byte[] data = new byte[0];
                // Each pass re-copies `index` bytes from the start, so reading an n-byte message
                // takes n+1 copies.
                do
                {
                    ++index;
                    Array.Resize<byte>(ref data, index);
                    Marshal.Copy(ptr, data, 0, index);
                } while (data[index - 1] != 0);
                // Trimming drops the terminating zero so that it does not show up as a character
                // in the decoded string.
                Array.Resize<byte>(ref data, index - 1);
                str = Encoding.UTF8.GetString(data);
                // The returned pointer is released here, so each non-null result from `ccGetError`
                // is freed exactly once by this method.
                Marshal.FreeHGlobal(ptr);
            }
            return str;
        }

        /// <summary>
        /// The latest handler for `getAuthentication`; a second request made before the first
        /// completes replaces it, so both results go to the newer handler.
        /// </summary>
        static private Action<string> _getAuthentication_callback = null;
        private static CallbackDelegate getAuthentication_cb = getAuthentication_callback;
        /// <summary>
        /// If `sz` is 5, five bytes are copied and decoded; if `sz` is zero, the handler gets null.
        /// There is no disposed-form check here, unlike the keepalive and error callbacks.
        /// </summary>
        private static void getAuthentication_callback(IntPtr user_data , IntPtr ret_data , UInt32 sz)
        {
            string ret = null;
            if (sz > 0)
            {
                byte[] data = new byte[sz];
                Marshal.Copy(ret_data, data, 0, (int)sz);
                ret = Encoding.UTF8.GetString(data);
            }
            form.Invoke(new Action(() =>
            {
                _getAuthentication_callback(ret);
            }));
        }
        /// <summary>
        /// A null key returns early, because `StringToHGlobal` would throw on null; the native call
        /// receives a temporary UTF-8 copy that is freed right afterwards.
        /// </summary>
        public static void setDeviceKey(string key)
        {
            if (key == null)
                return;
            IntPtr _key = StringToHGlobal(key);
            if (Environment.Is64BitProcess)
                Api64.ccSetDeviceKey(sdk , _key);
            else
                Api32.ccSetDeviceKey(sdk,_key);
            Marshal.FreeHGlobal(_key);
        }
        /// <summary>
        /// Stores the handler, then starts the native request. The username buffer is freed as soon
        /// as the native call returns, and the result arrives later through
        /// `getAuthentication_callback`.
        /// </summary>
        public static void getAuthentication(string username,Action<string> callback)
        {
            _getAuthentication_callback = callback;
            IntPtr _username = StringToHGlobal(username);
            IntPtr _cb = Marshal.GetFunctionPointerForDelegate<CallbackDelegate>(getAuthentication_cb);
            if (Environment.Is64BitProcess)
                Api64.ccGetAuthentication(sdk, _username, IntPtr.Zero, _cb);
            else
                Api32.ccGetAuthentication(sdk ,_username , IntPtr.Zero , _cb);
            Marshal.FreeHGlobal(_username);
        }

        static private Action<string> _login_callback = null;
        private static CallbackDelegate login_cb = login_callback;
        /// <summary>
        /// Decodes the login result in the same way as the other buffer callbacks (null when `sz`
        /// is 0) and hands it to the stored handler on the UI thread.
        /// </summary>
        private static void login_callback(IntPtr user_data, IntPtr ret_data, UInt32 sz)
        {
            string ret = null;
            if (sz > 0)
            {
                byte[] data = new byte[sz];
                Marshal.Copy(ret_data, data, 0, (int)sz);
                ret = Encoding.UTF8.GetString(data);
            }
            form.Invoke(new Action(() =>
            {
                _login_callback(ret);
            }));
        }
        /// <summary>
        /// All four strings must be non-null, since each is converted with
        /// `Encoding.UTF8.GetBytes`; use an empty string for an unused factor such as `totp` or
        /// `u2f`.
        /// </summary>
        public static void login(string username , string password , string totp , string u2f , Action<string> callback)
        {
            _login_callback = callback;
            IntPtr _username = StringToHGlobal(username);
            IntPtr _password = StringToHGlobal(password);
            IntPtr _totp = StringToHGlobal(totp);
            IntPtr _u2f = StringToHGlobal(u2f);
            IntPtr _cb = Marshal.GetFunctionPointerForDelegate<CallbackDelegate>(login_cb);
            if (Environment.Is64BitProcess)
                Api64.ccLogin(sdk, _username, _password, _totp, _u2f, IntPtr.Zero, _cb);
            else
                Api32.ccLogin(sdk, _username, _password, _totp, _u2f, IntPtr.Zero, _cb);
            // The credential buffers are released once the native call returns; any later result
            // arrives only through `login_callback`.
            Marshal.FreeHGlobal(_username);
            Marshal.FreeHGlobal(_password);
            Marshal.FreeHGlobal(_totp);
            Marshal.FreeHGlobal(_u2f);
        }
        static private Action<string> _checkSecret_callback = null;
        private static CallbackDelegate checkSecret_cb = checkSecret_callback;
        /// <summary>
        /// Same decoding as the other buffer callbacks; the decoded text, or null for an empty
        /// payload, goes to the stored handler on the UI thread.
        /// </summary>
        private static void checkSecret_callback(IntPtr user_data, IntPtr ret_data, UInt32 sz)
        {
            string ret = null;
            if (sz > 0)
            {
                byte[] data = new byte[sz];
                Marshal.Copy(ret_data, data, 0, (int)sz);
                ret = Encoding.UTF8.GetString(data);
            }
            form.Invoke(new Action(() =>
            {
                _checkSecret_callback(ret);
            }));
        }
        /// <summary>
        /// Sends the username and secret as temporary UTF-8 buffers; both are freed when the native
        /// call returns.
        /// </summary>
        public static void checkSecret(string username, string secret, Action<string> callback)
        {
            _checkSecret_callback = callback;
            IntPtr _username = StringToHGlobal(username);
            IntPtr _secret = StringToHGlobal(secret);
            IntPtr _cb = Marshal.GetFunctionPointerForDelegate<CallbackDelegate>(checkSecret_cb);
            if (Environment.Is64BitProcess)
                Api64.ccCheckSecret(sdk, _username, _secret, IntPtr.Zero, _cb);
            else
                Api32.ccCheckSecret(sdk, _username, _secret, IntPtr.Zero, _cb);
            Marshal.FreeHGlobal(_username);
            Marshal.FreeHGlobal(_secret);
        }

        static private Action<string> _transLogin_callback = null;
        private static CallbackDelegate transLogin_cb = transLogin_callback;
        private static void transLogin_callback(IntPtr user_data , IntPtr ret_data , UInt32 sz)
        {
            string ret = null;
            if (sz > 0)
            {
                byte[] data = new byte[sz];
                Marshal.Copy(ret_data, data, 0, (int)sz);
                ret = Encoding.UTF8.GetString(data);
            }
            form.Invoke(new Action(() =>
            {
                _transLogin_callback(ret);
            }));
        }
        /// <summary>
        /// Takes no string arguments, so nothing is allocated or freed; only the handler and the
        /// callback pointer are set.
        /// </summary>
        public static void transLogin(Action<string> callback)
        {
            _transLogin_callback = callback;

            IntPtr _cb = Marshal.GetFunctionPointerForDelegate<CallbackDelegate>(transLogin_cb);
            if (Environment.Is64BitProcess)
                Api64.ccTransLogin(sdk, IntPtr.Zero, _cb);
            else
                Api32.ccTransLogin(sdk, IntPtr.Zero, _cb);
        }

        /// <summary>
        /// `connect` replaces both handlers on each call, so a reconnect routes results and errors
        /// to the newest handlers.
        /// </summary>
        private static Action<string> _connect_callback = null;
        private static Action<string> _connectionError_callback = null;
        private static CallbackDelegate connect_cb = connect_callback;
        /// <summary>
        /// Packet-read callback: the native side calls `TapStream.writeTap` directly with each
        /// buffer and length, without any marshalling to the UI thread.
        /// </summary>
        private static CallbackDelegate writeTap_cb = TapStream.writeTap;
        private static CallbackDelegate connectionError_cb = connectionError_callback;
        /// <summary>
        /// Reports the connect result as UTF-8 text, or null when `sz` is 0, on the UI thread, with
        /// no disposed-form check.
        /// </summary>
        private static void connect_callback(IntPtr user_data, IntPtr ret_data , UInt32 sz)
        {
            string ret = null;
            if (sz > 0)
            {
                byte[] data = new byte[sz];
                Marshal.Copy(ret_data, data, 0, (int)sz);
                ret = Encoding.UTF8.GetString(data);
            }
            form.Invoke(new Action(() =>
            {
                _connect_callback(ret);
            }));
        }
        /// <summary>
        /// Error reports can arrive while the app is closing, so they are dropped once the form is
        /// disposed.
        /// </summary>
        private static void connectionError_callback(IntPtr user_data, IntPtr ret_data, UInt32 sz)
        {
            string ret = null;
            if (sz > 0)
            {
                byte[] data = new byte[sz];
                Marshal.Copy(ret_data, data, 0, (int)sz);
                ret = Encoding.UTF8.GetString(data);
            }
            if (!form.IsDisposed)
            {
                form.Invoke(new Action(() =>
                {
                    _connectionError_callback(ret);
                }));
            }
        }
        /// <summary>
        /// Forwards its arguments unchanged to `TapStream.writeTap`.
        /// </summary>
        private static void writeTap(IntPtr user_data, IntPtr data , UInt32 len)
        {
            TapStream.writeTap(user_data, data, len);
        }
        /// <summary>
        /// Counts as "connected before": it is 0 until the first `connect` and 1 after that;
        /// nothing here resets it.
        /// </summary>
        static int nextdomakealive = 0;
        /// <summary>
        /// The `udpRead` argument is not used; packet reads always go to `TapStream.writeTap`
        /// through `writeTap_cb`.
        /// </summary>
        public static void connect(Action<string> callback, Action<IntPtr , IntPtr , UInt32> udpRead , Action<string> connectionError)
        {
            
            _connect_callback = callback;
            _connectionError_callback = connectionError;

            // On the first call this only sets the flag. On every later call `ccMakeAlive` runs
            // before `ccConnect`, and its result is ignored.
            if (nextdomakealive > 0)
            {
                if (Environment.Is64BitProcess)
                    Api64.ccMakeAlive(sdk);
                else
                    Api32.ccMakeAlive(sdk);
            }
            else
                nextdomakealive = 1;
            // All three pointers come from static delegates, so they stay valid after this method
            // returns for as long as the native connection uses them.
            IntPtr _cb = Marshal.GetFunctionPointerForDelegate<CallbackDelegate>(connect_cb);
            IntPtr _writeTap = Marshal.GetFunctionPointerForDelegate<CallbackDelegate>(writeTap_cb);
            IntPtr _connectionError = Marshal.GetFunctionPointerForDelegate<CallbackDelegate>(connectionError_cb);
            if (Environment.Is64BitProcess)
                Api64.ccConnect(sdk, IntPtr.Zero, IntPtr.Zero , IntPtr.Zero, _cb, _writeTap, _connectionError);
            else
                Api32.ccConnect(sdk, IntPtr.Zero, IntPtr.Zero , IntPtr.Zero , _cb, _writeTap, _connectionError);
        }
        /// <summary>
        /// A single 2048-byte unmanaged buffer, allocated once and never freed here, that every
        /// `feedTunnel` call reuses.
        /// </summary>
        static private IntPtr feedTunnel_data = Marshal.AllocHGlobal(2048);
        /// <summary>
        /// Copies `len` bytes from the start of `buf` into the shared buffer, then hands them to
        /// the native tunnel and returns its status.
        /// </summary>
        public static int feedTunnel(byte[] buf , int len)
        {
            int ret = 0;
            // `len` must fit both `buf` and the 2048-byte buffer; `Marshal.Copy` checks only the
            // managed array bounds.
            Marshal.Copy(buf, 0, feedTunnel_data, len);
            if (Environment.Is64BitProcess)
                ret = Api64.ccBlockTunWrite(sdk, feedTunnel_data, (UInt32)len);
            else
                ret = Api32.ccBlockTunWrite(sdk, feedTunnel_data, (UInt32)len);
            return ret;
        }

        /// <summary>
        /// Disconnect handler; like the other operations it holds only the most recent callback.
        /// </summary>
        static private Action<bool> _disconnect_callback = null;
        private static BoolCallbackDelegate disconnect_cb = disconnect_callback;
        /// <summary>
        /// The result is dropped if the form has already been disposed, so a disconnect during
        /// shutdown does not call into a dead form.
        /// </summary>
        private static void disconnect_callback(IntPtr user_data , bool ret)
        {
            if (!form.IsDisposed)
            {
                form.Invoke(new Action(() =>
                {
                    _disconnect_callback(ret);
                }));
            }
        }
        /// <summary>
        /// Any exception from taking the pointer or calling native code is swallowed, and in that
        /// case the handler is never called.
        /// </summary>
        public static void disconnect(Action<bool> callback)
        {
            _disconnect_callback = callback;
            // The callback pointer is taken inside the `try`, so a failure there also ends
            // silently.
            try
            {
                IntPtr _cb = Marshal.GetFunctionPointerForDelegate<BoolCallbackDelegate>(disconnect_cb);
                if (Environment.Is64BitProcess)
                    Api64.ccDisconnect(sdk, IntPtr.Zero, _cb);
                else
                    Api32.ccDisconnect(sdk, IntPtr.Zero, _cb);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Handler for the signup-code send result; it is delivered on the UI thread with no
        /// disposed-form check.
        /// </summary>
        static private Action<bool> _sendSignupCode_callback = null;
        private static BoolCallbackDelegate sendSignupCode_cb = sendSignupCode_callback;
        private static void sendSignupCode_callback(IntPtr user_data, bool ret)
        {
            form.Invoke(new Action(() =>
            {
                _sendSignupCode_callback(ret);
            }));
        }
        /// <summary>
        /// The group name and phone are sent as temporary UTF-8 buffers that are freed right after
        /// the native call.
        /// </summary>
        public static void sendSignupCode(string groupname , string phone , Action<bool> callback)
        {
            _sendSignupCode_callback = callback;
            IntPtr _groupname = StringToHGlobal(groupname);
            IntPtr _phone = StringToHGlobal(phone);
            IntPtr _cb = Marshal.GetFunctionPointerForDelegate<BoolCallbackDelegate>(sendSignupCode_cb);
            if (Environment.Is64BitProcess)
                Api64.ccSendSignupCode(sdk, _groupname, _phone, IntPtr.Zero, _cb);
            else
                Api32.ccSendSignupCode(sdk, _groupname, _phone, IntPtr.Zero, _cb);
            Marshal.FreeHGlobal(_groupname);
            Marshal.FreeHGlobal(_phone);
        }

        /// <summary>
        /// Handler for signup-code verification; it is replaced on each call.
        /// </summary>
        static private Action<bool> _checkSignupCode_callback = null;
        private static BoolCallbackDelegate checkSignupCode_cb = checkSignupCode_callback;
        private static void checkSignupCode_callback(IntPtr user_data, bool ret)
        {
            form.Invoke(new Action(() =>
            {
                _checkSignupCode_callback(ret);
            }));
        }
        /// <summary>
        /// All three strings must be non-null; the buffers live only for the duration of the native
        /// call.
        /// </summary>
        public static void checkSignupCode(string groupname, string phone, string code , Action<bool> callback)
        {
            _checkSignupCode_callback = callback;
            IntPtr _gn = StringToHGlobal(groupname);
            IntPtr _phone = StringToHGlobal(phone);
            IntPtr _code = StringToHGlobal(code);
            IntPtr _cb = Marshal.GetFunctionPointerForDelegate<BoolCallbackDelegate>(checkSignupCode_cb);
            if (Environment.Is64BitProcess)
                Api64.ccCheckSignupCode(sdk, _gn, _phone , _code, IntPtr.Zero, _cb);
            else
                Api32.ccCheckSignupCode(sdk, _gn , _phone , _code, IntPtr.Zero, _cb);
            Marshal.FreeHGlobal(_gn);
            Marshal.FreeHGlobal(_phone);
            Marshal.FreeHGlobal(_code);
        }

        /// <summary>
        /// Handler for the reset-code send result, delivered on the UI thread.
        /// </summary>
        static private Action<bool> _sendResetPasswordCode_callback = null;
        private static BoolCallbackDelegate sendResetPasswordCode_cb = sendResetPasswordCode_callback;
        private static void sendResetPasswordCode_callback(IntPtr user_data, bool ret)
        {
            form.Invoke(new Action(() =>
            {
                _sendResetPasswordCode_callback(ret);
            }));
        }
        /// <summary>
        /// A single username buffer is allocated and freed around the native call.
        /// </summary>
        public static void sendResetPasswordCode(string username, Action<bool> callback)
        {
            _sendResetPasswordCode_callback = callback;
            IntPtr _name = StringToHGlobal(username);
            IntPtr _cb = Marshal.GetFunctionPointerForDelegate<BoolCallbackDelegate>(sendResetPasswordCode_cb);
            if (Environment.Is64BitProcess)
                Api64.ccSendResetPasswordCode(sdk, _name, IntPtr.Zero, _cb);
            else
                Api32.ccSendResetPasswordCode(sdk, _name , IntPtr.Zero, _cb);
            Marshal.FreeHGlobal(_name);
        }

        /// <summary>
        /// Handler for reset-code verification, delivered on the UI thread.
        /// </summary>
        static private Action<bool> _checkResetPasswordCode_callback = null;
        private static BoolCallbackDelegate checkResetPasswordCode_cb = checkResetPasswordCode_callback;
        private static void checkResetPasswordCode_callback(IntPtr user_data, bool ret)
        {
            form.Invoke(new Action(() =>
            {
                _checkResetPasswordCode_callback(ret);
            }));
        }
        /// <summary>
        /// The username and code are passed as UTF-8 buffers and released once the native call
        /// returns.
        /// </summary>
        public static void checkResetPasswordCode(string username, string code , Action<bool> callback)
        {
            _checkResetPasswordCode_callback = callback;
            IntPtr _name = StringToHGlobal(username);
            IntPtr _code = StringToHGlobal(code);
            IntPtr _cb = Marshal.GetFunctionPointerForDelegate<BoolCallbackDelegate>(checkResetPasswordCode_cb);
            if (Environment.Is64BitProcess)
                Api64.ccCheckResetPasswordCode(sdk, _name, _code, IntPtr.Zero, _cb);
            else
                Api32.ccCheckResetPasswordCode(sdk, _name, _code , IntPtr.Zero, _cb);
            Marshal.FreeHGlobal(_name);
            Marshal.FreeHGlobal(_code);
        }
        static private Action<bool> _setNewPassword_callback = null;
        private static BoolCallbackDelegate setNewPassword_cb = setNewPassword_callback;
        /// <summary>
        /// Unlike the other bool callbacks, this one may override the native result before passing
        /// it on.
        /// </summary>
        private static void setNewPassword_callback(IntPtr user_data, bool ret)
        {
            form.Invoke(new Action(() =>
            {
                // Reads the native last-error text on the UI thread, which also frees the native
                // error string.
                string strErr = getError();
                // If the error text contains "简单" or "Password", the handler gets false even when
                // the native result was true. Any other text, including an empty string, passes
                // the result through unchanged.
                if (strErr.IndexOf("简单") > -1 || strErr.IndexOf("Password") > -1)
                    ret = false;
                _setNewPassword_callback(ret);
            }));
        }
        /// <summary>
        /// The username and new password go to the native side as UTF-8 buffers that are freed as
        /// soon as the call returns.
        /// </summary>
        public static void setNewPassword(string username , string password , Action<bool> callback)
        {
            _setNewPassword_callback = callback;
            IntPtr _name = StringToHGlobal(username);
            IntPtr _password = StringToHGlobal(password);
            IntPtr _cb = Marshal.GetFunctionPointerForDelegate<BoolCallbackDelegate>(setNewPassword_cb);
            if (Environment.Is64BitProcess)
                Api64.ccSetNewPassword(sdk, _name, _password , IntPtr.Zero, _cb);
            else
                Api32.ccSetNewPassword(sdk, _name, _password , IntPtr.Zero, _cb);
            Marshal.FreeHGlobal(_name);
            Marshal.FreeHGlobal(_password);
        }

        /// <summary>
        /// Handler for the final signup result, delivered on the UI thread.
        /// </summary>
        static private Action<bool> _signup_callback = null;
        private static BoolCallbackDelegate signup_cb = signup_callback;
        private static void signup_callback(IntPtr user_data, bool ret)
        {
            form.Invoke(new Action(() =>
            {
                _signup_callback(ret);
            }));
        }
        /// <summary>
        /// Five UTF-8 buffers, all required to be non-null, are built, passed and freed in the same
        /// order.
        /// </summary>
        public static void signup(string groupname, string phone, string password , string name , string comment , Action<bool> callback)
        {
            _signup_callback = callback;
            IntPtr _gn = StringToHGlobal(groupname);
            IntPtr _phone = StringToHGlobal(phone);
            IntPtr _password = StringToHGlobal(password);
            IntPtr _name = StringToHGlobal(name);
            IntPtr _comment = StringToHGlobal(comment);
            
            IntPtr _cb = Marshal.GetFunctionPointerForDelegate<BoolCallbackDelegate>(signup_cb);
            if (Environment.Is64BitProcess)
                Api64.ccSignup(sdk, _gn, _phone, _password , _name , _comment, IntPtr.Zero, _cb);
            else
                Api32.ccSignup(sdk, _gn, _phone, _password , _name , _comment , IntPtr.Zero, _cb);
            Marshal.FreeHGlobal(_gn);
            Marshal.FreeHGlobal(_phone);
            Marshal.FreeHGlobal(_password);
            Marshal.FreeHGlobal(_name);
            Marshal.FreeHGlobal(_comment);
        }


        /// <summary>
        /// Device-list and delete handlers; each holds only the latest callback.
        /// </summary>
        static private Action<string> _getDevices_callback = null;
        static private Action<bool> _deleteDevice_callback = null;
        private static CallbackDelegate getDevices_cb = getDevices_callback;
        private static BoolCallbackDelegate deleteDevice_cb = deleteDevice_callback;
        /// <summary>
        /// Decodes the device list as UTF-8 (null for an empty payload) and delivers it only while
        /// the form is not disposed.
        /// </summary>
        private static void getDevices_callback(IntPtr user_data, IntPtr ret_data, UInt32 sz)
        {
            string ret = null;
            if (sz > 0)
            {
                byte[] data = new byte[sz];
                Marshal.Copy(ret_data, data, 0, (int)sz);
                ret = Encoding.UTF8.GetString(data);
            }
            
            if(!form.IsDisposed)
            {
                form.Invoke(new Action(() =>
                {
                    _getDevices_callback(ret);
                }));
            }
        }
        /// <summary>
        /// Delivers the delete result on the UI thread, unless the form has been disposed.
        /// </summary>
        private static void deleteDevice_callback(IntPtr user_data , Boolean ret)
        {
            if(!form.IsDisposed)
            {
                form.Invoke(new Action(() =>
                {
                    _deleteDevice_callback(ret);
                }));
            }
        }

        /// <summary>
        /// Only the 64-bit import set has this function, so in a 32-bit process no request is made
        /// and the handler is never called.
        /// </summary>
        public static void getDevices(Action<string> callback)
        {
            _getDevices_callback = callback;
            IntPtr _cb = Marshal.GetFunctionPointerForDelegate<CallbackDelegate>(getDevices_cb);
            if (Environment.Is64BitProcess)
                Api64.ccGetDevices(sdk, IntPtr.Zero, _cb);
        }
        /// <summary>
        /// The handler and the UTF-8 udid buffer are set up in both bitnesses, but only a 64-bit
        /// process makes the native call; the buffer is freed either way.
        /// </summary>
        public static void deleteDevice(string udid, Action<bool> callback)
        {
            _deleteDevice_callback = callback;
            IntPtr _cb = Marshal.GetFunctionPointerForDelegate<BoolCallbackDelegate>(deleteDevice_cb);
            IntPtr _udid = StringToHGlobal(udid);
            if (Environment.Is64BitProcess)
                Api64.ccDeleteDevice(sdk, _udid, IntPtr.Zero, _cb);
            Marshal.FreeHGlobal(_udid);
        }

        /// <summary>
        /// Returns an unmanaged null-terminated UTF-8 copy of `str` that the caller must free with
        /// `Marshal.FreeHGlobal`. For example, "ab" becomes the three bytes 61 62 00, and "é"
        /// becomes C3 A9 00.
        /// </summary>
        private static IntPtr StringToHGlobal(string str)
        {
            // A null `str` throws here, before any memory is allocated.
            byte[] data = Encoding.UTF8.GetBytes(str);
            IntPtr _ptr = Marshal.AllocHGlobal(data.Length + 1);
            Marshal.Copy(data, 0, _ptr, data.Length);
            // The allocation is one byte longer than the encoded text so that this terminating
            // zero fits after it.
            Marshal.WriteByte(_ptr , data.Length , 0);
            return _ptr;
        }
    }
}
