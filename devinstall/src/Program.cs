/*
 * Installs or removes a device by its hardware id through devcon.exe, and judges the outcome by
 * searching a fixed device class key in the registry for that id. Main takes the action and id
 * from its arguments and checks whether the device is present. It runs the tool only when a change
 * is needed, then repeats the registry check to report success or error.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;

namespace devinstall
{
    class Program
    {
        /// <summary>
        /// Scans each subkey of the class key and returns the NetCfgInstanceId of the first one
        /// whose ComponentId equals id, or null if none does. Subkeys that cannot be opened or read
        /// throw, and the empty catch skips them. For example, a matching subkey without
        /// NetCfgInstanceId throws on ToString, and the search moves on to the next subkey.
        /// </summary>
        static string GetDeviceGuid(string id)
        {
		RegistryKey rk = Registry.LocalMachine.OpenSubKey (
			"SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E972-E325-11CE-BFC1-08002BE10318}" , false);
		string[] keys = rk.GetSubKeyNames ();
		string device_guid = null;
		foreach( string key in keys)
		{
			try {
				using (RegistryKey kh = rk.OpenSubKey (key , false))
				{
					object oid = kh.GetValue ("ComponentId");
					if(oid != null)
					{
						// String equality here is ordinal and case-sensitive, so "UTUN" does not
						// match "utun".
						if(oid.ToString () == id)
						{
							device_guid = kh.GetValue("NetCfgInstanceId").ToString ();
							break;
						}
					}
				}
			} catch{
			}	
		}
		// rk is not in a using block, so it is closed by hand once the loop ends or breaks.
		rk.Close ();
		return device_guid;
        }

        /// <summary>
        /// Removes every double quote and wraps the result in quotes so the id reaches devcon as
        /// one argument. For example, ab"c becomes "abc", and null becomes "".
        /// </summary>
        static string QuoteArgument(string value)
        {
            return "\"" + (value ?? "").Replace("\"", "") + "\"";
        }

        static void Main(string[] args)
        {
            String id = "utun";
            String act = "install";
            // Only "install" or "remove" change the action; any other first argument keeps the
            // default, install.
            if(args.Length>0)
            {
                if (args[0].Equals("install"))
                    act = args[0];
                else if (args[0].Equals("remove"))
                    act = "remove";
            }
            if (args.Length > 1)
                id = args[1];

            Console.WriteLine("Check for Tap Device {" + id + "} ...");

            if (act.Equals("install"))
            {
                // Checking first means a second install run prints a notice instead of adding
                // another device.
                if (GetDeviceGuid(id)==null)
                {
                    Console.WriteLine("Install Tap Device ...");
                    ProcessStartInfo psi = new ProcessStartInfo()
                    {
                        FileName = "devcon.exe",
                        Arguments = "install \"OemVista.inf\" " + QuoteArgument(id),
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    Process process = new Process() { StartInfo = psi };
                    process.Start();
                    // The tool's output is drained, unread, so a full pipe cannot block it.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // The exit code is never read, so success is decided only by the registry
                    // check that follows.
                    process.WaitForExit();
                    process.Close();

                    if (GetDeviceGuid(id) == null)
                        Console.WriteLine("Error!");
                    else
                        Console.WriteLine("Successful!");
                }
                else
                    Console.WriteLine("Has been installed!");
            }
            else if (act.Equals("remove"))
            {
                // Removal runs only when the device is found, so a repeated remove just reports it
                // as gone.
                if (GetDeviceGuid(id) != null)
                {
                    Console.WriteLine("Remove Tap Device ...");
                    ProcessStartInfo psi = new ProcessStartInfo()
                    {
                        FileName = "devcon.exe",
                        Arguments = "remove " + QuoteArgument(id),
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    Process process = new Process() { StartInfo = psi };
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit();
                    process.Close();

                    if (GetDeviceGuid(id) != null)
                        Console.WriteLine("Error!");
                    else
                        Console.WriteLine("Successful!");
                }
                else
                    Console.WriteLine("Has been removed!");
            }
        }
    }
}
