// Stand-in plugin: it writes a line to standard output when it starts, when it stops and for each
// event it gets, so a run shows what the agent hands its plugins.
using System;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework.Plugin.Probe
{
    /// <summary>
    /// Plugin that reports what it is given.
    /// </summary>
    public class ProbePlugin : IAgentPlugin
    {
        public void Start()
        {
            Console.WriteLine("Probe plugin started");
        }

        public void Stop()
        {
            Console.WriteLine("Probe plugin stopped");
        }

        public void HandleEvent(string eventName, object sender, EventManagerArgs args)
        {
            Console.WriteLine($"Probe plugin got {eventName}: {args.Data}");
        }
    }
}
