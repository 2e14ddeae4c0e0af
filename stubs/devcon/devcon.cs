// Stand-in for devcon.exe, Windows' device console, which this machine does not have. It knows
// only the two commands that devinstall runs, and it only writes what devinstall reads back: the
// adapter's numbered subkey under the network adapter class key of the (Mono file-backed) registry.
using Microsoft.Win32;
using System;
using System.IO;

namespace devcon
{
    class Program
    {
        const string ClassKey = "SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E972-E325-11CE-BFC1-08002BE10318}";

        static int Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "install")
            {
                if (!File.Exists(args[1]))
                {
                    Console.WriteLine("devcon failed: cannot find " + args[1]);
                    return 1;
                }
                RegistryKey rk = Registry.LocalMachine.CreateSubKey(ClassKey);
                int n = 0;
                while (rk.OpenSubKey(n.ToString("D4")) != null)
                    ++n;
                RegistryKey kh = rk.CreateSubKey(n.ToString("D4"));
                kh.SetValue("ComponentId", args[2]);
                kh.SetValue("NetCfgInstanceId", Guid.NewGuid().ToString("B").ToUpper());
                kh.Close();
                rk.Close();
                Console.WriteLine("Drivers installed successfully.");
                return 0;
            }
            if (args.Length == 2 && args[0] == "remove")
            {
                RegistryKey rk = Registry.LocalMachine.CreateSubKey(ClassKey);
                int removed = 0;
                foreach (string key in rk.GetSubKeyNames())
                {
                    object oid = rk.OpenSubKey(key).GetValue("ComponentId");
                    if (oid != null && oid.ToString() == args[1])
                    {
                        rk.DeleteSubKeyTree(key);
                        ++removed;
                    }
                }
                rk.Close();
                Console.WriteLine(removed + " device(s) were removed.");
                return 0;
            }
            Console.WriteLine("usage: devcon install <inf> <id> | devcon remove <id>");
            return 1;
        }
    }
}
