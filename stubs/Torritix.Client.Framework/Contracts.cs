// Stand-in for the maker's client framework, which no registry serves: the data and interfaces that
// the service and its plugins share.
using System;
using System.Collections.Generic;
using Torritix.Client.Framework.Common;

namespace Torritix.UnifiedAgent.Common
{
    /// <summary>
    /// Settings of an agent, as plain data.
    /// </summary>
    public class UnifiedAgentConfig
    {
        public UnifiedAgentConfig(Guid agentId, Guid productId)
        {
            AgentId = agentId;
            ProductId = productId;
        }

        public Guid AgentId { get; }
        public Guid ProductId { get; }
        public string ProductName { get; set; }
        public string ProductVersion { get; set; }
        public string ServiceName { get; set; }
        public string[] PluginWildcards { get; set; }
        public bool AllowUnelevatedExecution { get; set; }
        public List<Guid> PluginsToPublish { get; set; }
        public string LogPrefixName { get; set; }
        public string[] ValidCertificateHashes { get; set; }
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// A plugin that an agent loads, starts, signals and stops.
    /// </summary>
    public interface IAgentPlugin
    {
        void Start();
        void Stop();
        void HandleEvent(string eventName, object sender, EventManagerArgs args);
    }
}

namespace Torritix.Client.Framework.Common
{
    /// <summary>
    /// Data that goes with an event raised to the plugins.
    /// </summary>
    public class EventManagerArgs : EventArgs
    {
        public EventManagerArgs(object data)
        {
            Data = data;
        }

        public object Data { get; }
    }

    /// <summary>
    /// Raised once the agent has started the plugins of its config.
    /// </summary>
    public class PluginsStartedEventArgs : EventArgs
    {
    }
}
