using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DalviRo.Licensing
{
    /// <summary>
    /// Identifies this machine to the licence server. Both ids are hashes of the machine's
    /// own identity (Windows' MachineGuid), so they stay the same across runs, users' sessions
    /// and plug-ins, and reveal nothing of the machine itself.
    /// </summary>
    public static class DeviceIdProvider
    {
        private static readonly Lazy<string> MachineIdentity = new Lazy<string>(ReadMachineIdentity);

        /// <summary>The id a seat is activated for, and that a signed token must name.</summary>
        public static string GetDeviceId() => Hash("device:" + MachineIdentity.Value);

        /// <summary>The id a Free trial is tied to, so one machine starts one trial.</summary>
        public static string GetHardwareId() => Hash("hardware:" + MachineIdentity.Value);

        private static string ReadMachineIdentity()
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        if (key?.GetValue("MachineGuid") is string guid && guid.Length > 0)
                        {
                            return guid;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // An unreadable store falls back to the machine name below.
            }

            return Environment.MachineName;
        }

        private static string Hash(string text)
        {
            var digest = SHA256.HashData(Encoding.UTF8.GetBytes(text));
            return Convert.ToHexString(digest, 0, 16).ToLowerInvariant();
        }
    }
}
