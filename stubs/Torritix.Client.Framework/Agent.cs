// Stand-in for the maker's client framework, which no registry serves: it loads, starts, signals and
// stops plugin DLLs, and checks no signatures and no elevation and publishes nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.UnifiedAgent.Common;

namespace Torritix.Client.Framework.Agent
{
    /// <summary>
    /// Hosts the plugins that its config's wildcards name, on a thread of its own.
    /// </summary>
    public class Agent : IDisposable
    {
        private readonly UnifiedAgentConfig _config;
        private readonly ManualResetEvent _stopRequested = new ManualResetEvent(false);
        private Thread _thread;

        public Agent(UnifiedAgentConfig config)
        {
            _config = config;
        }

        public PluginManager PluginManager { get; } = new PluginManager();

        /// <summary>
        /// Starts the agent thread: it loads and starts the plugins beside the framework's assembly,
        /// raises PluginsStarted once and waits until StopThread.
        /// </summary>
        public void StartThread()
        {
            _thread = new Thread(() =>
            {
                var sources = new PluginSource.PluginSourcesBuilder<IAgentPlugin>().
                                  AddDirectory(Path.GetDirectoryName(typeof(Agent).Assembly.Location), _config.PluginWildcards).
                                  Build();
                PluginManager.StartPlugins(PluginManager.LoadPluginsFromSources<IAgentPlugin>(sources));
                PluginManager.RaisePluginsStarted();
                _stopRequested.WaitOne();
            })
            {
                IsBackground = true
            };
            _thread.Start();
        }

        public void StopThread()
        {
            _stopRequested.Set();
            _thread.Join();
        }

        /// <summary>
        /// Stops the plugins still loaded.
        /// </summary>
        public void StopAgent()
        {
            foreach (IAgentPlugin plugin in PluginManager.Plugins)
            {
                plugin.Stop();
            }
        }

        public void Dispose()
        {
            foreach (IAgentPlugin plugin in PluginManager.Plugins)
            {
                PluginManager.Remove(plugin);
            }
            _stopRequested.Close();
        }

        /// <summary>
        /// Hands an event to each loaded plugin, on a pool thread when runAsync is set.
        /// </summary>
        public void RaiseEvent(string eventName, object sender, EventManagerArgs args, bool runAsync)
        {
            foreach (IAgentPlugin plugin in PluginManager.Plugins)
            {
                if (runAsync)
                {
                    ThreadPool.QueueUserWorkItem(_ => plugin.HandleEvent(eventName, sender, args));
                }
                else
                {
                    plugin.HandleEvent(eventName, sender, args);
                }
            }
        }
    }

    /// <summary>
    /// Loads plugins from DLLs, each path once, and keeps them.
    /// </summary>
    public class PluginManager
    {
        private readonly List<IAgentPlugin> _plugins = new List<IAgentPlugin>();
        private readonly HashSet<string> _loadedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public event EventHandler<PluginsStartedEventArgs> PluginsStarted;

        public int Count
        {
            get { lock (_plugins) return _plugins.Count; }
        }

        /// <summary>
        /// A copy of the loaded plugins.
        /// </summary>
        public IAgentPlugin[] Plugins
        {
            get { lock (_plugins) return _plugins.ToArray(); }
        }

        /// <summary>
        /// Creates each public non-abstract T in the DLLs not loaded yet, skipping those that fail
        /// to load, and returns only these.
        /// </summary>
        public List<T> LoadPluginsFromSources<T>(IEnumerable<string> sources) where T : IAgentPlugin
        {
            var loaded = new List<T>();
            foreach (string path in sources)
            {
                lock (_plugins)
                {
                    if (!_loadedPaths.Add(Path.GetFullPath(path)))
                    {
                        continue;
                    }
                }
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(path).GetExportedTypes();
                }
                catch (Exception)
                {
                    continue;
                }
                foreach (Type type in types)
                {
                    if (!type.IsAbstract && typeof(T).IsAssignableFrom(type))
                    {
                        loaded.Add((T)Activator.CreateInstance(type));
                    }
                }
            }
            lock (_plugins)
            {
                loaded.ForEach(plugin => _plugins.Add(plugin));
            }
            return loaded;
        }

        public void StartPlugins(IEnumerable<IAgentPlugin> plugins)
        {
            foreach (IAgentPlugin plugin in plugins)
            {
                plugin.Start();
            }
        }

        public void Remove(IAgentPlugin plugin)
        {
            lock (_plugins) _plugins.Remove(plugin);
        }

        internal void RaisePluginsStarted()
        {
            PluginsStarted?.Invoke(this, new PluginsStartedEventArgs());
        }
    }

    /// <summary>
    /// Collects the DLL paths that plugins are loaded from.
    /// </summary>
    public static class PluginSource
    {
        public class PluginSourcesBuilder<T>
        {
            private readonly List<string> _paths = new List<string>();

            public PluginSourcesBuilder<T> AddAssembly(string path)
            {
                _paths.Add(path);
                return this;
            }

            public PluginSourcesBuilder<T> AddDirectory(string folder, string[] wildcards)
            {
                foreach (string wildcard in wildcards)
                {
                    _paths.AddRange(Directory.GetFiles(folder, wildcard));
                }
                return this;
            }

            public List<string> Build()
            {
                return _paths;
            }
        }
    }
}
