using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CloudConnect
{
    /// <summary>
    /// How a caller uses ccsdk: sign in, connect, send one packet through the tunnel, read the
    /// keepalive figures, disconnect. Usage: Example username password
    /// </summary>
    class Program
    {
        static Form form = new Form();

        [STAThread]
        static void Main(string[] args)
        {
            // Replies come back through form.Invoke, so the calls start once the form is shown.
            form.Shown += (sender, e) => Run(args[0], args[1]);
            Application.Run(form);
        }

        static void Run(string username, string password)
        {
            if (!ccsdk.init(form, "Windows", Environment.MachineName, "example-udid-0001", "1.0", true,
                (download, upload, r) => Console.WriteLine("keepalive: download " + download + " bytes, upload " + upload + " bytes, r " + r)))
            {
                Console.WriteLine("init failed");
                form.Close();
                return;
            }
            ccsdk.login(username, password, "", "", reply =>
            {
                Console.WriteLine("login: " + (reply ?? "failed: " + ccsdk.getError()));
                if (reply != null)
                    Connect();
                else
                    Finish();
            });
        }

        static void Connect()
        {
            ccsdk.connect(reply =>
            {
                Console.WriteLine("connect: " + reply);
                if (reply == null)
                {
                    Finish();
                    return;
                }
                // A MemoryStream stands for the TAP adapter that a real caller opens.
                MemoryStream adapter = new MemoryStream();
                TapStream.open(adapter);
                // An IPv4 header from 10.0.0.2 to 10.0.0.1.
                byte[] packet = { 0x45, 0, 0, 20, 0, 0, 0, 0, 64, 17, 0, 0, 10, 0, 0, 2, 10, 0, 0, 1 };
                Console.WriteLine("feedTunnel: " + ccsdk.feedTunnel(packet, packet.Length));
                byte[] back = adapter.ToArray();
                Console.WriteLine("adapter: " + back.Length + " bytes from " + string.Join(".", back.Skip(12).Take(4))
                    + " to " + string.Join(".", back.Skip(16).Take(4)));
                ccsdk.MakeAlive();
                ccsdk.disconnect(ok =>
                {
                    Console.WriteLine("disconnect: " + ok);
                    Finish();
                });
            }, null, error => Console.WriteLine("connection error: " + error));
        }

        static void Finish()
        {
            ccsdk.destory();
            form.Close();
        }
    }
}
