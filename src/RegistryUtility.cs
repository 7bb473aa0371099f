using Microsoft.Win32;
using Torritix.SupportAssist.Client.Utilities.Contracts;

namespace Torritix.SupportAssist.Client.ServiceRegistry
{
    /// <summary>
    /// Reads the values under HKEY_LOCAL_MACHINE\SOFTWARE\Torritix\SupportAssist.
    /// </summary>
    public class RegistryUtility : IRegistryUtility
    {
        /// <summary>
        /// Returns the named value as a string, null where the key or the value is absent.
        /// </summary>
        public string GetPropertyValue(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Torritix\SupportAssist"))
            {
                return key?.GetValue(name)?.ToString();
            }
        }
    }
}
