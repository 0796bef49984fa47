/*
 * Stand-in for System.Management's ManagementObject on non-Windows builds, where Mono's WMI throws
 * NotImplementedException. For a Win32_LogicalDisk it answers VolumeSerialNumber with the id of the
 * file system that holds "/" (what `stat -f -c %i /` prints), in upper case; other properties are null.
 */
using System.Diagnostics;

namespace System.Management
{
    public class ManagementObject : IDisposable
    {
        private readonly string ruta;
        private string serial;

        public ManagementObject(string path)
        {
            ruta = path;
        }

        public void Get()
        {
            if (!ruta.StartsWith("Win32_LogicalDisk.", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var info = new ProcessStartInfo("stat", "-f -c %i /") { RedirectStandardOutput = true, UseShellExecute = false };
            using (Process proceso = Process.Start(info))
            {
                serial = proceso.StandardOutput.ReadToEnd().Trim().ToUpperInvariant();
                proceso.WaitForExit();
            }
        }

        public object this[string propiedad] => propiedad == "VolumeSerialNumber" ? serial : null;

        public void Dispose()
        {
        }
    }
}
