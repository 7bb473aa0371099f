namespace Torritix.SupportAssist.Client.Utilities
{
    /// <summary>
    /// Extension methods for strings read from the registry.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// True for "true" in any case and for "1", false for anything else, null included.
        /// </summary>
        public static bool GetBoolValueFromString(this string value)
        {
            return value == "1" || string.Equals(value, "true", System.StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Facts about the plugins the agent may load.
    /// </summary>
    public static class PluginsInformation
    {
        /// <summary>
        /// Hashes of the certificates that plugins must be signed with; none are known to this build.
        /// </summary>
        public static string[] CertificateHash { get; } = new string[0];
    }
}

namespace Torritix.SupportAssist.Client.Utilities.Contracts
{
    /// <summary>
    /// Reads the values the installer leaves in the registry.
    /// </summary>
    public interface IRegistryUtility
    {
        /// <summary>
        /// Returns the named value as a string, null where it is absent.
        /// </summary>
        string GetPropertyValue(string name);
    }

    /// <summary>
    /// Unloads the plugins that come from outside the service.
    /// </summary>
    public interface ITerminateAgents
    {
        /// <summary>
        /// Stops the agent's external plugins and takes them out of it.
        /// </summary>
        void TerminateSubAgents(Torritix.Client.Framework.Agent.Agent agent);
    }
}
