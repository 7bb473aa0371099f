using Torritix.SupportAssist.Client.DiagsHelper;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.Utilities.Contracts;
using Logger = Torritix.SupportAssist.Client.Logger;
using System;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;

namespace Torritix.SupportAssist.Client.Agent.Service
{
    [SupportedOSPlatform("windows")]
    public static class Program
    {
        /// <summary>
        /// Entry method for service
        /// </summary>
        [ExcludeFromCodeCoverage]
        public static void Main(string[] args)
        {
            // Blocks until the service control manager stops every hosted service, so Main returns
            // only after the worker has stopped.
            ServiceBase.Run(new ServiceBase[] { new ServiceBackgroundWorker() });
        }
    }

    [SupportedOSPlatform("windows")]
    public class ServiceBackgroundWorker : ServiceBase
    {
        #region Private Members

        /// <summary>
        /// Instance of SupportAssist service
        /// </summary>
        private IService _supportAssistService = null;

        /// <summary>
        /// Thread that initializes and starts the SupportAssist service
        /// </summary>
        private Thread _initializeServiceThread;
        private static Logger.ILogger Logger = Torritix.SupportAssist.Client.Logger.LogManager.GetLogger(typeof(ServiceBackgroundWorker));
        #endregion

        /// <summary>
        /// Class constructor
        /// </summary>
        public ServiceBackgroundWorker()
        {
            // Without this flag ServiceBase never calls OnSessionChange, and the plugins would
            // receive no user session events.
            CanHandleSessionChangeEvent = true;
        }

        /// <summary>
        /// Overridden method from ServiceBase which is executed when a Start command is send to the service
        /// </summary>
        /// <param name="args">Arguments passed to the service.</param>
        protected override void OnStart(string[] args)
        {
            // OnStart runs the work on its own thread so the start command can return at once; the
            // plugin load happens after the service already reports running.
            _initializeServiceThread = new Thread(StartSupportAssistService)
            {
                IsBackground = true
            };

            _initializeServiceThread.Start();
        }

        /// <summary>
        /// Initializes and starts SupportAssist service
        /// </summary>
        private void StartSupportAssistService()
        {
            // Registered on the worker thread before anything else, so exceptions during plugin
            // initialization are also logged. The handler only logs; it does not keep the process
            // alive.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            Logger.Info("SupportAssist Service started");
            // Assigned on the background thread; OnStop and OnSessionChange wait for this thread,
            // so they never find the field still null.
            _supportAssistService = InitializeSupportAssistService();
            _supportAssistService.ServiceStart();
        }
        
        /// <summary>
        /// Initializes the SupportAssist service
        /// </summary>
        /// <returns>Instance of IService based on runtime OS</returns>
        protected virtual IService InitializeSupportAssistService()
        {
            // Virtual so a subclass can supply a different IService; the default wires the
            // registry reader and plugin terminator together here.
            return new SupportAssistService(new RegistryUtility(), 
                                                new TerminateAgents(new PluginResolver()));
        }
        
        /// <summary>
        /// Overridden method from ServiceBase which is executed when a Stop command is send to the service
        /// </summary>
        protected override void OnStop()
        {
            Logger.Info("SupportAssist Service stopped");
            // Waits until StartSupportAssistService has set the field and started the service.
            _initializeServiceThread.Join();
            _supportAssistService.ServiceStop();
        }

        /// <summary>
        /// Method from ServiceBase is invoked when a change event is received.
        /// </summary>
        /// <param name="changeDescription">Status changes for a session. </param>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            _initializeServiceThread.Join();
            _supportAssistService.OnSessionChange(changeDescription);
        }

        /// <summary>
        /// Event handler to handle the app domain unhandled exceptions.
        /// </summary>
        /// <param name="sender">app domain</param>
        /// <param name="e">unhandled exception object</param>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Assumes ExceptionObject is an Exception; any other thrown object would make this
            // line itself throw.
            Logger.Error($"Unhandled exception caught with exception details - {(e.ExceptionObject as Exception).Message} & stacktrace - {(e.ExceptionObject as Exception).StackTrace}");
        }
    }
}
