/*
 * Process-wide agent settings, built once by the static constructor and read through Instance.
 * Defaults come from the field initializers. Registry values under two HKLM keys then override
 * them in order, so a value under the WOW6432Node key wins over the same value under the plain
 * key. A third key supplies only an install path for a separate server product. Missing keys or
 * values leave the defaults in place.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace WelmeTec
{
    public sealed class AgentConfig
    {
        private static readonly AgentConfig config;
        private readonly string version;
        private int port = 8889;
        private int threadCount = 5;
        private int maxLogFileSizeMB = 20;
        /// <summary>
        /// Directory of the entry assembly; used unless the registry supplies ViewAgentInstallDir.
        /// </summary>
        private string installationDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        private bool needToAutorize = true;
        private string vmwareViewServerInstallPath;

        static AgentConfig()
        {
            config = new AgentConfig();
        }

        private AgentConfig()
        {
            // Order matters: the second call overwrites anything the first one set.
            GetRegistryValues(@"SOFTWARE\Dalredor");
            GetRegistryValues(@"SOFTWARE\WOW6432Node\Dalredor");
            GetViewRegValues(@"SOFTWARE\VMware, Inc.\VMware VDM");
            version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public static AgentConfig Instance
        {
            get { return config; }
        }

        private void GetViewRegValues(string path)
        {
            // OpenSubKey returns null for a missing key, which leaves the path field null.
            var subKey = Registry.LocalMachine.OpenSubKey(path);
            if (subKey != null)
            {
                var value = subKey.GetValue("ServerInstallPath");
                if (value != null)
                {
                    vmwareViewServerInstallPath = value.ToString();
                }
                subKey.Close();
            }
        }

        private void GetRegistryValues(string path)
        {
            var subKey = Registry.LocalMachine.OpenSubKey(path);
            if (subKey != null)
            {
                //port
                var value = subKey.GetValue("ViewAgentPort");
                if (value != null)
                {
                    try
                    {
                        // The cast accepts only string (REG_SZ) data. A DWORD value throws
                        // InvalidCastException; that, or a non-numeric string, falls into the
                        // empty catch and keeps the previous port. No range check is made.
                        port = int.Parse((string)value);
                    }
                    catch
                    {
                    }
                }
                //threadCount
                value = subKey.GetValue("ViewAgentThreadCount");
                if (value != null)
                {
                    try
                    {
                        threadCount = int.Parse((string)value);
                        // Zero or negative counts fall back to 5; for example, "0" parses but is
                        // replaced by 5.
                        if (threadCount <= 0)
                        {
                            threadCount = 5;
                        }
                    }
                    catch
                    {
                    }
                }
                //install path
                value = subKey.GetValue("ViewAgentInstallDir");
                if (value != null)
                {
                    installationDir = value.ToString();
                }
                //need to autorize
                value = subKey.GetValue("ViewAgentAuthorize");
                if (value != null)
                {
                    try
                    {
                        // bool.Parse accepts "True" or "False" in any letter case; anything else
                        // keeps the current value.
                        needToAutorize = bool.Parse(value.ToString());
                    }
                    catch
                    {
                    }
                }
                //maxLogFileSizeMB
                value = subKey.GetValue("MaxLogFileSizeMB");
                if (value != null)
                {
                    try
                    {
                        // Read in megabytes under the same string-only rule as the port, with no
                        // lower or upper bound applied.
                        maxLogFileSizeMB = int.Parse((string)value);
                    }
                    catch
                    {
                    }
                }
                subKey.Close();
            }
        }

        public int Port
        {
            get { return port; }
        }

        public string InstallDir
        {
            get { return installationDir; }
        }

        public bool NeedToAuthorize
        {
            get { return needToAutorize; }
        }

        public string Version
        {
            get { return version; }
        }

        public int ThreadCount
        {
            get { return threadCount; }
        }

        public int MaxLogFileSizeMB
        {
            get { return maxLogFileSizeMB; }
        }

        public string VMwareViewServerInstallPath
        {
            get { return vmwareViewServerInstallPath; }
        }
    }
}
