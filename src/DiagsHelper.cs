using System.Collections.Generic;
using System.Linq;
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.Utilities.Contracts;
using Logger = Torritix.SupportAssist.Client.Logger;

namespace Torritix.SupportAssist.Client.DiagsHelper
{
    /// <summary>
    /// Picks out the plugins of an agent that come from outside the service.
    /// </summary>
    public class PluginResolver
    {
        /// <summary>
        /// Returns the agent's plugins whose type comes from another assembly than the service's own.
        /// </summary>
        public IList<IAgentPlugin> GetExternalPlugins(Torritix.Client.Framework.Agent.Agent agent)
        {
            return agent.PluginManager.Plugins.Where(plugin => plugin.GetType().Assembly != typeof(PluginResolver).Assembly).ToList();
        }
    }

    /// <summary>
    /// Unloads the external plugins of an agent.
    /// </summary>
    public class TerminateAgents : ITerminateAgents
    {
        private static Logger.ILogger Logger = Torritix.SupportAssist.Client.Logger.LogManager.GetLogger(typeof(TerminateAgents));
        private readonly PluginResolver _pluginResolver;

        public TerminateAgents(PluginResolver pluginResolver)
        {
            _pluginResolver = pluginResolver;
        }

        /// <summary>
        /// Stops each external plugin and takes it out of the agent's plugin manager.
        /// </summary>
        public void TerminateSubAgents(Torritix.Client.Framework.Agent.Agent agent)
        {
            foreach (IAgentPlugin plugin in _pluginResolver.GetExternalPlugins(agent))
            {
                plugin.Stop();
                agent.PluginManager.Remove(plugin);
                Logger.Info("Unloaded external plugin " + plugin.GetType().FullName);
            }
        }
    }
}
