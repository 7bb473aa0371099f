/*
 * Reads installation flags through the registry utility, picks a list of plugin file patterns from
 * them, and builds and starts a framework agent that loads those plugins on its own thread.
 * ServiceStart must run before ServiceStop or OnSessionChange, because only LoadPlugins assigns
 * the shared _agent field that both of them use. Once the agent reports that plugins have started,
 * one of two handlers counts the plugins held by the agent's plugin manager. Below that handler's
 * threshold, it loads plugins again from the same patterns and starts them. Stopping terminates
 * sub-agents first, then stops and disposes the agent.
 */
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.SupportAssist.Client.DiagsHelper;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.Utilities.Contracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using Logger = Torritix.SupportAssist.Client.Logger;

using Torritix.UnifiedAgent.Common;
using System.Runtime.Versioning;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.SupportAssist.Client.Agent.Service
{
    /// <summary>
    /// Background service processor class
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class SupportAssistService : IService
    {
        /// <summary>
        /// Instance of the framework agent
        /// </summary>
        private Torritix.Client.Framework.Agent.Agent _agent;
        /// <summary>
        /// Supplies the install flags, the installed version and, on each call to PluginWildCards,
        /// the current full-package flag.
        /// </summary>
        private readonly IRegistryUtility _registryUtility;
        private static Logger.ILogger Logger = Torritix.SupportAssist.Client.Logger.LogManager.GetLogger(typeof(SupportAssistService));
        /// <summary>
        /// Used only in ServiceStop to terminate the agent's sub-agents before the agent itself is
        /// stopped.
        /// </summary>
        private readonly ITerminateAgents _terminateAgents;

        /// <summary>
        /// Only stores the dependencies; no registry reads or agent creation happen until
        /// ServiceStart.
        /// </summary>
        public SupportAssistService(IRegistryUtility registryUtility, ITerminateAgents terminateAgents)
        {
            _registryUtility = registryUtility;
            _terminateAgents = terminateAgents;
        }

        /// <summary>
        /// Method to configure and start SupportAssist service
        /// </summary>
        public void ServiceStart()
        {
            // Each flag is read as a registry string and converted to a bool with
            // GetBoolValueFromString.
            var isFreshInstallation = _registryUtility.GetPropertyValue("FirstServiceStart").GetBoolValueFromString();
            var isUpgradeInstallation = _registryUtility.GetPropertyValue("IsUpgrade").GetBoolValueFromString();
            var fullPackageInstalled = _registryUtility.GetPropertyValue("FullPackageInstalled").GetBoolValueFromString();

            // The argument is true on a fresh install, on an upgrade, or whenever the full package
            // is missing. For example, fresh=false, upgrade=false, full=true gives false, while
            // full=false gives true whatever the other two flags are.
            LoadPlugins((isFreshInstallation || isUpgradeInstallation) || (!fullPackageInstalled));
        }

        
        /// <summary>
        /// Method to stop SupportAssist service
        /// </summary>
        public void ServiceStop()
        {
            // The try covers only sub-agent termination, so a failure there is logged and the
            // agent is still stopped and disposed; exceptions from the three calls below are not
            // caught here.
            try
            {
                _terminateAgents.TerminateSubAgents(_agent);
            }
            catch (Exception compExp)
            {
                Logger.Error("Error Occured during Service stop external plugin unload : " + compExp.Message);
            }
            // Stops the agent thread started in LoadPlugins, then stops and disposes the agent.
            _agent.StopThread();
            _agent.StopAgent();
            _agent.Dispose();
        }

        /// <summary>
        /// This function is called from the SessionChange ServiceBase event to propagate to sub modules.
        /// </summary>
        /// <param name="changeDescription"></param>
        public void OnSessionChange(SessionChangeDescription changeDescription)
        {
            // Only the session change Reason is passed on, wrapped in EventManagerArgs and raised
            // on the agent as "OnUserSessionChange" with this object as the sender.
            _agent.RaiseEvent("OnUserSessionChange", this, new EventManagerArgs(changeDescription.Reason), true);
        }

        #region Private methods

        /// <summary>
        /// Handling all wild cards.
        /// </summary>
        private string[] PluginWildCards()
        {
            // The registry is read again on every call, so the retry handlers use the current
            // value rather than the one ServiceStart saw.
            bool fullPackageInstalled = _registryUtility.GetPropertyValue("FullPackageInstalled").GetBoolValueFromString();
            if (fullPackageInstalled)
            {
                // Full package: the framework plugin wildcard plus the named SupportAssist plugin
                // files; BootStrapper is not in either list and is appended by the callers when
                // needed.
                return new string[]
                {
                    "Torritix.Client.Framework.Plugin.*dll",
                    "Torritix.SupportAssist.Client.Plugin.CentralDataStore.dll",
                    "Torritix.SupportAssist.Client.Plugin.Controller.dll",
                    "Torritix.SupportAssist.Client.Plugin.Entitlements.dll",
                    "Torritix.SupportAssist.Client.Plugin.ServiceMsp.dll",
                    "Torritix.SupportAssist.Client.Plugin.TpmHelper.dll",
                    "Torritix.SupportAssist.Client.Plugin.UICore.dll",
                    "Torritix.SupportAssist.Client.Plugin.MyAccount.dll",
                    "Torritix.SupportAssist.Client.Plugin.Wmi.dll",
                    "Torritix.SupportAssist.Client.Plugin.Registration.dll",
                    "Torritix.SupportAssist.Client.Plugin.Scheduler.dll",
                    "Torritix.SupportAssist.Client.Plugin.DriverUpdate.dll",
                    "Torritix.SupportAssist.Client.Plugin.Esupport.dll",
                    "Torritix.SupportAssist.Client.Plugin.ScheduleScan.dll",
                    "Torritix.SupportAssist.Client.Plugin.Iot.dll",
                    "Torritix.SupportAssist.Client.Plugin.Notification.dll",
                    "Torritix.SupportAssist.Client.Plugin.AlertManagement.dll",
                    "Torritix.SupportAssist.Client.Plugin.FileUploads.dll",
                    "Torritix.SupportAssist.Client.Plugin.SelfDiagnosis.dll",
                    "Torritix.SupportAssist.Client.Plugin.SiteConfiguration.dll",
                    "Torritix.SupportAssist.Client.Plugin.CrmHelper.dll",
                    "Torritix.SupportAssist.Client.Plugin.ProxyApi.dll",
                    "Torritix.SupportAssist.Client.Plugin.SupportAssistRemediation.dll",
                    "Torritix.SupportAssist.Client.Plugin.Policy.dll",
                    "Torritix.SupportAssist.Client.Plugin.TpmHelper.dll",
                    "Torritix.SupportAssist.Client.Plugin.Shared.dll"
                };
            }
            else
            {
                Logger.Info("Full package is not installed, hence loading MSI plugins only");
                // Reduced list of nine patterns, used when the full-package flag is false or
                // cannot be read as true.
                return new string[]
                {
                    "Torritix.Client.Framework.Plugin.*dll",
                    "Torritix.SupportAssist.Client.Plugin.CentralDataStore.dll",
                    "Torritix.SupportAssist.Client.Plugin.Controller.dll",
                    "Torritix.SupportAssist.Client.Plugin.Entitlements.dll",
                    "Torritix.SupportAssist.Client.Plugin.Scheduler.dll",
                    "Torritix.SupportAssist.Client.Plugin.DriverUpdate.dll",
                    "Torritix.SupportAssist.Client.Plugin.Policy.dll",
                    "Torritix.SupportAssist.Client.Plugin.TpmHelper.dll",
                    "Torritix.SupportAssist.Client.Plugin.Esupport.dll"
                };
            }           
        }

        /// <summary>
        /// Method to Load Framework plugins
        /// </summary>
        /// <param name="isFreshOrUpgrade">Whether this is a fresh install, an upgrade or a partial package</param>
        private void LoadPlugins(bool isFreshOrUpgrade)
        {
            // PluginWildCards returns a new array on each call, so resizing it here does not
            // affect later calls.
            var pluginWildCardsArr = PluginWildCards();

            if (isFreshOrUpgrade)
            {
                // Array.Resize copies the array into a new one with one more slot; the added slot
                // is then filled with the BootStrapper file name, so nine patterns become ten.
                Array.Resize(ref pluginWildCardsArr, pluginWildCardsArr.Length + 1);
                pluginWildCardsArr[pluginWildCardsArr.Length - 1] = "Torritix.SupportAssist.Client.Plugin.BootStrapper.dll";
            }
            // Configures the agent: the version comes from the registry "Version" value,
            // unelevated execution is off, plugin certificates are checked against
            // PluginsInformation.CertificateHash, and the listed plugin ids are passed as
            // PluginsToPublish.
            UnifiedAgentConfig agentConfig = new UnifiedAgentConfig(new Guid("{01a3cdfe-8914-45a1-9da7-afb32896dee7}"), new Guid("{742bb425-9c8e-4d77-a051-39ce353bc6a8}"))
            {
                ProductName = "SupportAssistServiceSubAgent",
                ProductVersion = _registryUtility.GetPropertyValue("Version"),
                ServiceName = "SupportAssistServiceSubAgent",
                PluginWildcards = pluginWildCardsArr,
                AllowUnelevatedExecution = false,
                PluginsToPublish = new List<Guid>
                {
                    Guid.Parse("{d7c3f6c3-720f-4f8e-b6b9-0e30c47e4b87}"),
                    Guid.Parse("{7c9e6679-7425-40de-944b-e07fc1f90ae7}"),
                    Guid.Parse("{90fc112c-d4d6-48f7-8388-17bd13e16a38}"),
                    Guid.Parse("{fbe3f4b8-4ca0-45ee-bfc4-042defafa9cc}"),
                    Guid.Parse("{d4375dba-9fb3-41a6-9cd7-a62ad3ee33d5}"),
                    Guid.Parse("{73bc2b08-24b1-4c6b-b4fc-2fe2d110ae84}"),
                    Guid.Parse("{54164536-ae16-404e-a2a2-7c655b81fa3b}"),
                    Guid.Parse("{5bfbe09c-ee22-4775-99bd-784a5cacb868}"),
                    Guid.Parse("{C042327F-B84D-4318-B260-521B603D13EB}"),
                    Guid.Parse("{120ac668-64cc-4ff5-9531-ce66a31aaed4}"),
                    Guid.Parse("{2cf927b4-66b1-43e0-b519-ef47cd77ab05}"),
                    Guid.Parse("{07102f67-1231-47ea-81d1-e954ae73a8f9}"),
                    Guid.Parse("{700222DB-F5CD-4FE7-BAFB-C30F3B6DD50B}"),
                    Guid.Parse("{f5be3b5e-6206-49cc-a7ee-c3e06f076ab2}"),
                    Guid.Parse("{0111557f-979c-461d-aad5-324393d2be06}"),
                    Guid.Parse("{E7BB762A-6D6E-49BD-BBB8-14A8151288E9}"),
                    Guid.Parse("{403AE8A6-016E-47CE-BEF7-CDD2FE571A5D}"),
                    Guid.Parse("{D6F1BF9E-1A00-4774-916F-AB09476C07D9}"),
                    Guid.Parse("{05C06C3D-83E9-4466-A106-6C08CA42EA1C}"),
                    Guid.Parse("{7520c881-24ca-4299-9aeb-c23cd5dbba5b}"),
                    Guid.Parse("{594d4321-9b38-4603-a1b7-66dc5486bbe0}"),
                    Guid.Parse("{e94e0a47-afd9-411a-b95b-7e3c7e42dabb}"),
                    Guid.Parse("{A3E2D1F6-24BA-42B0-B57E-E2352A888E3E}")
                },
                LogPrefixName = "SupportAssistService",
                ValidCertificateHashes = PluginsInformation.CertificateHash
            };

            // This is the only assignment of _agent; ServiceStop and OnSessionChange dereference
            // it afterwards.
            _agent = new Torritix.Client.Framework.Agent.Agent(agentConfig);

            // The handler that is attached decides the retry threshold and whether the retry adds
            // BootStrapper.
            if (isFreshOrUpgrade)
            {
                // The handler is attached before StartThread, so the PluginsStarted event that
                // the agent thread raises is always seen.
                _agent.PluginManager.PluginsStarted += PluginManager_PluginsStartedFreshOrUpgrade;
            }
            else
            {
                // Normal start: the retry uses only the patterns from PluginWildCards, without
                // BootStrapper.
                _agent.PluginManager.PluginsStarted += PluginManager_PluginsServiceStarted;
            }

            // The plugins start on the agent thread started here.
            _agent.StartThread();
        }

        /// <summary>
        /// Plugins start retry if it is failed to load in the first attempt
        /// Threshold : 17 plugins
        /// </summary>
        private void PluginManager_PluginsServiceStarted(object sender, PluginsStartedEventArgs e)
        {
            // Count is read from the agent's plugin manager after the plugins have started, so it
            // includes everything loaded on the first pass.
            var totalLoadedPlugins = _agent.PluginManager.Count;

            // With 17 or more plugins nothing is reloaded; with 15, for example, a warning is
            // logged and a single load-and-start pass runs.
            if (totalLoadedPlugins >= 17)
            {
                return;
            }
            else
            {
                Logger.Warning("Number of pulgins loaded while retrying during service start is : " + totalLoadedPlugins);
                // The patterns are rebuilt from the current registry value, not taken from the
                // array built in LoadPlugins.
                LoadMissedPluginsInAgent(PluginWildCards());
            }
        }

        /// <summary>
        /// Plugins start retry if it is failed to load in the first attempt
        /// Threshold : exactly 3, or at least 12 plugins
        /// </summary>
        private void PluginManager_PluginsStartedFreshOrUpgrade(object sender, PluginsStartedEventArgs e)
        {
            // Same check as the normal-start handler, but it is attached only when LoadPlugins was
            // called with true.
            var totalLoadedPlugins = _agent.PluginManager.Count;

            // Accepted counts are exactly 3 or 12 and above. For example, 3 returns, 5 triggers a
            // reload and 12 returns.
            if (totalLoadedPlugins == 3 || totalLoadedPlugins >= 12)
            {
                return;
            }
            else
            {
                Logger.Warning("Number of pulgins loaded while retrying during fresh install or upgrade is : " + totalLoadedPlugins);
                // The retry list is rebuilt and BootStrapper is appended again, matching the list
                // built in LoadPlugins on this path.
                var pluginWildCardsArr = PluginWildCards();

                // Adds one empty slot at the end, which the next line fills.
                Array.Resize(ref pluginWildCardsArr, pluginWildCardsArr.Length + 1);
                
                pluginWildCardsArr[pluginWildCardsArr.Length - 1] = "Torritix.SupportAssist.Client.Plugin.BootStrapper.dll";

                // Runs one load-and-start pass on the event's thread with the full retry list.
                LoadMissedPluginsInAgent(pluginWildCardsArr);
            }

        }


        /// <summary>
        /// Method to load plugins into the agent
        /// </summary>
        /// <param name="wildCards"> wild cards</param>
        private void LoadMissedPluginsInAgent(string[] wildCards)
        {
            // The executing assembly's location anchors the search: the assembly itself and its
            // directory.
            Assembly executingAssembly = Assembly.GetExecutingAssembly();

            // The sources are the executing assembly file plus files in its directory that match
            // the given patterns, built as sources of IAgentPlugin.
            var pluginSources = new PluginSource.PluginSourcesBuilder<IAgentPlugin>().
                                                   AddAssembly(executingAssembly.Location).
                                                   AddDirectory(Path.GetDirectoryName(executingAssembly.Location), wildCards).
                                                   Build();

            // Loads IAgentPlugin implementations from those sources into the agent's existing
            // plugin manager.
            var loadedPlugins = _agent.PluginManager.LoadPluginsFromSources<IAgentPlugin>(pluginSources);

            // Starts only the plugins returned by this load.
            _agent.PluginManager.StartPlugins(loadedPlugins);
        }
        
        #endregion
    }

    /// <summary>
    /// Interface for background service processor
    /// </summary>
    public interface IService
    {
        /// <summary>
        /// Method to start SupportAssist service
        /// </summary>
        public void ServiceStart();
        
        /// <summary>
        /// Method to stop SupportAssist service
        /// </summary>
        public void ServiceStop();

        /// <summary>
        /// Method to handle session change events
        /// </summary>
        public void OnSessionChange(SessionChangeDescription changeDescription);
    }
}
