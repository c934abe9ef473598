using System;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using PRIDALIN.KeeperCare.Business;
using FENVITEC.Network;
using log4net;

namespace PRIDALIN.KeeperCare.UI.Windows.Service
{
    /// <summary>
    /// Windows service that reads the listener port from the database attribute settings and runs a
    /// TCPServer on a separate thread. Main restarts it in a loop after unexpected crashes.
    /// </summary>
    public class MachineService : ServiceBase
    {
        // Instances
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private AttributeValueBus attributeValueBus;

        // Fields
        Thread listenerThread = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public MachineService()
        {
            log.Debug(MethodBase.GetCurrentMethod().Name);
            InitializeComponent();

            try
            {   // Create the DB stuff.
                // The database connection is made here, so a bad connection string fails
                // construction and Main stops retrying.
                attributeValueBus = new AttributeValueBus();
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                log.Error(@"Unable to connect to the database.  Perhaps you should change the connection string in the .config file and restart.", ex);
                throw;
            }
        }

        /// <summary>
        /// Method is called when Windows Services is started.
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            log.Debug(MethodBase.GetCurrentMethod().Name);
            StartListener();
        }

        /// <summary>
        /// Method that is called when Windows Services is stopped.
        /// </summary>
        protected override void OnStop()
        {
            log.Debug(MethodBase.GetCurrentMethod().Name);
            if (listenerThread != null)
            {
                // Abort ends the listener thread, and the TCPServer closes its listening socket
                // before Join returns, so a new listener can bind the port at once.
                listenerThread.Abort();
                listenerThread.Join();
            }
        }

        /// <summary>
        /// Method is called when Windows Services is paused.
        /// </summary>
        protected override void OnPause()
        {
            log.Debug(MethodBase.GetCurrentMethod().Name);
            // Pause is handled as a full stop, so OnContinue must start a fresh listener rather
            // than resume the old one.
            this.OnStop();
        }

        /// <summary>
        /// Method is called when Windows Services is continued.
        /// </summary>
        protected override void OnContinue()
        {
            log.Debug(MethodBase.GetCurrentMethod().Name);
            // Starts a new listener thread and rereads the port, so a changed "Listener Port"
            // value takes effect on continue.
            this.OnStart(null);
        }

        /// <summary>
        /// Method is called when the system is shutting down.
        /// </summary>
        protected override void OnShutdown()
        {
            log.Debug(MethodBase.GetCurrentMethod().Name);
            this.OnStop();
        }

        /// <summary>
        /// Custom event handling method.
        /// </summary>
        /// <param name="command">The command to process</param>
        protected override void OnCustomCommand(int command)
        {
            log.Debug(MethodBase.GetCurrentMethod().Name);
        }


        /// <summary>
        /// This method is here to support the designer.
        /// </summary>
        private void InitializeComponent()
        {
            //  MachineService
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.ServiceName = @"PRIDALIN Keeper Care System Service";
        }

        /// <summary>
        /// Start the listener on its own thread.
        /// </summary>
        private void StartListener()
        {
            log.Debug(MethodBase.GetCurrentMethod().Name);
            try
            {
                int port;
                string listenerPortString = attributeValueBus.GetAttributeValue(@"Listener Port");
                // If the "Listener Port" value is missing or not an integer, no listener is
                // started; the service still reports as running.
                if (int.TryParse(listenerPortString, out port))
                {
                    log.InfoFormat(@"Starting the listener on port {0}.", port);
                    // Now start the TCPListener on it's own thread.
                    TCPServer tcpListener = new TCPServer(port);
                    // AsyncStart runs on its own thread so OnStart can return promptly to the
                    // service control manager.
                    listenerThread = new Thread(tcpListener.AsyncStart);
                    listenerThread.Start();
                }
                else { log.ErrorFormat(@"The ""Listener Port"" value '{0}' is not a port number; no listener is started.", listenerPortString); }
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString(), ex);
                // Rethrown so a failure to read the setting or open the port aborts the start
                // instead of leaving a running service with no listener.
                throw;
            }
        }

        /// <summary>
        /// The main entry point for the process.
        /// </summary>
        /// <param name="args"></param>
        private static void Main(string[] args)
        {
            ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            // Loop forever.  This will keep the service going.  Breaks are made when the user
            // wants to stop ie:  stop the service or shut down the server.
            bool continueLoop = true;
            // Only an unexpected exception repeats the loop; a normal stop or a SqlException ends
            // the process.
            while (continueLoop)
            {
                try
                {   // Stuff in here is run once at system startup.
                    log.Info(@"***** Starting service *****");

                    // Create the service.
                    MachineService interfaceService = new MachineService();

                    // The ServiceBase[] array holds the services to run in this process.
                    ServiceBase[] ServicesToRun = new ServiceBase[] { interfaceService };

                    // Look for -process flag to allow testing outside the service.

                    if (args.Length > 0 && args[0] == @"-process")
                    {
                        // With -process the same start path runs outside the service control
                        // manager, and the message loop keeps the process alive until it is
                        // closed.
                        interfaceService.OnStart(null);
                        System.Windows.Forms.Application.Run();
                    }
                    else
                    {
                        ServiceBase.Run(ServicesToRun);
                    }
                    // Stop the loop.  The service has stopped normally.  Most likely the 
                    // user shutdown the service manually, maybe for maintenance, through
                    // the management console.
                    continueLoop = false;
                    log.Info(@"***** Service stopped *****");
                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    // Database errors are not retried, since a bad connection string would fail
                    // again on every pass.
                    continueLoop = false;
                    log.Error(@"Unable to connect to the database.  Check the connection string in the .config file", ex);
                }
                catch (Exception ex)
                {
                    // Send the message to the log that the Service crashed.
                    continueLoop = true;
                    // Waits 60 seconds, as the installer's restart actions do, before recreating the service.
                    log.Error(@"***** SERVICE STOPPED ABNORMALLY *****", ex);
                    Thread.Sleep(1000 * 60);
                }
            }
        }
    }
}
