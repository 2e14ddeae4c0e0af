/*
 * Runs ccsdk against a scratch data folder named by CCSDK_DATA that holds one account, alice with
 * password1, and checks each reply through the callback. Every test starts with Init, which builds
 * a form on the test's thread and calls ccsdk.init with a keepalive callback that saves its three
 * figures into fields. The tests read a callback's local right after the call, so they rely on the
 * reply having arrived by the time the call returns. Dispose ends the session before it removes
 * the form and the folder, so each test starts from a fresh init.
 */
using CloudConnect;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ccsdk is static, so these tests share one collection and never run in parallel. Each test
    /// makes its form on its own thread, where the stand-in's replies arrive.
    /// </summary>
    [Collection("ccsdk")]
    public class CcsdkTests : IDisposable
    {
        /// <summary>
        /// A new random folder per test instance, so accounts, devices and the outbox never carry
        /// over from one test to the next.
        /// </summary>
        readonly string data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Form form;
        ulong download, upload;
        ushort alive;

        public CcsdkTests()
        {
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "accounts"), "alice\tpassword1\n");
            Environment.SetEnvironmentVariable("CCSDK_DATA", data);
        }

        public void Dispose()
        {
            ccsdk.destory();
            form?.Dispose();
            Directory.Delete(data, true);
        }

        void Init(string udid = "udid-1", bool isEN = true)
        {
            // Devices calls Init twice; the form made by the first call is reused by the second.
            if (form == null)
            {
                form = new Form();
                // Reading Handle creates the window handle on this thread; Control.Invoke throws
                // while a control has no handle.
                IntPtr handle = form.Handle;
            }
            Assert.True(ccsdk.init(form, "Windows", "test-pc", udid, "1.0", isEN, (d, u, r) => { download = d; upload = u; alive = r; }));
        }

        /// <summary>The last code that the stand-in "sent" to a phone or user.</summary>
        string Outbox(string to)
        {
            // The outbox holds "recipient<TAB>code" lines, and FindLast picks the newest one for
            // the recipient; with no match, Split on the null line throws and the test fails.
            string line = Array.FindLast(File.ReadAllLines(Path.Combine(data, "outbox")), l => l.StartsWith(to + "\t"));
            return line.Split('\t')[1];
        }

        string Login(string username, string password)
        {
            string reply = null;
            ccsdk.login(username, password, "", "", r => reply = r);
            return reply;
        }

        [Fact]
        public void Session()
        {
            Init();
            Assert.True(ccsdk.ok());
            // A failed login gives a null reply, and the reason is then read back from getError.
            Assert.Null(Login("alice", "wrong"));
            Assert.Equal("Wrong username or password", ccsdk.getError());
            ccsdk.destory();
            Assert.False(ccsdk.ok());
        }

        [Fact]
        public void SignIn()
        {
            Init();
            string reply = "";
            ccsdk.getAuthentication("alice", r => reply = r);
            Assert.Contains("\"username\":\"alice\"", reply);
            ccsdk.getAuthentication("nobody", r => reply = r);
            Assert.Null(reply);

            // The secret is cut out of the login reply's JSON with a regex, then passed to
            // checkSecret; transLogin must return the same secret.
            string secret = Regex.Match(Login("alice", "password1"), "\"secret\":\"(\\w+)\"").Groups[1].Value;
            Assert.NotEmpty(secret);

            ccsdk.checkSecret("alice", secret, r => reply = r);
            Assert.Contains(secret, reply);
            ccsdk.transLogin(r => reply = r);
            Assert.Contains(secret, reply);
        }

        [Fact]
        public void Tunnel()
        {
            Init();
            string reply = "", error = null;
            // Before login, connect gives no reply and reports "Not signed in" through the error
            // callback.
            ccsdk.connect(r => reply = r, null, e => error = e);
            Assert.Null(reply);
            Assert.Equal("Not signed in", error);

            Login("alice", "password1");
            ccsdk.connect(r => reply = r, null, e => error = e);
            Assert.Contains("\"udid\":\"udid-1\"", reply);

            MemoryStream adapter = new MemoryStream();
            TapStream.open(adapter);
            byte[] packet = new byte[28];
            packet[0] = 0x45;
            new byte[] { 10, 0, 0, 2, 10, 0, 0, 1 }.CopyTo(packet, 12);
            Assert.Equal(28, ccsdk.feedTunnel(packet, 28));
            byte[] back = adapter.ToArray();
            Assert.Equal(28, back.Length);
            Assert.Equal(new byte[] { 10, 0, 0, 1, 10, 0, 0, 2 }, new ArraySegment<byte>(back, 12, 8));

            bool disconnected = false;
            ccsdk.disconnect(ok => disconnected = ok);
            Assert.True(disconnected);
            // After disconnect, feedTunnel returns -1, and the adapter stays at 28 bytes because
            // nothing more is written to it.
            Assert.Equal(-1, ccsdk.feedTunnel(packet, 28));
            Assert.Equal(28, adapter.Length);
        }

        [Fact]
        public void Keepalive()
        {
            Init();
            Login("alice", "password1");
            ccsdk.connect(r => { }, null, e => { });
            // One 20-byte packet, so the next keepalive reports 20 bytes each way and an r of 1.
            ccsdk.feedTunnel(new byte[20], 20);
            Assert.True(ccsdk.MakeAlive());
            Assert.Equal(20UL, download);
            Assert.Equal(20UL, upload);
            Assert.Equal(1, alive);

            // While hibernated MakeAlive returns false; after Wakeup it succeeds again.
            ccsdk.Hibernate();
            Assert.False(ccsdk.MakeAlive());
            ccsdk.Wakeup();
            Assert.True(ccsdk.MakeAlive());
        }

        [Fact]
        public void SignUp()
        {
            Init();
            bool ok = false;
            ccsdk.sendSignupCode("staff", "13800000000", r => ok = r);
            Assert.True(ok);
            ccsdk.checkSignupCode("staff", "13800000000", "wrong", r => ok = r);
            Assert.False(ok);
            ccsdk.checkSignupCode("staff", "13800000000", Outbox("13800000000"), r => ok = r);
            Assert.True(ok);
            ccsdk.signup("staff", "13800000000", "password2", "Bob", "sales", r => ok = r);
            Assert.True(ok);
            Assert.NotNull(Login("13800000000", "password2"));
            // A second signup with the same phone number is refused.
            ccsdk.signup("staff", "13800000000", "password2", "Bob", "sales", r => ok = r);
            Assert.False(ok);
        }

        [Fact]
        public void PasswordReset()
        {
            Init();
            bool ok = true;
            ccsdk.sendResetPasswordCode("nobody", r => ok = r);
            Assert.False(ok);
            ccsdk.sendResetPasswordCode("alice", r => ok = r);
            ccsdk.checkResetPasswordCode("alice", Outbox("alice"), r => ok = r);
            Assert.True(ok);
            // A five-letter password is refused, and the old password still signs in.
            ccsdk.setNewPassword("alice", "short", r => ok = r);
            Assert.False(ok);
            Assert.NotNull(Login("alice", "password1"));
            ccsdk.setNewPassword("alice", "password9", r => ok = r);
            Assert.True(ok);
            Assert.NotNull(Login("alice", "password9"));
        }

        [Fact]
        public void TooSimplePasswordIsRefusedInChinese()
        {
            // Same refusal with the non-English setting, so the rule does not hinge on the
            // language flag.
            Init(isEN: false);
            bool ok = true;
            ccsdk.sendResetPasswordCode("alice", r => ok = r);
            ccsdk.checkResetPasswordCode("alice", Outbox("alice"), r => ok = r);
            ccsdk.setNewPassword("alice", "short", r => ok = r);
            Assert.False(ok);
        }

        [Fact]
        public void Devices()
        {
            Init("udid-1");
            Login("alice", "password1");
            // Two sessions on one account with different udids leave two devices; setDeviceKey
            // before login puts the key into the second device's entry.
            ccsdk.destory();
            Init("udid-2");
            ccsdk.setDeviceKey("key-2");
            Login("alice", "password1");
            string list = null;
            ccsdk.getDevices(r => list = r);
            Assert.Contains("\"udid\":\"udid-1\"", list);
            Assert.Contains("\"udid\":\"udid-2\",\"name\":\"test-pc\",\"platform\":\"Windows\",\"key\":\"key-2\"", list);

            bool ok = false;
            ccsdk.deleteDevice("udid-1", r => ok = r);
            Assert.True(ok);
            ccsdk.getDevices(r => list = r);
            Assert.DoesNotContain("udid-1", list);
            ccsdk.deleteDevice("unknown", r => ok = r);
            Assert.False(ok);
        }
    }
}
