/*
 * Tests run ServiceBackgroundWorker in-process through a TestWorker subclass, with the registry
 * state and the plugin DLLs beside the binary prepared for each case. Probe and test plugins write
 * lines to a console that each test redirects into a StringWriter; Lines counts those lines, and
 * the log file is read back to check what the service wrote. RunService gives the usual order:
 * start, wait for a probe start, run the action, then always stop. A new class instance per test
 * clears the log and the dropped DLLs before anything runs.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Xunit;

namespace Torritix.SupportAssist.Client.Agent.Service.Tests
{
    /// <summary>
    /// Runs the service as Program.cs joins it, with the probe plugin beside the binary.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        private static readonly string _binFolder = Path.GetDirectoryName(typeof(ServiceBackgroundWorker).Assembly.Location);
        private static readonly string _logPath = Path.Combine(_binFolder, "SupportAssistService.log");
        private static readonly string[] _fullOnlyPlugins =
        {
            "ServiceMsp", "UICore", "MyAccount", "Wmi", "Registration", "ScheduleScan", "Iot", "Notification",
            "AlertManagement", "FileUploads", "SelfDiagnosis", "SiteConfiguration", "CrmHelper", "ProxyApi",
            "SupportAssistRemediation", "Shared"
        };
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _output = new StringWriter();

        static ServiceTests()
        {
            // Set in the static constructor so it is in place before any test touches Registry;
            // Mono then keeps its file-backed registry in a folder beside the binary.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(_binFolder, "registry"));
        }

        public ServiceTests()
        {
            // Each test must see only its own log lines and its own dropped plugins, so leftovers
            // from an earlier test are removed first.
            File.Delete(_logPath);
            foreach (string dropped in Directory.GetFiles(_binFolder, "Torritix.SupportAssist.Client.Plugin.*.dll"))
            {
                File.Delete(dropped);
            }
            // Plugins write with Console.WriteLine, so their lines land in _output, which Lines
            // searches; Dispose puts the real console back.
            Console.SetOut(_output);
        }

        public void Dispose()
        {
            Console.SetOut(_console);
        }

        [Theory]
        [InlineData("false", "false", "true", 16, 17, null)]
        [InlineData("false", "false", "true", 15, 16, "during service start is : 16")]
        [InlineData("true", null, "true", 1, 3, null)]
        [InlineData(null, "1", "True", 10, 12, null)]
        [InlineData(null, null, "false", 16, 2, "during fresh install or upgrade is : 2")]
        public void StartLoadsTheListOfTheInstallStateAndRetriesBelowItsThreshold(string firstStart, string upgrade, string fullPackage, int fullOnlyDropped, int expectedStarts, string expectedWarning)
        {
            SetInstallState(firstStart, upgrade, fullPackage);
            // Every row drops BootStrapper plus the first fullOnlyDropped names; the first row
            // drops 1 + 16 = 17 probes and expects 17 starts.
            DropProbeAs("BootStrapper");
            foreach (string plugin in _fullOnlyPlugins.Take(fullOnlyDropped))
            {
                DropProbeAs(plugin);
            }

            RunService(worker => { });

            Assert.Equal(expectedStarts, Lines("Probe plugin started"));
            string log = File.ReadAllText(_logPath);
            Assert.Contains("INFO ServiceBackgroundWorker SupportAssist Service started", log);
            // With a null expectedWarning the searched text is only the prefix ending in "retrying
            // ", so those rows assert that no retry warning was logged at all.
            Assert.Equal(expectedWarning != null, log.Contains("WARNING SupportAssistService Number of pulgins loaded while retrying " + expectedWarning));
        }

        [Fact]
        public void RetryStartsOnlyThePluginsTheFirstLoadMissed()
        {
            SetInstallState("false", "false", "true");
            DropTestPluginAs("Wmi");

            RunService(worker => { });

            // The first load finds the probe and the test plugin, whose start drops a second probe.
            Assert.Equal(2, Lines("Probe plugin started"));
            Assert.Equal(1, Lines("Test plugin started"));
        }

        [Fact]
        public void SessionChangeReachesEveryPluginWithItsReason()
        {
            SetInstallState("false", "false", "true");

            RunService(worker =>
            {
                worker.SessionChange(SessionChangeReason.SessionLogon);
                WaitFor(() => Lines("Probe plugin got OnUserSessionChange: SessionLogon") == 1);
            });
        }

        [Fact]
        public void StopUnloadsTheExternalPluginsAndLogsIt()
        {
            SetInstallState("false", "false", "true");

            RunService(worker => { });

            Assert.Equal(1, Lines("Probe plugin stopped"));
            string log = File.ReadAllText(_logPath);
            Assert.Contains("INFO TerminateAgents Unloaded external plugin Torritix.Client.Framework.Plugin.Probe.ProbePlugin", log);
            Assert.Contains("INFO ServiceBackgroundWorker SupportAssist Service stopped", log);
        }

        [Fact]
        public void SessionChangeAndStopSentDuringTheStartWaitForTheService()
        {
            SetInstallState("false", "false", "true");
            var stopped = new TestWorker();
            // The stop comes while the 200 ms sleep in InitializeSupportAssistService is still
            // running, so stopping has to wait until the service exists.
            stopped.StartService();
            stopped.StopService();
            var changed = new TestWorker();
            changed.StartService();
            changed.SessionChange(SessionChangeReason.SessionLogon);
            changed.StopService();

            // Both workers share _output, so each probe stop adds one line, giving 2.
            Assert.Equal(2, Lines("Probe plugin stopped"));
        }

        [Fact]
        public void StopGoesOnWhenAnExternalPluginFailsToUnload()
        {
            SetInstallState("false", "false", "true");
            DropTestPluginAs("Wmi");

            RunService(worker => { });

            Assert.Contains("ERROR SupportAssistService Error Occured during Service stop external plugin unload : unload failed", File.ReadAllText(_logPath));
            // The agent stops the plugin that is still loaded.
            Assert.Equal(1, Lines("Test plugin stopped"));
        }

        [Fact]
        public void UnhandledExceptionIsLoggedWithMessageAndStackTrace()
        {
            Exception crash;
            try
            {
                // Thrown and caught, not just constructed, so the exception carries a StackTrace
                // for the log text to match.
                throw new InvalidOperationException("worker crashed");
            }
            catch (InvalidOperationException exception)
            {
                crash = exception;
            }

            // The handler is private, so it is reached by reflection; if it is renamed, GetMethod
            // returns null and the call throws.
            typeof(ServiceBackgroundWorker).GetMethod("CurrentDomain_UnhandledException", BindingFlags.NonPublic | BindingFlags.Instance).
                Invoke(new TestWorker(), new object[] { AppDomain.CurrentDomain, new UnhandledExceptionEventArgs(crash, true) });

            Assert.Contains("ERROR ServiceBackgroundWorker Unhandled exception caught with exception details - worker crashed & stacktrace - " + crash.StackTrace, File.ReadAllText(_logPath));
        }

        private static void SetInstallState(string firstStart, string upgrade, string fullPackage)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Torritix\SupportAssist"))
            {
                key.SetValue("Version", "1.0.0");
                // A null value stands for a value that is absent; DeleteValue with false raises no
                // error when the value is already missing.
                foreach (var value in new[] { ("FirstServiceStart", firstStart), ("IsUpgrade", upgrade), ("FullPackageInstalled", fullPackage) })
                {
                    if (value.Item2 == null)
                    {
                        key.DeleteValue(value.Item1, false);
                    }
                    else
                    {
                        key.SetValue(value.Item1, value.Item2);
                    }
                }
            }
        }

        private static void DropProbeAs(string plugin)
        {
            // Overwrite is allowed because the same name can be dropped again within one test.
            File.Copy(Path.Combine(_binFolder, "Torritix.Client.Framework.Plugin.Probe.dll"), Path.Combine(_binFolder, $"Torritix.SupportAssist.Client.Plugin.{plugin}.dll"), true);
        }

        private static void DropTestPluginAs(string plugin)
        {
            // No overwrite: the constructor has already cleared every
            // Torritix.SupportAssist.Client.Plugin.*.dll, so this name is free.
            File.Copy(typeof(TestPlugin).Assembly.Location, Path.Combine(_binFolder, $"Torritix.SupportAssist.Client.Plugin.{plugin}.dll"));
        }

        /// <summary>
        /// Starts the service, waits for the probe's start, runs the action and stops the service.
        /// </summary>
        private void RunService(Action<TestWorker> action)
        {
            var worker = new TestWorker();
            worker.StartService();
            // Only a started probe shows that the agent thread has loaded plugins; without the
            // wait the action or the stop could run first.
            WaitFor(() => Lines("Probe plugin started") > 0);
            try
            {
                action(worker);
            }
            finally
            {
                // In finally so the agent and its plugins are stopped even when the action's
                // assertion fails.
                worker.StopService();
            }
        }

        private int Lines(string text)
        {
            // Matches whole lines only, with an optional \r for Windows line ends, so "Probe
            // plugin started" is not counted inside a longer line.
            return Regex.Matches(_output.ToString(), "^" + Regex.Escape(text) + "\r?$", RegexOptions.Multiline).Count;
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 50 ms for up to 20 seconds, then fails the test with "timed out".
            DateTime deadline = DateTime.UtcNow.AddSeconds(20);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(50);
            }
        }

        private class TestWorker : ServiceBackgroundWorker
        {
            /// <summary>
            /// OnStart and OnStop are protected, so these wrappers let the tests drive them
            /// directly.
            /// </summary>
            public void StartService() => OnStart(new string[0]);

            public void StopService() => OnStop();

            /// <summary>
            /// Builds the service late, so a command sent right after the start comes before it.
            /// </summary>
            protected override IService InitializeSupportAssistService()
            {
                Thread.Sleep(200);
                return base.InitializeSupportAssistService();
            }

            public void SessionChange(SessionChangeReason reason)
            {
                // SessionChangeDescription has no public constructor; the non-public one is called
                // with the reason and session id 1.
                OnSessionChange((SessionChangeDescription)Activator.CreateInstance(typeof(SessionChangeDescription), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { reason, 1 }, null));
            }
        }
    }

    /// <summary>
    /// Plugin whose start drops a probe that the first load missed, and whose first stop fails.
    /// </summary>
    public class TestPlugin : IAgentPlugin
    {
        /// <summary>
        /// Starts false, so only the first Stop throws and a later Stop succeeds.
        /// </summary>
        private bool _stopFailed;

        public void Start()
        {
            // The folder of the framework assembly, which holds the plugins the agent loads, so
            // the copy lands where a reload would find it.
            string folder = Path.GetDirectoryName(typeof(IAgentPlugin).Assembly.Location);
            File.Copy(Path.Combine(folder, "Torritix.Client.Framework.Plugin.Probe.dll"), Path.Combine(folder, "Torritix.SupportAssist.Client.Plugin.Controller.dll"), true);
            Console.WriteLine("Test plugin started");
        }

        public void Stop()
        {
            if (!_stopFailed)
            {
                _stopFailed = true;
                // The first stop fails with this message; the stop test expects it in the
                // service's error log, and the agent's later stop then succeeds.
                throw new InvalidOperationException("unload failed");
            }
            Console.WriteLine("Test plugin stopped");
        }

        public void HandleEvent(string eventName, object sender, EventManagerArgs args)
        {
        }
    }
}
