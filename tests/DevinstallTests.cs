/*
 * Runs devinstall.exe under mono as a child process and checks how its output ends and which
 * adapter subkeys it leaves in a private Mono registry. MONO_REGISTRY_PATH points Mono's
 * file-backed registry at a temp folder, and the build folder goes first on PATH so devinstall
 * finds devcon.exe there. Adapters reads the registry folders directly to count subkeys whose
 * values hold a given id.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the built devinstall.exe as its user does, with the devcon stand-in on PATH and a
    /// registry of its own in a temp folder.
    /// </summary>
    public class DevinstallTests : IDisposable
    {
        static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
        readonly string registry = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string classKey;

        public DevinstallTests()
        {
            // Mono's file-backed registry keeps each key as a folder in lowercase; this is the
            // network adapter class key that devcon writes its numbered subkeys under.
            classKey = Path.Combine(registry, "LocalMachine", "system", "currentcontrolset", "control", "class", "{4d36e972-e325-11ce-bfc1-08002be10318}");
            Directory.CreateDirectory(classKey);
        }

        public void Dispose()
        {
            Directory.Delete(registry, true);
        }

        string Run(string workingDirectory, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "devinstall.exe") + "\" " + string.Join(" ", args))
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            psi.EnvironmentVariables["PATH"] = bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (Process process = Process.Start(psi))
            {
                // Standard output is read while the process runs, so a full pipe cannot block it;
                // after 60 seconds the process is killed and whatever was read is returned.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(60000))
                    process.Kill();
                return output.Result;
            }
        }

        string[] Adapters(string id)
        {
            // A subkey matches when its values.xml holds the id as a value's whole text, as in
            // ">utun<".
            return Array.FindAll(Directory.GetDirectories(classKey),
                key => File.ReadAllText(Path.Combine(key, "values.xml")).Contains(">" + id + "<"));
        }

        [Fact]
        public void InstallAddsTheAdapterOnce()
        {
            Assert.EndsWith("Successful!\n", Run(bin, "install", "utun"));
            Assert.Single(Adapters("utun"));
            // A second install of the same id reports it is already there and adds no subkey.
            Assert.EndsWith("Has been installed!\n", Run(bin, "install", "utun"));
            Assert.Single(Adapters("utun"));
        }

        [Fact]
        public void RemoveDeletesTheAdapter()
        {
            Run(bin, "install", "utun");
            Assert.EndsWith("Successful!\n", Run(bin, "remove", "utun"));
            Assert.Empty(Adapters("utun"));
            Assert.EndsWith("Has been removed!\n", Run(bin, "remove", "utun"));
        }

        [Fact]
        public void ALongToolOutputDoesNotHangInstallOrRemove()
        {
            string devcon = Path.Combine(registry, "devcon.exe");
            // A shell script named devcon.exe writes 1 MB to stdout and 1 MB to stderr, then runs
            // the real devcon.exe, so both installs succeed only if devinstall keeps reading both
            // streams.
            File.WriteAllText(devcon, "#!/bin/sh\nhead -c 1000000 /dev/zero\nhead -c 1000000 /dev/zero >&2\nexec mono \"" + Path.Combine(bin, "devcon.exe") + "\" \"$@\"\n");
            Process.Start("chmod", "+x \"" + devcon + "\"").WaitForExit();
            File.Copy(Path.Combine(bin, "OemVista.inf"), Path.Combine(registry, "OemVista.inf"));
            Assert.EndsWith("Successful!\n", Run(registry, "install", "utun"));
            Assert.EndsWith("Successful!\n", Run(registry, "remove", "utun"));
        }

        [Fact]
        public void InstallWithoutTheDriverFileFails()
        {
            // The working folder has no OemVista.inf, so install fails and leaves no subkey.
            Assert.EndsWith("Error!\n", Run(registry, "install", "utun"));
            Assert.Empty(Directory.GetDirectories(classKey));
        }
    }
}
