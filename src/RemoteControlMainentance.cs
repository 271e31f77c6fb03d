/*
 * Keeps the VNC and RSM remote-control components installed, upgraded, configured or removed to
 * match the agent configuration, and reports each component's state to the server. A single
 * instance, built by a private constructor, registers config-change callbacks and subscribes a
 * periodic timer, generic-files timestamp changes and last-tunnel-disconnect events; all of these
 * call ExecuteNow, which puts an RCType on one work queue (ttud). The queue's worker calls DoWork,
 * which defers and re-queues while a tunnel connection is in progress or the SIS URL is empty,
 * then runs the RSM watchdog and the VNC watchdog, each under its own lock. Each watchdog picks
 * the catalog range for the agent version, downloads installers when needed, installs, upgrades or
 * uninstalls, applies configuration, and sends a status update only when the reported values
 * changed or about a day has passed. Start starts the queue and enables the timer; Stop stops
 * both.
 */
using System;
using System.Security;
using System.Diagnostics;
using log4net;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.framework.wmi.common;
using dradaria.agent.framework.Communication;
using dradaria.agent.framework.Communication.DataStructures;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.agenttask;
using dradaria.agent.framework.serverproxy;
using Ionic.Zip;
using dradaria.agent.module.tunnel_common;
using System.IO;
using System.Collections.Generic;
using SISRepository;
using SISRepository.Xmls;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Configuration;

namespace RemoteControl
{
    /// <summary>
    /// Only one instance exists: the constructor is private and the static readonly field below
    /// creates it when the type is first used, so the constructor's registrations and event
    /// subscriptions happen exactly once.
    /// </summary>
    public class RemoteControlMainentance
    {
        /// <summary>
        /// Name given to the work queue created in the constructor.
        /// </summary>
        public const string RC_MAINTENANCE_THREAD_NAME = "RemoteControlMainentance";
        public const string MSIEXEC = "msiexec.exe";
        /// <summary>
        /// 300000 ms is 5 × 60 × 1000. It is the lowest accepted maintenance timer interval and
        /// also the timeout handed to ProcessUtil in ExecuteProcess.
        /// </summary>
        public const int FIVE_MINUTES_IN_MS = 300000;
        /// <summary>
        /// 3600000 ms is 60 × 60 × 1000. The constructor starts with this interval and falls back
        /// to it when the configured interval is too small or cannot be read.
        /// </summary>
        private const int ONE_HOUR_MS = 3600000;

        /// <summary>
        /// Work item carried by the queue: DoWork runs the RSM watchdog for RSM or Both and the VNC
        /// watchdog for VNC or Both. The merge handler folds two different pending items into Both.
        /// </summary>
        public enum RCType
        {
            VNC, RSM, Both
        }

        public enum RSMWatchdogResult
        {
            Default,
            Installed,
            Upgraded,
            UnInstalled
        }

        /// <summary>
        /// Periodic trigger whose Elapsed handler enqueues Both; it is enabled by Start and
        /// disabled by Stop.
        /// </summary>
        private TimerReplacement maintenanceTimer = null;

        private bool isStarted = false;
        /// <summary>
        /// Single-worker queue of RCType items; its ExecuteTask event runs DoWork and its merge
        /// handler combines a new item with one already queued.
        /// </summary>
        private SimpleGenericEnumTTUD<RCType> ttud;
        private AgentLog logger = null;
        /// <summary>
        /// True for the whole of a DoWork call and reset in its finally block; read through
        /// WatchdogInProgress.
        /// </summary>
        private bool watchdogInProgress = false;
        /// <summary>
        /// Target RSM version, overwritten from the catalog entry on each RSM watchdog run before
        /// it is compared with the installed version. It is static, so the last value read is
        /// shared by every later comparison until the next run.
        /// </summary>
        private static System.Version correctRSMVersion = new System.Version("0.0.0.0");
        /// <summary>
        /// Target VNC version, refreshed from the catalog's VNCSetup.EXE entry by both
        /// ExecuteVNCWatchdog and DownloadVNCInstaller; it decides whether VNC is installed,
        /// upgraded or left alone, and whether it may be uninstalled.
        /// </summary>
        private static System.Version correctVNCVersion = new System.Version("0.0.0.0");

		/// <summary>
		/// Stub executable expected in the agent cache folder; InstallVNCWithStub copies it to a
		/// temporary folder and runs it from this path.
		/// </summary>
		public string RCStubPath
		{
			get
			{
				return Path.Combine(Utility.GetCacheFolder(), "RemoteControlStub.exe");
			}
		}

        public bool IsStarted
        {
            get
            {
                return isStarted;
            }
        }

        /// <summary>
        /// Config keys handled by OnConfigItemChanged. The constructor registers the RSM-enabled,
        /// VNC-enabled, upgrade-status and SIS URL keys; KEY_RSM_PORT is not registered there but
        /// is handled when passed through SetConfigValue and is also matched in
        /// DealWithRSMConfigType.
        /// </summary>
        public const string KEY_RSM_ENABLED = "RemoteSupportManagerEnabled";
        public const string KEY_RSM_PORT = "RSM_TargetPort";

        public const string KEY_VNC_ENABLED = "VNCEnabled";

        /// <summary>
        /// When SetConfigValue receives this key, it runs the same path as a real generic-files
        /// timestamp change instead of storing a value.
        /// </summary>
        public const string KEY_SIMULATE_TIMESTAMP_UPDATE = "SimulateGenericFilesTimestampUpdate";

        /// <summary>
        /// Accepted values are Now, Never and Once, compared case-insensitively; Now and Once allow
        /// an upgrade and Never forbids it.
        /// </summary>
        public const string KEY_RSM_UPGRADE_STATUS = "RemoteSupportManagerUpgradeStatus";
        /// <summary>
        /// Key whose value arrives Base64-encoded UTF-8 in DealWithVNCConfigType and is masked with
        /// asterisks in the log there.
        /// </summary>
        public const string KEY_VNC_PASSWORD = "VNCPassword";

        /// <summary>
        /// Same values as FIVE_MINUTES_IN_MS and ONE_HOUR_MS; the constructor uses those two
        /// constants for its interval checks.
        /// </summary>
        private const int MIN_INTERVAL_TIME_MILLISECONDS = 300000;
        private const int DEFAULT_INTERVAL_TIME_MILLISECONDS = 3600000;
        private const int RSM_INSTALL_TASK_ID = 23;
        private const int RSM_UNINSTALL_TASK_ID = 24;
        protected const int RC_TASK_SUCCESS = 0;
        protected const int RC_TASK_FAILURE = 1;
        /// <summary>
        /// Reported as VNC_ErrorMessage by HandleVNCDownloadError; the RSM watchdog reports the
        /// same text written out as a literal.
        /// </summary>
        private const string ERROR_MESSAGE_FAILED_DOWNLOADING = "Failed downloading required file(s) from the Probe / SIS. Initiating redownload.";
        private const string CONFIG_SECTION = "RemoteControl";
        protected const string CONFIG_RCVERSION = "RemoteControlVersion";
        protected const string CONFIG_RCVERVALUE = "1.0";

        #region RSM and VNC Data Acquisition & Reporting

		// Used to determine if we should send a new HeartBeat Event to the server. used to avoid duplicated events in DMS/Reports (from the HeartBeat table) when there's no config changes
		private Dictionary<string, string> RSM_Previous_Config = new Dictionary<string, string>();
		/// <summary>
		/// Starts 48 hours before construction, so the more-than-23-hours check in SubmitNow
		/// already passes on the first RSM report.
		/// </summary>
		private DateTime RSM_Last_SubmitDtTm = DateTime.Now.AddDays(-2);

        /// <summary>
        /// VNC counterparts of the RSM previous-report copy and last-submit time, updated only by
        /// ExecuteVNCWatchdog and HandleVNCDownloadError.
        /// </summary>
        private Dictionary<string, string> VNC_Previous_Config = new Dictionary<string, string>();
		private DateTime VNC_Last_SubmitDtTm = DateTime.Now.AddDays(-2);
        #endregion

		/// <summary>
		/// Catalog name of the ELDETIA installer package. A range that lists RSM.msi selects the
		/// older RSM path with DARMConfig.exe; any other range uses this file.
		/// </summary>
		public const string ELDETIAInstallerZipFile = "RSM.ZIP";

		#region Varibles for operation locks
		/// <summary>
		/// DoWork holds RSMLock around the RSM watchdog and VNCLock around the VNC watchdog. They
		/// are public, so other code can serialize its own RSM or VNC operations with the
		/// watchdogs.
		/// </summary>
		public readonly object VNCLock = new object();
		public readonly object RSMLock = new object();
		#endregion

		#region Constructors and Destructors
		/// <summary>
		/// Builds the logger first, because the interval checks below log through it. Config
		/// callbacks and event subscriptions are wired before the timer is created, but nothing is
		/// queued or run until Start is called or an event arrives.
		/// </summary>
		private RemoteControlMainentance()
        {
            this.logger = new AgentLog(LogManager.GetLogger(this.GetType()));

            AgentConfigManager.RegisterConfigItem(RemoteControlMainentance.KEY_RSM_ENABLED, OnConfigItemChanged);
            AgentConfigManager.RegisterConfigItem(RemoteControlMainentance.KEY_VNC_ENABLED, OnConfigItemChanged);
            AgentConfigManager.RegisterConfigItem("SIS URL", OnConfigItemChanged);
            AgentConfigManager.RegisterConfigItem(RemoteControlMainentance.KEY_RSM_UPGRADE_STATUS, OnConfigItemChanged);

            ttud = new SimpleGenericEnumTTUD<RCType>(RC_MAINTENANCE_THREAD_NAME);
            ttud.Logger = logger;
            ttud.ExecuteTask += DoWork;
            // Lets the queue combine a new item with one already waiting instead of holding both,
            // using ttud_EnqueueMergeHandler.
            ttud.EnqueueMergeHandler += new SimpleGenericEnumTTUD<RCType>.EnqueueMergeEventHandler(ttud_EnqueueMergeHandler);
            ApplianceConfig.Instance.GenericFilesTimestampChanged += new ApplianceConfig.GenericFilesTimestampChangedHandler(OnGenericFilesTimestampChanged);
            // Stays one hour if reading the configured interval throws, because the catch only
            // logs.
            int timerInterval = ONE_HOUR_MS;
            try
            {

                // The configured seconds are converted to milliseconds. For example, 120 s gives
                // 120000 ms, which is below 300000, so a warning is logged and one hour is used;
                // 900 s gives 900000 ms and is kept.
                timerInterval = (int)RCConfig.Instance.MaintenaceTimerIntervalSeconds * 1000;
                if (timerInterval < FIVE_MINUTES_IN_MS)
                {
                    if (this.logger.IsWarnEnabled)
                    {
                        logger.WarnFormat("RCConfig.MaintenaceTimerIntervalSeconds is below the minimum value.  Using the default value ({0} ms) instead.", ONE_HOUR_MS);
                    }
                    timerInterval = ONE_HOUR_MS;
                }
            }
            catch (System.Exception ex)
            {
                if (this.logger.IsWarnEnabled)
                {
                    logger.Warn("RemoteControlMainentance() Exception getting MaintenaceTimerIntervalSeconds:", ex);
                }
            }

            maintenanceTimer = new TimerReplacement("RCMaintenanceTimer", logger, timerInterval);
            maintenanceTimer.Elapsed += MaintenanceTimerElapsed;

            // Only the last-disconnect event does work; the first-connect handler is empty.
            TunnelManager.Instance.LastTunnelDisconnect += NotifyOnLastTunnelDisconnect;
            TunnelManager.Instance.FirstTunnelConnect += NotifyOnFirstTunnelConnect;
        }

        /// <summary>
        /// Any pair of two different items becomes Both and the queued item is replaced. For
        /// example, VNC queued and RSM arriving gives Both, and Both queued with VNC arriving stays
        /// Both. For equal items, such as RSM with RSM or Both with Both, it returns false, and the
        /// out value must still be assigned.
        /// </summary>
        bool ttud_EnqueueMergeHandler(RCType newItem, RCType queuedItem, out RCType replacementItem)
        {
            if (
                (newItem == RCType.RSM && queuedItem == RCType.VNC) ||
                (newItem == RCType.VNC && queuedItem == RCType.RSM) ||
                (newItem == RCType.Both && queuedItem == RCType.VNC) ||
                (newItem == RCType.Both && queuedItem == RCType.RSM) ||
                (newItem == RCType.RSM && queuedItem == RCType.Both) ||
                (newItem == RCType.VNC && queuedItem == RCType.Both)
                )
            {
                replacementItem = RCType.Both;
                return true;

            }

            // Otherwise keep the newItem...
            replacementItem = RCType.VNC;
            return false;
        }
        #endregion
        /// <summary>
        /// Reached from the ApplianceConfig event and from SetConfigValue's simulate key. Either
        /// way both watchdogs are queued.
        /// </summary>
        private void OnGenericFilesTimestampChanged()
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("OnGenericFilesTimestampChanged - begin");
            }
            ExecuteNow();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("OnGenericFilesTimestampChanged - end");
            }
        }
        /// <summary>
        /// Static readonly initialization runs the private constructor once; Instance returns this
        /// object.
        /// </summary>
        private static readonly RemoteControlMainentance instance = new RemoteControlMainentance();

        public static RemoteControlMainentance Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Saves RCConfig before the queue starts. isStarted becomes true only if every step
        /// succeeds, because the finally block only logs and any exception still propagates.
        /// </summary>
        public void Start()
        {
            try
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("Start begin");
                }
                RCConfig config = RCConfig.Instance;
                config.Save();

                ttud.Start();
                maintenanceTimer.Enabled = true;
                isStarted = true;
            }
            finally
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("Start - end");
                }
            }
        }
        /// <summary>
        /// Stops the queue before disabling the timer; isStarted is cleared right after the queue
        /// stops.
        /// </summary>
        public void Stop()
        {
            if (logger.IsWarnEnabled)
            {
                logger.Warn("Stop - begin");
            }
            try
            {
                ttud.Stop();
                isStarted = false;
                maintenanceTimer.Enabled = false;
            }
            finally
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("Stop - end");
                }
            }
        }

        /// <summary>
        /// Queues Both. Unlike the overload taking an RCType, it logs and swallows any exception
        /// from the queue, which suits event handlers and config callbacks.
        /// </summary>
        public void ExecuteNow()
        {
            try
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("ExecuteNow - begin");
                }
                ttud.EnqueueMerge(RCType.Both);
            }
            catch (System.Exception ex)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("ExecuteNow - exception caught:", ex);
                }
            }
            finally
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("ExecuteNow - end");
                }
            }
        }
        /// <summary>
        /// Queues only the given component. Exceptions from the queue reach the caller, because
        /// there is no catch here.
        /// </summary>
        public void ExecuteNow(RCType rcType)
        {
            try
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("ExecuteNow - begin");
                }
                ttud.EnqueueMerge(rcType);
            }
            finally
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("ExecuteNow - end");
                }
            }
        }

        /// <summary>
        /// Each timer tick queues both watchdogs through the exception-swallowing ExecuteNow.
        /// </summary>
        private void MaintenanceTimerElapsed()
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info("MaintenanceTimerElapsed - begin");
            }
            try
            {
                ExecuteNow();
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("MaintenanceTimerElapsed - end");
                }
            }
        }

        public bool WatchdogInProgress
        {
            get
            {
                return watchdogInProgress;
            }
        }

        /// <summary>
        /// First completes dw, so a DoWork run that is waiting for a connection to finish wakes
        /// early. Then it queues a watchdog for the component whose tunnel closed: VNCPort queues
        /// VNC and RDP queues RSM. Other tunnel types only complete the wait.
        /// </summary>
        private void NotifyOnLastTunnelDisconnect(object sender, TunnelManager.LastTunnelDisconnectArgs args)
        {
            NotifyRemoteControlTaskComplete();

            if (args.Tunnel.TunnelID.ApplicationType == RemoteControlType.VNCPort)
            {
                ExecuteNow(RemoteControlMainentance.RCType.VNC);
            }
            if (args.Tunnel.TunnelID.ApplicationType == RemoteControlType.RDP)
            {
                ExecuteNow(RemoteControlMainentance.RCType.RSM);
            }
        }
        private void NotifyOnFirstTunnelConnect(object sender, TunnelManager.LastTunnelDisconnectArgs args)
        {
        }

        #region DoWork
        /// <summary>
        /// DoWork waits on this for up to 10 seconds while it defers work;
        /// NotifyRemoteControlTaskComplete calls Completed on it to end the wait early.
        /// </summary>
        DelegateWait dw = new DelegateWait();

        public void NotifyRemoteControlTaskComplete()
        {
            dw.Completed();
        }
        /// <summary>
        /// Runs on the queue's worker with the dequeued item. When maintenance is disabled in
        /// RCConfig, nothing runs and only a warning is logged. Any exception from the watchdogs is
        /// logged here, so the worker keeps taking items.
        /// </summary>
        private void DoWork(RCType rcType)
        {
            try
            {
                watchdogInProgress = true;
                if (logger.IsInfoEnabled)
                {
                    logger.Info("DoWork - begin");
                }
                if (RCConfig.Instance.AllowRCMaintenance)
                {
                    // While a remote-control connection is being set up, installs and service
                    // restarts are held back: after up to 10 seconds the same item is queued again
                    // and this run ends, so the check repeats on the next dequeue.
                    if (TunnelManager.Instance.ConnectionsInProgress)
                    {
                        if (logger.IsWarnEnabled)
                        {
                            logger.Warn("Remote Control connection in progress... waiting until it completes.");
                        }
                        // Reset is called before each Wait on the shared dw; a completion from the
                        // tunnel-disconnect handler can end the wait before the 10 seconds pass.
                        this.dw.Reset();
                        this.dw.Wait(10 * 1000);
                        this.ttud.EnqueueMerge(rcType);
                        return;
                    }

                    // The catalog cannot be fetched without a server URL. The run is deferred and
                    // re-queued in the same way as above, and the SIS URL config callback also
                    // queues Both once a value arrives.
                    if (string.IsNullOrEmpty(ApplianceConfig.Instance.SISServerURL))
                    {
                        if (logger.IsWarnEnabled)
                        {
                            logger.Warn("SIS URL is null/empty... wating for config to arrive.");
                        }
                        // wait 10 sec and reschedule task
                        this.dw.Reset();
                        this.dw.Wait(10 * 1000);
                        this.ttud.EnqueueMerge(rcType);
                        return;
                    }

                    // RSM runs before VNC when the item is Both. Each runs under its own lock, so
                    // the two locks are never held together.
                    if (rcType == RCType.RSM || rcType == RCType.Both)
                    {
                        lock (this.RSMLock)
                        {
                            this.ExecuteRMSWatchdog();
                        }
                    }

                    if (rcType == RCType.VNC || rcType == RCType.Both)
                    {
                        lock (this.VNCLock)
                        {
                            this.ExecuteVNCWatchdog();
                        }
                    }
                }
                else
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.Warn("The RemoteControlMaintenance class is disabled.");
                    }
                }
            }
            catch (System.Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("Exception caught in DoWork:", ex);
                }
            }
            finally
            {
                // Cleared in finally, so an exception or an early return after re-queueing never
                // leaves the flag set.
                watchdogInProgress = false;
                if (logger.IsInfoEnabled)
                {
                    logger.Info("DoWork - end");
                }
            }
        }

        /// <summary>
        /// Returns the catalog range for the running agent's assembly version. If no range matches,
        /// it deletes the generic-files meta file and asks once more; GetSISRange refreshes the
        /// catalog on every call. If there is still no match it throws, and every exception is
        /// logged and rethrown, so both watchdogs treat it as a download failure.
        /// </summary>
        private GenericFilesRange GetRangeFromCatalogFile()
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info("UpdateGenericFilesRepository - begin");
            }

            try
            {
                Version agentVer = new Version(Utility.GetAssemblyVersion());

                GenericFilesRange range = GetSISRange(agentVer);
                if (range == null)
                {
                    try
                    {
                        // Deleting the meta file can fail without stopping the second lookup; the
                        // failure is only logged as a warning.
                        string fileName = Utility.DeleteSISGenericFilesMetaFile();
                        logger.InfoFormat("GenericFiles Meta file {0} was deleted successfully", fileName);
                    }
                    catch (Exception ex)
                    {
                        logger.WarnFormat("Failed to delete GenericFiles Meta file from repository:" + ex.Message);
                    }
                    range = GetSISRange(agentVer);
                }
                if (range == null)
                {
                    logger.InfoFormat("Range is null for agentversion:{0}", agentVer);
                    throw new Exception("No new version available for download for agentVersion:" + agentVer);
                }
                return range;
            }
            catch (System.Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("Exception caught in GetRangeFromCatalogFile: ", ex);
                }
                throw;
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("UpdateGenericFilesRepository - end");
                }
            }
        }

        /// <summary>
        /// Runs only for Both or VNC, and only when VNC is enabled, so a disabled VNC never
        /// downloads its installer. The file description carries the catalog checksum and size, and
        /// verification is requested before the download call.
        /// </summary>
        private void DownloadVNCInstaller(RCType rcType, GenericFilesRange range)
        {
            

            if (rcType == RCType.Both || rcType == RCType.VNC)
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("DownloadVNCInstaller - begin");
                }
                if (RCConfig.Instance.VNCEnabled)
                {
                    GenericFile file = range.GenericFilesGet("VNCSetup.EXE");
                    FileDescription fdVNC = new FileDescription(file.ResourcePath);
                    // Take this opportunity to update the correctVNCVersion
                    correctVNCVersion = file.Version;
                    fdVNC.Checksum = file.Checksum;
                    fdVNC.Size = file.Size;
                    fdVNC.VerifySizeAndChecksum = true;
                    // When the local copy fails the size and checksum check, running setup
                    // processes are killed and the code waits until the file is released, with 30
                    // passed to WaitFileReleased, so the downloader can replace a file a setup
                    // process still holds open.
                    if (!fdVNC.IsValid)
                    {
                        VNCInterface.KillSetupProcesses();
                        if (logger.IsWarnEnabled)
                        {
                            logger.WarnFormat("Waiting for {0} to be released.", fdVNC.LocalPath);
                        }
                        Utility.WaitFileReleased(fdVNC.LocalPath, 30);
                        if (logger.IsWarnEnabled)
                        {
                            logger.WarnFormat("File released: {0}", fdVNC.LocalPath);
                        }
                    }
                    // Called whether or not the local copy was valid; what it skips for an already
                    // valid file is up to the downloader.
                    AbstractDownloader.Instance.GetGenericFile(fdVNC);
                }
                if (logger.IsInfoEnabled)
                {
                    logger.Info("DownloadVNCInstaller - end");
                }
            }
        }

        /// <summary>
        /// Runs only for Both or RSM with RSM enabled. The range's contents pick the package: a
        /// range listing RSM.msi gets the MSI plus DARMConfig.exe, and any other range gets the
        /// ELDETIA zip.
        /// </summary>
        private void DownloadRSMInstaller(RCType rcType, GenericFilesRange range)
        {
            if (rcType == RCType.Both || rcType == RCType.RSM)
            {
                if (RCConfig.Instance.RSMEnabled)
                {

                    if (logger.IsInfoEnabled)
                    {
                        logger.Info("DownloadRSMInstaller - begin");
                    }

                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("Entering RSM install. Range identified {0}-{1}", range.MinimumVersion,range.MaximumVersion);
                    }

                    if (range.GenericFilesGet("RSM.msi") != null)
                    {
                        if (logger.IsInfoEnabled)
                        {
                            logger.Info("DownloadRSMInstaller - download RSM");
                        }

                        GenericFile rsmFile = range.GenericFilesGet("RSM.msi");
                        FileDescription fdRSM = new FileDescription(rsmFile.ResourcePath);
                        fdRSM.Checksum = rsmFile.Checksum;
                        fdRSM.Size = rsmFile.Size;
                        fdRSM.VerifySizeAndChecksum = true;
                        AbstractDownloader.Instance.GetGenericFile(fdRSM);

                        // On this path the range must list DARMConfig.exe as well as RSM.msi,
                        // because the returned entry is used directly.
                        GenericFile darmConfig = range.GenericFilesGet("DARMConfig.exe");
                        FileDescription fdDARMConfig = new FileDescription(darmConfig.ResourcePath);
                        fdDARMConfig.Checksum = darmConfig.Checksum;
                        fdDARMConfig.Size = darmConfig.Size;
                        fdDARMConfig.VerifySizeAndChecksum = true;
                        AbstractDownloader.Instance.GetGenericFile(fdDARMConfig);
                    }
                    else
                    {
                        if (logger.IsInfoEnabled)
                        {
                            logger.Info("DownloadRSMInstaller - download ELDETIA");
                        }

                        GenericFile eldetia = range.GenericFilesGet(ELDETIAInstallerZipFile);
                        FileDescription fdELDETIA = new FileDescription(eldetia.ResourcePath);
                        fdELDETIA.Checksum = eldetia.Checksum;
                        fdELDETIA.Size = eldetia.Size;
                        fdELDETIA.VerifySizeAndChecksum = true;
                        AbstractDownloader.Instance.GetGenericFile(fdELDETIA);
                    }
                    if (logger.IsInfoEnabled)
                    {
                        logger.Info("DownloadRSMInstaller - end");
                    }
                }
            }
        }

        private void DownloadRSMConfigTool()
        {
            GenericFilesRange range = GetSISRange(new Version("7.2.0.0"));
            GenericFile darmConfig = range.GenericFilesGet("DARMConfig.exe");
            FileDescription fdDARMConfig = new FileDescription(darmConfig.ResourcePath);
            fdDARMConfig.Checksum = darmConfig.Checksum;
            fdDARMConfig.Size = darmConfig.Size;
            fdDARMConfig.VerifySizeAndChecksum = true;
            AbstractDownloader.Instance.GetGenericFile(fdDARMConfig);
        }

        /// <summary>
        /// Refreshes the generic-files catalog, reads the catalog XML from the temp folder, and
        /// returns the first range whose bounds include the version at both ends. For example, with
        /// ranges 1.0–2.0 and 2.0–3.0, version 2.0 gets the first range. It returns null when the
        /// XML has no ranges or none match.
        /// </summary>
        private GenericFilesRange GetSISRange(Version agentVersion)
        {
            logger.InfoFormat("GetSISRange begin");
            AbstractDownloader.Instance.UpdateCatalogGenericFiles();
            string destination = Utility.GetTempFolder();
            GenericFilesXml genericFilesXml = new GenericFilesXml(destination);
            GenericFilesRange[] rangeSet = genericFilesXml.RangeGet();
            GenericFilesRange range = null;
            if (rangeSet != null)
            {
                foreach (GenericFilesRange genericFileRange in rangeSet)
                {
                    if (genericFileRange.MinimumVersion <= agentVersion && genericFileRange.MaximumVersion >= agentVersion)
                    {
                        range = genericFileRange;
                        logger.InfoFormat("Range identified {0}-{1} for agentversion:{2}", range.MinimumVersion, range.MaximumVersion, agentVersion);
                        break;
                    }
                }
            }
            logger.InfoFormat("GetSISRange end");
            return range;

        }

        /// <summary>
        /// Converts Boolean to Int string "1", or "0".
        /// </summary>
        private static string DARMConfigBoolToIntString(bool b)
        {
            if (b)
                return "1";
            return "0";
        }

        /// <summary>
        /// The result is solely that of ELDETIAInterface.ApplyConfigAndServiceCheck.
        /// </summary>
        private bool ApplyELDETIAConfiguration(RSMInterface rsmInterface)
        {
            return ELDETIAInterface.ApplyConfigAndServiceCheck();
        }

        /// <summary>
        /// Older RSM configuration: makes sure the DARMConfig tool is present, builds the option
        /// set from RCConfig, applies it and the fixed special options, then restarts the main RSM
        /// service. Any failure, thrown or reported, gives false; the outer finally only logs.
        /// </summary>
        private bool ApplyRSMConfiguration(RSMInterface rsmInterface)
        {
            try
            {
                bool ret = false;
                try
                {
                    if (logger.IsInfoEnabled)
                    {
                        logger.Info("ApplyRSMConfiguration - begin");
                    }
                    // We need to make sure that the latest DARMConfig tool has been downloaded...
                    if (rsmInterface.IsDarmConfigAvailable() == false)
                    {
                        try
                        {
                            DownloadRSMConfigTool();
                        }
                        catch (Exception ex)
                        {
                            if (logger.IsWarnEnabled)
                            {
                                logger.Warn("ApplyRSMConfiguration - Exception caught:", ex);
                            }
                            return false;
                        }
                    }

				    // Create dictionary with DARM config settings
				    Dictionary<RSMConfigOptions, string> configList = new Dictionary<RSMConfigOptions, string>();
				    // Boolean settings are sent as "1" or "0" through DARMConfigBoolToIntString.
				    // For example, RSM_DisplayTrayIcon set to true sends EnableSysTray = "1".
				    configList.Add(RSMConfigOptions.EnableSysTray, DARMConfigBoolToIntString(RCConfig.Instance.RSM_DisplayTrayIcon));
                    configList.Add(RSMConfigOptions.DisableWallpaper, DARMConfigBoolToIntString(RCConfig.Instance.RSM_DisableWallpaper));
				    configList.Add(RSMConfigOptions.AskForPermission, DARMConfigBoolToIntString(RCConfig.Instance.RSM_AskPermissionFromUser));
				    configList.Add(RSMConfigOptions.AskForPermissionDefault, DARMConfigBoolToIntString(RCConfig.Instance.RSM_AllowRCAfterWarningTimeout));
				    configList.Add(RSMConfigOptions.EnableUserNotification, DARMConfigBoolToIntString(RCConfig.Instance.RSM_DisplayNotification));
				    configList.Add(RSMConfigOptions.FullCtrlBypassUsrPerm, DARMConfigBoolToIntString(RCConfig.Instance.RSM_DoNotAskPermission));
				    // The warning text is wrapped in double quotes, so Please wait is sent as
				    // "Please wait". Duration and port are sent as plain decimal text.
				    configList.Add(RSMConfigOptions.PermissionText,string.Format("\"{0}\"",RCConfig.Instance.RSM_WarningText.ToString()));
				    configList.Add(RSMConfigOptions.PermissionTimeout, RCConfig.Instance.RSM_WarningDuration.ToString());
				    configList.Add(RSMConfigOptions.Port, RCConfig.Instance.RSM_TargetPort.ToString());
				    
                    // Apply config to RSM
				    bool success = rsmInterface.SetConfiguration(configList);
				    if (!success)
				    {
					    throw new Exception("Error setting RSM Configuration");
				    }
				    // Fixed option string passed as it is. A false result here, as with
				    // SetConfiguration, throws into the catch below, so the service restart is
				    // skipped.
				    success = rsmInterface.SetSpecialConfiguration("/hash /acceptunsecured 1 /ALLOWLOOPBACK 1 /DISABLEHOSTMONITOR 0");
				    if (!success)
				    {
					    throw new Exception("Error setting RSM Special Configuration");
				    }
				    
				    if (logger.IsWarnEnabled)
				    {
					    logger.Warn("Restarting the main RSM service to apply config changes.");
				    }
				    // Reached only after both configuration calls succeed, so the main service
				    // restarts only with fully applied settings.
				    rsmInterface.ReStartService(RSMInterface.RSMService.Main);
				    ret = true;
                }
                catch (System.Exception ex)
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.Warn("ApplyRSMConfiguration - Exception caught:", ex);
                    }
                }
                return ret;
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("ApplyRSMConfiguration - end");
                }
            }
        }

        /// <summary>
        /// IsRSM selects the older RSM path, which uses the DARMConfig tool. Otherwise the ELDETIA path
        /// is used, and an installed Revision below 122 sets WinRDP-based mode before ELDETIA is
        /// configured. InstalledVersion must not be null on the ELDETIA path.
        /// </summary>
        private bool ApplyConfiguration(RSMInterface rsmInterface, bool IsRSM, Version InstalledVersion)
        {
            bool result = false;

            if (!IsRSM)
            {
                bool WinRDPBased = false;
                // For example, an installed version with Revision 121 gives WinRDPBased true, and
                // Revision 122 or higher gives false.
                if (InstalledVersion.Revision < 122)
                {
                    WinRDPBased = true;
                }

                ELDETIAInterface.SetWinRDPBased(WinRDPBased);

                result = ApplyELDETIAConfiguration(rsmInterface);
            }
            else
            {
                result = ApplyRSMConfiguration(rsmInterface);
            }
            return result;
        }

        /// <summary>
        /// Returns true only when ConfigureVNC returns without throwing; every exception is logged
        /// and turns into false.
        /// </summary>
        private bool ApplyVNCConfiguration(VNCInterface vncInterface)
        {
            try
            {
                bool ret = false;
                try
                {
                    if (logger.IsInfoEnabled)
                    {
                        logger.Info("ApplyVNCConfiguration - begin");
                    }

					vncInterface.ConfigureVNC();
					ret = true;

                }
                catch (System.Exception ex)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.Error("Error setting VNC Configuration.");
                    }
                    if (logger.IsErrorEnabled)
                    {
                        logger.Error("ApplyVNCConfiguration - Exception caught:", ex);
                    }
                    ret = false;
                }
                return ret;
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("ApplyVNCConfiguration - end");
                }
            }
        }
        #endregion

		/// <summary>
		/// Checks one way only: every key of dict1 must be in dict2 with an equal value, and extra
		/// keys in dict2 are ignored. For example, {A=1} against {A=1, B=2} gives true, {A=1}
		/// against {A=2} gives false, and an empty dict1 always gives true.
		/// </summary>
		private bool CompareDictionary(IEnumerable<KeyValuePair<string, string>> dict1, Dictionary<string, string> dict2)
		{
			foreach (KeyValuePair<string, string> p1 in dict1)
			{
				if (dict2.ContainsKey(p1.Key))
				{
					if (dict2[p1.Key] != p1.Value)
					{
						return false;
					}
				}
				else
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Only the dictionary is updated here. The last-submit time is passed by value, so the
		/// caller must set its own timestamp after sending.
		/// </summary>
		private bool SubmitNow(IEnumerable<KeyValuePair<string, string>> dict1, Dictionary<string, string> dict2, DateTime LastSubmitTime)
		{
			// Compare dictionary 1 to dictionary 2
			// - If both dictionaries are the same, return false (DO NOT call ComponentStatusUpdate). return true otherwise
			// - If they are different, copy values from dictionary1 to dictionary2
			// Also compare last submit datetime to current time
			// - If last submit was more than x amount of time ago return true, no matter what.
			// So, only call ComponentStatusUpdate if we need to (to avoid storing a lot of info when there are no changes in the configuration
			if (CompareDictionary(dict1, dict2))
			{
				// Dictionaries are the same... check if LastSubmit is more than X time old.
				TimeSpan ts = System.DateTime.Now.Subtract(LastSubmitTime);
				// The check is strictly greater than 23 hours. Identical values submitted 23.5
				// hours ago are sent again, while values submitted 22 hours ago, or exactly 23
				// hours ago, are not. On a resend for time, dict2 is left as it is.
				if (ts.TotalHours > 23)
				{
					return true;
				}	
				return false;
			}

			CopyValues(dict1 , dict2);
			return true;
		}

		/// <summary>
		/// Replaces dict2's contents with dict1's. Dictionary.Add throws if dict1 yields the same
		/// key twice.
		/// </summary>
		private void CopyValues(IEnumerable<KeyValuePair<string, string>> dict1, Dictionary<string, string> dict2)
		{
			dict2.Clear();
			foreach (KeyValuePair<string, string> p1 in dict1)
			{
				dict2.Add(p1.Key, p1.Value);
			}
		}

        #region Watchdog Functions
        /// <summary>
        /// One full RSM pass: it skips everything during scheduled downtime, picks the catalog
        /// range, then, depending on RSMEnabled and the installed version, installs, upgrades,
        /// keeps or uninstalls RSM. It applies configuration where needed, checks services or
        /// connectivity, and adds status and version to a report that SubmitNow gates. Any
        /// unexpected exception is logged and no report is sent for that run.
        /// </summary>
        public void ExecuteRMSWatchdog()
        {
            // Used as the error text when the ELDETIA path finds an unsupported operating system,
            // both on a fresh install and on an upgrade.
            string os_requirement_message = "Computer does not meet system requirements . Minimum requirement: XP SP3 or 2003 SP2 or Vista SP1 or Windows 7 or Windows 2008(except core installations)";
            try
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("ExecuteRMSWatchdog - begin");
                }

                // Skip the entire work effort if in downtime (NOTE: moved this from DoWork because we still need to be sure we are downloading the Catalog config sent by the server)
                if (DownTimeHandler.Instance.IsDownTimeSet())
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.Warn("ExecuteRMSWatchdog - ScheduledDowntimeEnabled is true... skipping watchdog work.");
                    }
                    return;
                }


                // Gathers RSM_InstallStatus, RSM_ErrorMessage and RSM_Version under the
                // RemoteSupportManager component name for the status update.
                OneDeepComplexTConfig componentUpdateData = new OneDeepComplexTConfig("RemoteSupportManager");
				GenericFilesRange range = null;
                RSMInterface rsmInterface = null;
                GenericFile rsmFile = null;
                GenericFile darmConfig = null;
                System.Version ThisInstalledVersion = null;
                bool IsOldRSM = false;
                try
                {
                    // The range decides the path: if it lists RSM.msi, the older DARMConfig-based
                    // RSM is managed; otherwise ELDETIA is.
                    range = GetRangeFromCatalogFile();
                    if (range.GenericFilesGet("RSM.msi") != null)
                    {
                        IsOldRSM = true;
                    }
                }
                catch (System.Exception ex)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.Error("Failed downloading required file(s) from the Probe / SIS. Initiating redownload.", ex);
                    }
                    // A failed catalog lookup is reported as InstallFailed and the run ends before
                    // any install or version check, so RSM_Version is not sent in this case.
                    componentUpdateData.AddComplexValue("RSM_InstallStatus", InstallationStatus.InstallFailed);
                    componentUpdateData.AddComplexValue("RSM_ErrorMessage", "Failed downloading required file(s) from the Probe / SIS. Initiating redownload.");
                    if (this.SubmitNow(componentUpdateData.GetValues(), this.RSM_Previous_Config, this.RSM_Last_SubmitDtTm))
                    {
                        SendComponentStatusUpdate(componentUpdateData);
                        this.RSM_Last_SubmitDtTm = System.DateTime.Now;
                    }
                    return;
                }
                // else... carry on....

                string errorMessage = null;

                RCType rcType = RCType.RSM;


                if (RCConfig.Instance.RSMEnabled)
                {

                    if (IsOldRSM)
                    {
                        rsmFile = range.GenericFilesGet("RSM.msi");
                        darmConfig = range.GenericFilesGet("DARMConfig.exe");
                    }
                    else
                    {
                        rsmFile = range.GenericFilesGet(ELDETIAInstallerZipFile);
                    }

                    // Take this opportunity to update the correctRSMVersion
                    correctRSMVersion = rsmFile.Version;
                    
                    if (IsOldRSM)
                    {
                        // The older path is given both the MSI and the DARMConfig locations; the
                        // ELDETIA path gets only the zip location. The installed version read next
                        // is null when nothing is installed.
                        rsmInterface = new RSMInterface(rsmFile.AssetLocation, darmConfig.AssetLocation);
                    }
                    else
                    {
                        rsmInterface = new RSMInterface(rsmFile.AssetLocation, null);
                    }
                    ThisInstalledVersion = rsmInterface.GetVersion();

                    try
                    {
                        // RSMInitialInstall always downloads. Otherwise RSMAllowUpgrade downloads
                        // only when nothing is installed or the installed version differs from the
                        // target. For example, installed 9.1 with target 9.2 downloads, and
                        // installed 9.2 does not. With both flags false nothing is downloaded.
                        if (RCConfig.Instance.RSMInitialInstall)
                        {
                            DownloadRSMInstaller(rcType, range);
                        }
                        else if (RCConfig.Instance.RSMAllowUpgrade)
                        {
                            if (ThisInstalledVersion == null || !ThisInstalledVersion.Equals(correctRSMVersion))
                            {
                                DownloadRSMInstaller(rcType, range);
                            }
                            else
                            {
                                logger.InfoFormat("RSM will not be downloaded: RSM already installed at version: {0}", ThisInstalledVersion);
                            }
                        }
                        else
                        {
                            logger.InfoFormat("RSM will not be downloaded:RCConfig.Instance.RSMAllowUpgrade and RCConfig.Instance.RSMInitialInstall is false.");
                        }

                    }
                    catch (System.Exception ex)
                    {
                        if (logger.IsErrorEnabled)
                        {
                            logger.Error("Failed downloading required file(s) from the Probe / SIS. Initiating redownload.", ex);
                        }
                        // A download failure is reported the same way as a failed catalog lookup
                        // and ends the run without installing.
                        componentUpdateData.AddComplexValue("RSM_InstallStatus", InstallationStatus.InstallFailed);
                        componentUpdateData.AddComplexValue("RSM_ErrorMessage", "Failed downloading required file(s) from the Probe / SIS. Initiating redownload.");
                        if (this.SubmitNow(componentUpdateData.GetValues(), this.RSM_Previous_Config, this.RSM_Last_SubmitDtTm))
                        {
                            SendComponentStatusUpdate(componentUpdateData);
                            this.RSM_Last_SubmitDtTm = System.DateTime.Now;
                        }
                        return;
                    }

                    //----------------------------------------------------------------------------
                    InstallActionTaken InstallAction = InstallActionTaken.InstallFailed;
                    //----------------------------------------------------------------------------

                    if (ThisInstalledVersion == null)
                    {
                        // No RSM Installed... let's install the latest...

                        // SIS Sep'14: Dont allow Win2008, win7 install on CORE n Win2012 onwards
                        if (IsOldRSM == false && !IsSupportedOS())
                        {
                        	InstallAction = InstallActionTaken.InstallFailed;
                        	errorMessage = os_requirement_message;
							logger.Debug(os_requirement_message);
                        }
                        else
                        {
                            if (logger.IsInfoEnabled)
                            {
                                logger.InfoFormat("Installing RSM version {0}.", correctRSMVersion);
                            }
                            // Installs the catalog's version; errorMessage comes back from the
                            // interface and is reported only if the install fails.
                            bool Install_OK = rsmInterface.Install(rsmFile.Version, out errorMessage);
                            if (Install_OK)
                            {
                                if (logger.IsInfoEnabled)
                                {
                                    logger.Info("RSM Installed OK.");
                                }
                                InstallAction = InstallActionTaken.InstalledFreshNothingInstalledBefore;
                            }
                            else
                            {
                                if (logger.IsInfoEnabled)
                                {
                                    logger.Info("RSM Install Failed.");
                                }
                            }
                        }
                    }
                    else if (ThisInstalledVersion.Equals(correctRSMVersion))
                    {
                        // Already installed - no install action needed...

                        rsmInterface.TurnOffTheLights(ThisInstalledVersion);


                        // An installed version equal to the target needs no install; configuration
                        // then runs only if CheckNewRSMConfigAvailable reports new settings.
                        InstallAction = InstallActionTaken.AlreadyInstalled;
                        if (logger.IsInfoEnabled)
                        {
                            logger.InfoFormat("RSM already installed at version: {0}", ThisInstalledVersion);
                        }
                    }
                    else
                    {
                        // Installed but different from the target. An upgrade is attempted only
                        // when RSMAllowUpgrade or RSMInitialInstall is set; otherwise the existing
                        // version is kept and treated as installed.
                        rsmInterface.TurnOffTheLights(ThisInstalledVersion);

                        if (logger.IsInfoEnabled)
                        {
                            logger.InfoFormat("Old version of RSM ({0}) detected - need to upgrade.", ThisInstalledVersion);
                        }
                        // found an old version installed... let's try to upgrade it...
                        if (RCConfig.Instance.RSMAllowUpgrade || RCConfig.Instance.RSMInitialInstall)
                        {
                            // SIS Sep'14: Dont allow Win2008, win7 install on CORE n Win2012 onwards
							if (IsOldRSM == false && !IsSupportedOS())
							{
								// On an unsupported system the old ELDETIA install is kept and
								// counted as installed, so the report says Installed and the error
								// text set here is not sent. IsOldRSM is forced to true so the
								// service checks of the older path run.
								InstallAction = InstallActionTaken.AlreadyInstalled;
								errorMessage = os_requirement_message;
								logger.Debug(os_requirement_message);

                                // Continue to partial service checking...
                                IsOldRSM = true;
							}
							else
							{
	                            // Attempt to uninstall the old version
	                            if (logger.IsInfoEnabled)
	                            {
	                                logger.InfoFormat("About to try to uninstall the current RSM version ({0})", ThisInstalledVersion);
	                            }
	                            // The uninstall result is only logged; the new version is
	                            // installed even if the uninstall failed, and errorMessage is
	                            // overwritten by the install call.
	                            bool UnInstall_OK = rsmInterface.UnInstall(ThisInstalledVersion, out errorMessage);
	                            if (logger.IsWarnEnabled)
	                            {
	                                if (UnInstall_OK)
	                                {
	                                    logger.WarnFormat("Previous version of RSM ({0}) uninstalled.", ThisInstalledVersion);
	                                }
	                                else
	                                {
	                                    logger.WarnFormat("Uninstall of previous RSM Version ({0}) failed.", ThisInstalledVersion);
	                                    logger.WarnFormat("Going to attempt install of the new version anyway.");
	                                }
	                            }
	                            // Attempt to install the new version.
	                            if (logger.IsInfoEnabled)
	                            {
	                                logger.InfoFormat("Installing RSM version {0}.", correctRSMVersion);
	                            }
	                            bool InstallNewVersion_OK = rsmInterface.Install(rsmFile.Version, out errorMessage);
	                            if (InstallNewVersion_OK)
	                            {
	                                if (logger.IsInfoEnabled)
	                                {
	                                    logger.Info("RSM Upgraded OK.");
	                                }
	                                // Marking the result as Upgraded forces the configuration step
	                                // below even when no new config is pending.
	                                InstallAction = InstallActionTaken.Upgraded;
	                            }
	                            else
	                            {
	                                if (logger.IsInfoEnabled)
	                                {
	                                    logger.Info("RSM Upgrade Failed.");
	                                }
	                            }
                            }
                        }
                        else
                        {
                            if (logger.IsWarnEnabled)
                            {
                                logger.Warn("RSM Upgrade is not currently enabled - not upgrading.");
                            }


                            // set the installation ok to true...
                            InstallAction = InstallActionTaken.AlreadyInstalled;

                            // If current RSM version is >=10, running RSMInterface with IsOldRSM=true wont work. This case is possible on fresh installs
                            if (ThisInstalledVersion.Major >= 10) 
                            {
								// The installed major version picks the path when upgrades are
								// off. For example, 10.2 keeps the ELDETIA path, while 9.5
								// switches to the cache-directory RSM interface and the older
								// path.
								logger.Warn("RSM Upgrade is not enabled & Current RSM version installed is >=10. Set the IsOldRSM process to false.");
								IsOldRSM = false;
							}
							else
							{
								// Most cases, this will be true...
								// Continue to partial service checking...
								rsmInterface = RSMInterface.InstanceUsingCacheDirectory;
								IsOldRSM = true;
							}
                        }
                    }

                    // Check to see if we need to do configuration...
					if (InstallAction != InstallActionTaken.InstallFailed)
					{
						// Configuration and service checks run for every outcome except
						// InstallFailed.
						int LastConfigApplied;

						// Disable flags used to trigger installation and update
						RCConfig.Instance.RSMInitialInstall = false;
						// Both install triggers are cleared before configuration is tried, so a
						// Now or Once request leads to at most one successful install or upgrade,
						// even if configuring afterwards fails.
						RCConfig.Instance.RSMAllowUpgrade = false;

						// LastConfigApplied is recorded only after ApplyConfiguration succeeds, so
						// a failed application is retried on the next run.
						bool NewConfigAvailable = RCConfig.Instance.CheckNewRSMConfigAvailable(out LastConfigApplied);

						// Perform configuration even on fresh install or upgrade case - otherwise DARM might not get enabled until the next configuration refresh
						if (NewConfigAvailable || InstallAction == InstallActionTaken.InstalledFreshNothingInstalledBefore || InstallAction == InstallActionTaken.Upgraded)
						{
							// this ensures we are actually applying the configuration, not just recording it.
							ThisInstalledVersion = rsmInterface.GetVersion();
							// The version is read again because an install or upgrade may have
							// changed it, and the ELDETIA path needs a non-null version for its
							// revision check.
							bool ConfigApplied = this.ApplyConfiguration(rsmInterface, IsOldRSM, ThisInstalledVersion);
							if (ConfigApplied)
							{
								if (logger.IsInfoEnabled)
								{
									logger.Info("RSM Configuration applied OK.");
								}
								// Update last configuration id applied property
								RCConfig.Instance.LastRSMConfigApplied = LastConfigApplied;
							}
						}


                        // Older path only: a stopped maintenance service is started, and a failure
                        // is only logged.
                        if (IsOldRSM)
                        {
						    try
						    {
						        if (!rsmInterface.IsServiceRunning(RSMInterface.RSMService.Maintenance))
						        {
						            if (logger.IsWarnEnabled)
						            {
						                logger.Warn("Restarting RSM Maintenance service.");
						            }
						            rsmInterface.StartService(RSMInterface.RSMService.Maintenance);
						        }
						    }
						    catch (Exception)
						    {
						        if (logger.IsErrorEnabled)
						        {
						            logger.Error("Failed starting the RSM maintenance service.");
						        }
						    }
						}

						// Perform connectivity test
						bool connectivityOK = false;
						// The port connectivity result is only logged; it does not change the
						// reported install status.
						if (IsOldRSM)
						{
						    connectivityOK = rsmInterface.CheckConnectivity(RCConfig.Instance.RSM_TargetPort);
						    if (connectivityOK)
						    {
						        if (logger.IsInfoEnabled)
						        {
						            logger.Info("RSM connectivity test succeeded.");
						        }
						    }
						    else
						    {
						        if (logger.IsWarnEnabled)
						        {
						            logger.Warn("RSM connectivity test failed.");
						        }
						    }
						}
						else
						{
						    // On the ELDETIA path all ELDETIA services are checked, and started if any are
						    // down, instead of running a port test.
						    if (!ELDETIAInterface.CheckAllELDETIAServicesRunning())
						    {
						        ELDETIAInterface.StartAllELDETIAServices();
						    }

						}
					}


                    //
                    // Report the status...
                    //
                    
                    if (InstallAction == InstallActionTaken.InstallFailed)
                    {
                        // The error text combines a fixed prefix with whatever errorMessage the
                        // install or OS check left behind.
                        componentUpdateData.AddComplexValue("RSM_InstallStatus", InstallationStatus.InstallFailed);
                        componentUpdateData.AddComplexValue("RSM_ErrorMessage", "RSM Installation Failed. " + errorMessage);
                    }
                    else
                    {
                        componentUpdateData.AddComplexValue("RSM_InstallStatus", InstallationStatus.Installed);
                    }
                }
                else
                {
                    // RSM should be uninstalled...
                    // let's try...

                    rsmInterface = new RSMInterface(null, null);
                    // RSM disabled: nothing installed is reported as Uninstalled; otherwise an
                    // uninstall is attempted and its outcome is reported with the interface's
                    // error text on failure.
                    ThisInstalledVersion = rsmInterface.GetVersion();
                    if (ThisInstalledVersion == null)
                    {
                        componentUpdateData.AddComplexValue("RSM_InstallStatus", "Uninstalled");
                    }
                    else
                    {
                        bool UnInstall_OK = rsmInterface.UnInstall(ThisInstalledVersion, out errorMessage);
                        if (UnInstall_OK)
                        {
                            if (logger.IsInfoEnabled)
                            {
                                logger.Info("RSM Uninstalled OK.");
                            }
                            componentUpdateData.AddComplexValue("RSM_InstallStatus", InstallationStatus.Uninstalled);
                        }
                        else
                        {
                            if (logger.IsInfoEnabled)
                            {
                                logger.Info("RSM Uninstall Failed.");
                            }
                            componentUpdateData.AddComplexValue("RSM_InstallStatus", InstallationStatus.UninstallFailed);
                            componentUpdateData.AddComplexValue("RSM_ErrorMessage", "RSM Uninstall Failed. " + errorMessage);
                        }
                    }

                }

                // An ELDETIA version, when one is found, is reported in place of the RSM interface's
                // version.
                System.Version NRMversion = RCUtil.GetELDETIAVersion();
                if (NRMversion != null)
                {
                    componentUpdateData.AddComplexValue("RSM_Version", RCUtil.GetELDETIAVersionAsString());
                }
                else
                {
                    componentUpdateData.AddComplexValue("RSM_Version", rsmInterface.GetVersion());
                }
				
				// The report is sent only when SubmitNow says the values changed or more than 23
				// hours have passed, and only then does the last-submit time move forward.
				if (this.SubmitNow(componentUpdateData.GetValues(), this.RSM_Previous_Config, this.RSM_Last_SubmitDtTm))
				{
					SendComponentStatusUpdate(componentUpdateData);
					this.RSM_Last_SubmitDtTm = System.DateTime.Now;
				}
            }
            catch (System.Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("ExecuteRMSWatchdog - Exception caught:", ex);
                }
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("ExecuteRMSWatchdog - end");
                }
            }
        }

        /// <summary>
        /// This function checks the OS version and SP details.
        /// allows Only XP SP3 or 2003 SP2 or Vista SP1 or Windows 7 or Windows 2008(except core installations)
        /// Any other version is denied
        /// </summary>
        /// <returns>true, if the OS version and SP are supported</returns>
        private bool IsSupportedOS()
        {
            // Returns false for any non-NT platform and for any version up to 5.0. Version 5.1
            // needs service pack 3 or higher, and 5.2 needs service pack 2 or higher. For 6.0, an
            // OS SKU below 7 needs a service pack above 0, SKUs 12 to 14 are refused and any other
            // SKU is accepted. Any later version is accepted unless its SKU is 12, 13 or 14. For
            // example, 6.1 with SKU 12 gives false.
            PlatformID pid = Environment.OSVersion.Platform;
            bool IsSupportedOS = false;
            if (pid == PlatformID.Win32NT)
            {
                int nMajorVer = Environment.OSVersion.Version.Major;
                int nMinorVer = Environment.OSVersion.Version.Minor;
                int nServicePack = Utility.GetServicePackNumber();
                int osSku = WMIHelper.GetOSSKU();
                //Take into consideration of the current logged-on user OS
                logger.InfoFormat("IsSupportedOS(): MajorVer={0}, MinorVer={1}, ServicePack={2}, OSSKU={3}", nMajorVer, nMinorVer, nServicePack,osSku);
                if ((nMajorVer > 5) || ((nMajorVer == 5) && (nMinorVer > 0)))
                {
                    // Dont allow Win2008, win7 install on CORE n Win2012 onwards
                    if ((nMajorVer == 5) && (nMinorVer == 1))
                    {
                        if (nServicePack >= 3)
                        {
                            IsSupportedOS = true;
                        }
                    }
                    else if ((nMajorVer == 5) && (nMinorVer == 2))
                    {
                        if (nServicePack >= 2)
                        {
                            IsSupportedOS = true;
                        }
                    }
                    else if ((nMajorVer == 6) && (nMinorVer == 0))
                    {
                        if (osSku < 7)  //If the OS is of WIN2008 version then provide support for Win 2008 Sp1 or higher, else deny
                        {
                            if (nServicePack > 0)
                            {
                                IsSupportedOS = true;
                            }
                        }
                        //As we have deprecated the win2008 non-core version, hence we can support others.
                        //Refer Case 76913: Change for supporting RSM on Win2012 non core servers
                        else if (osSku >= 12 && osSku <= 14)
                        {}
                        else
                        {
                            IsSupportedOS = true;
                        }                        
                    }
                    else
                    {
                        if (osSku >= 12 && osSku <= 14)
                        { }
                        else
                        {
                            IsSupportedOS = true;
                        }
                    }
                }                
            }
            return IsSupportedOS;
        }

        /// <summary>
        /// One full VNC pass: downtime handling, catalog lookup, a download when the installed
        /// version is missing or different, then install, upgrade or keep when VNC is enabled, or a
        /// guarded uninstall when it is disabled, followed by a version report gated by SubmitNow.
        /// </summary>
        private void ExecuteVNCWatchdog()
        {
            try
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("ExecuteVNCWatchdog - begin");
                }

                // Skip the entire work effort if in downtime (NOTE: moved this from DoWork because we still need to be sure we are downloading the Catalog config sent by the server)
                if (DownTimeHandler.Instance.IsDownTimeSet())
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.Warn("ExecuteVNCWatchdog - ScheduledDowntimeEnabled is true... skipping watchdog work.");
                    }
                    // be sure to shut down VNC server if it's running...
                    VNCInterface.StopService();

                    // don't kick (log off) the RDP user if were in downtime... set that back to false...
                    VNCInterface.SetKickRDP(false);

                    return;
                }

                OneDeepComplexTConfig componentUpdateData = new OneDeepComplexTConfig("VNC");
				GenericFilesRange range = null;
                try
                {
                    range = GetRangeFromCatalogFile();
                }
                catch (System.Exception)
                {
                    // Catalog and download failures both go through HandleVNCDownloadError and end
                    // the run before any install or uninstall.
                    HandleVNCDownloadError(componentUpdateData);
                    return;
                }
                // The range must list VNCSetup.EXE; its version becomes the target and its asset
                // location is used for installs.
                GenericFile file = range.GenericFilesGet("VNCSetup.EXE");
                // Take this opportunity to update the correctVNCVersion
                correctVNCVersion = file.Version;
                VNCInterface vncInterface = new VNCInterface(file.AssetLocation);
                System.Version ThisInstalledVersion = vncInterface.GetVersion();


                bool vncRegExists = vncInterface.IsReallyInstalled();

                if (ThisInstalledVersion != null) // version in registry exists, let's make sure its really installed by checking the registry the version exists in.
                {
                    if (ThisInstalledVersion.Equals(correctVNCVersion) && !vncRegExists) // if the exact same version is in the registry but doesnt exist, the version must have been manually removed, re-install the necessary version name into the registry.
                    {
                        ThisInstalledVersion = null;
                    }
                }

                try
                {
                    // Because DownloadVNCInstaller also checks VNCEnabled, a disabled VNC reaches
                    // this call but downloads nothing.
                    if (ThisInstalledVersion == null || !ThisInstalledVersion.Equals(correctVNCVersion))
                    {
                        DownloadVNCInstaller(RCType.VNC, range);
                    }
                    else
                    {
                        logger.Info("VNC will not be downloaded: currentVNCVersion is not null and currentVNCVersion matches correctVNCVersion");
                    }

                }
                catch (System.Exception)
                {
                    HandleVNCDownloadError(componentUpdateData);
                    return;
                }
                // The install decision mirrors RSM, but without the OS check or upgrade flags:
                // missing means install, equal means keep, and different means uninstall and then
                // install.
                if (RCConfig.Instance.VNCEnabled)
                {
                    //----------------------------------------------------------------------------
                    InstallActionTaken InstallAction = InstallActionTaken.InstallFailed;
                    //----------------------------------------------------------------------------
                    if (ThisInstalledVersion == null)
                    {
                        // No VNC Installed... let's install the latest...
                        if (logger.IsInfoEnabled)
                        {
                            logger.InfoFormat("Installing VNC version {0}.", correctVNCVersion);
                        }
                        bool Install_OK = vncInterface.Install();
                        if (Install_OK)
                        {
                            if (logger.IsInfoEnabled)
                            {
                                logger.Info("VNC Installed OK.");
                            }
                            InstallAction = InstallActionTaken.InstalledFreshNothingInstalledBefore;
                        }
                        else
                        {
                            if (logger.IsInfoEnabled)
                            {
                                logger.Info("VNC Install Failed.");
                            }
                        }
                    }
                    else if (ThisInstalledVersion.Equals(correctVNCVersion))
                    {
                        // Already installed - no install action needed...
                        InstallAction = InstallActionTaken.AlreadyInstalled;
                        if (logger.IsInfoEnabled)
                        {
                            logger.InfoFormat("VNC already installed at version: {0}", ThisInstalledVersion);
                        }

						// CSD - Hack to fix corrupt registry...
						VNCInterface.SetRegistryWhoInstalled();
                    }
                    else
                    {
                        if (logger.IsInfoEnabled)
                        {
                            logger.InfoFormat("Old version of VNC ({0}) detected - need to upgrade.", ThisInstalledVersion);
                        }
                        // found an old version installed... let's try to upgrade it...

                        // Attempt to uninstall the old version
                        bool UnInstall_OK = vncInterface.UnInstall(ThisInstalledVersion);
                        // As with RSM, a failed uninstall is only logged and the install still
                        // follows.
                        if (UnInstall_OK)
                        {
                            if (logger.IsWarnEnabled)
                            {
                                logger.WarnFormat("Previous version of VNC ({0}) uninstalled.", ThisInstalledVersion);
                            }
                        }
                        else
                        {
                            if (logger.IsWarnEnabled)
                            {
                                logger.WarnFormat("Uninstall of previous VNC Version ({0}) failed.", ThisInstalledVersion);
                            }
                            if (logger.IsWarnEnabled)
                            {
                                logger.WarnFormat("Going to attempt install of the new version anyway.");
                            }
                        }
                        // Attempt to install the new version.
                        if (logger.IsInfoEnabled)
                        {
                            logger.InfoFormat("Installing VNC version {0}.", correctVNCVersion);
                        }
                        bool InstallNewVersion_OK = vncInterface.Install();
                        if (InstallNewVersion_OK)
                        {
                            if (logger.IsInfoEnabled)
                            {
                                logger.Info("VNC Upgraded OK.");
                            }
                            InstallAction = InstallActionTaken.Upgraded;
                        }
                        else
                        {
                            if (logger.IsInfoEnabled)
                            {
                                logger.Info("VNC Upgrade Failed.");
                            }
                        }

                    }

                    // Check to see if we need to do configuration...
                    if (InstallAction != InstallActionTaken.InstallFailed)
                    {
                        int LastConfigApplied;

                        // Unlike the RSM pass, no install flags are cleared; only the last applied
                        // config id is recorded, and only when configuration succeeds.
                        bool NewConfigAvailable = RCConfig.Instance.CheckNewVNCConfigAvailable(out LastConfigApplied);

                        // Perform configuration even on fresh install or upgrade case - otherwise the VNC would need
                        // a subsequent restart to load default VNC config and properly bring up the RC service.
                        if (NewConfigAvailable || 
                            InstallAction == InstallActionTaken.InstalledFreshNothingInstalledBefore || 
                            InstallAction == InstallActionTaken.Upgraded)
                        {
                        
                            // The service is stopped before new settings are written; it is
                            // started again below on every non-failed path, whether or not
                            // configuration ran.
                            VNCInterface.StopService();

                            // this ensures we are actually applying the configuration, not just recording it.
                            bool ConfigApplied = this.ApplyVNCConfiguration(vncInterface);
                            
                            if (ConfigApplied)
                            {
                                if (logger.IsInfoEnabled)
                                {
                                    logger.Info("VNC Configuration applied OK.");
                                }
                                // Update last configuration id applied property
                                RCConfig.Instance.LastVNCConfigApplied = LastConfigApplied;
                            }
                        }
                        else
                        {
                            if (logger.IsInfoEnabled)
                            {
                                logger.InfoFormat("VNC Config checksum is up to date ({0}), no need to apply configuration.", LastConfigApplied);
                            }
                        }

                        // Kick-RDP is reset to false and the service started on each successful
                        // pass, so a service that has stopped is brought back up by the next
                        // watchdog run.
                        VNCInterface.SetKickRDP(false);
                        VNCInterface.StartService();
                        // Perform connectivity test
                        bool connectivityOK = VNCInterface.CheckConnectivity(RCConfig.Instance.VNC_HostPort);
                        // The result is only logged and does not change the reported status.
                        if (connectivityOK)
                        {
                            if (logger.IsInfoEnabled)
                            {
                                logger.Warn("VNC connectivity test succeeded.");
                            }
                        }
                        else
                        {
                            if (logger.IsWarnEnabled)
                            {
                                logger.Warn("VNC connectivity test failed.");
                            }
                        }
                    }


                    //
                    // Report the status...
                    //
                    if (InstallAction == InstallActionTaken.InstallFailed)
                    {
                        componentUpdateData.AddComplexValue("VNC_InstallStatus", InstallationStatus.InstallFailed);
                        componentUpdateData.AddComplexValue("VNC_ErrorMessage", "VNC Installation Failed");
                    }
                    else
                    {
                        componentUpdateData.AddComplexValue("VNC_InstallStatus", InstallationStatus.Installed);
                    }
                }
                else
                {
                    // VNC disabled: an installed copy is removed only if
                    // CheckIfWeInstalledUltraVNC returns true and the version equals the catalog
                    // target. Any other installed copy, such as an older version, is left in place
                    // with a warning, and no VNC_InstallStatus is added for it.
                    if (ThisInstalledVersion == null)
                    {
                        componentUpdateData.AddComplexValue("VNC_InstallStatus", InstallationStatus.Uninstalled);
                    }
                    else
                    {
                        // VNC should be uninstalled...
                        // let's double-check we installed UltraVNC... before trying to uninstall...
                        bool WeDidInstallUltraVNC = VNCInterface.CheckIfWeInstalledUltraVNC();

                        if (logger.IsInfoEnabled)
                        {
                            logger.InfoFormat("VNCInterface.CheckIfWeInstalledUltraVNC(): {0}", WeDidInstallUltraVNC);
                        }

                        if (logger.IsInfoEnabled)
                        {
                            logger.InfoFormat("currentVNCVersion={0}", ThisInstalledVersion);
                        }
                        if (WeDidInstallUltraVNC && ThisInstalledVersion.Equals(correctVNCVersion))
                        {
                            bool UnInstall_OK = vncInterface.UnInstall(ThisInstalledVersion);
                            if (UnInstall_OK)
                            {
                                if (logger.IsInfoEnabled)
                                {
                                    logger.Info("VNC Uninstalled OK.");
                                }
                                componentUpdateData.AddComplexValue("VNC_InstallStatus", InstallationStatus.Uninstalled);
                            }
                            else
                            {
                                if (logger.IsInfoEnabled)
                                {
                                    logger.Info("VNC Uninstall Failed.");
                                }
                                componentUpdateData.AddComplexValue("VNC_InstallStatus", InstallationStatus.UninstallFailed);
                                componentUpdateData.AddComplexValue("VNC_ErrorMessage", "VNC Uninstall Failed");
                            }
                        }
                        else
                        {
                           if (logger.IsWarnEnabled)
                            {
                                logger.Warn("VNCEnabled=false, but not removing UltraVNC.");
                            }
                        }
                    }
                }

                // The version is read after any install or uninstall, so the report shows the
                // state that results, or nothing installed after a successful uninstall.
                componentUpdateData.AddComplexValue("VNC_Version", vncInterface.GetVersion());
				
				if (this.SubmitNow(componentUpdateData.GetValues(), this.VNC_Previous_Config, this.VNC_Last_SubmitDtTm))
				{
					SendComponentStatusUpdate(componentUpdateData);
					this.VNC_Last_SubmitDtTm = System.DateTime.Now;
				}

            }
            catch (System.Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("ExecuteVNCWatchdog - Exception caught:", ex);
                }
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("ExecuteVNCWatchdog - end");
                }
            }
        }

        /// <summary>
        /// Reports an install failure with the fixed download error text, using the same
        /// change-or-23-hours gate and timestamp update as the normal VNC report.
        /// </summary>
        private void HandleVNCDownloadError(OneDeepComplexTConfig componentUpdateData)
        {
            if (logger.IsErrorEnabled)
            {
                logger.Error("Failed downloading required file(s) from the Probe / SIS. Initiating redownload.");
            }
            componentUpdateData.AddComplexValue("VNC_InstallStatus", InstallationStatus.InstallFailed);
            componentUpdateData.AddComplexValue("VNC_ErrorMessage", ERROR_MESSAGE_FAILED_DOWNLOADING);
			if (this.SubmitNow(componentUpdateData.GetValues(), this.VNC_Previous_Config, this.VNC_Last_SubmitDtTm))
			{
				SendComponentStatusUpdate(componentUpdateData);
				this.VNC_Last_SubmitDtTm = System.DateTime.Now;
			} 
        }
        #endregion

        /// <summary>
        /// Logs every reported key and value, then sends the whole set to the server. Exceptions
        /// are not caught here, so a failed send reaches the watchdog's catch, and its last-submit
        /// time is not updated.
        /// </summary>
        private void SendComponentStatusUpdate(OneDeepComplexTConfig componentUpdateData)
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info("SendComponentStatusUpdate - begin");
            }
            try
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("Component Status Update Data:");
                }
                foreach (KeyValuePair<string, string> pair in componentUpdateData.GetValues())
                {
                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("    {0} = {1}", pair.Key, pair.Value);
                    }
                }
                ServerProxy.Instance.ComponentStatusUpdate(componentUpdateData.ToArray());
                if (logger.IsInfoEnabled)
                {
                    logger.Info("Component status update data sent.");
                }
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("SendComponentStatusUpdate - end");
                }
            }
        }
        #region RCStub Functionality

        /// <summary>
        /// Uses a new folder named by a GUID under the temp folder for each call, copies the stub
        /// there with a config file path beside it, and runs the process at RCStubPath with an
        /// empty argument string. The folder is deleted recursively in finally, whether or not the
        /// process ran.
        /// </summary>
        private void InstallVNCWithStub()
        {
            string sPath = null;

            try
            {
                sPath = Path.Combine(Utility.GetTempFolder(), Guid.NewGuid().ToString());
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("Creating temp directory for VNC installation: {0}", sPath);
                }
                Directory.CreateDirectory(sPath);

                FileInfo file = new FileInfo(RCStubPath);
                // The full name even though we are in the same directory so we know where it really is!
                System.IO.File.Copy(file.FullName, Path.Combine(sPath, file.Name));

                // Create Config file in target directory
                string strFile = Path.Combine(sPath, "RemoteControlStub.conf");
                CreateStubConfig(strFile);

                // Building the argument...
                string sArgs = "";
                ExecuteProcess(RCStubPath, sArgs);
            }
            finally
            {
                DirectoryInfo di = new DirectoryInfo(sPath);
                di.Delete(true);
            }
        }

        protected void CreateStubConfig(string strFile)
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info("CreateStubConfig - begin");
            }

            if (logger.IsInfoEnabled)
            {
                logger.Info("CreateStubConfig - end");
            }
        }


        /// <summary>
        /// Runs the process with a five-minute limit and returns true only when ProcessUtil reports
        /// exit code 0. Any exception is logged and gives false; CompletedInTime is logged but not
        /// otherwise checked.
        /// </summary>
        public bool ExecuteProcess(string process, string args)
        {
            try
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("Uninstall - begin");
                }

                bool retval = false;
				try
				{
				    if (logger.IsWarnEnabled)
				    {
				        logger.WarnFormat("Launching process: {0} {1}", process, args);
				    }

				    ProcessReturnInfo pri = ProcessUtil.ExecuteProcess(process, args, FIVE_MINUTES_IN_MS);
				    if (logger.IsInfoEnabled)
				    {
				        logger.InfoFormat("pri.CompletedInTime: " + pri.CompletedInTime.ToString());
				    }

				    if (logger.IsInfoEnabled)
				    {
				        logger.InfoFormat("pri.ExitCode: " + pri.ExitCode.ToString());
				    }

				    if (logger.IsInfoEnabled)
				    {
				        logger.InfoFormat("pri.StandartOutput: " + pri.StandartOutput);
				    }

				    if (pri.ExitCode == 0)
				    {
				        retval = true;
				    }
				}
				catch (Exception e)
				{
				    if (logger.IsWarnEnabled)
				    {
				        logger.Warn("Exception caught:", e);
				    }
				}

				return retval;
				}
			finally
			{
				if (logger.IsWarnEnabled)
				{
					logger.Warn("Uninstall - end");
				}
			}

		}
		    
			#endregion
			
        #region Config Logic
        public void SetConfigValue(string key, string value)
        {
            // The simulate key only triggers a timestamp-change run and is never passed to
            // OnConfigItemChanged. Any other key is forwarded after two fixed calls for the
            // permission and warning-duration keys.
            if (key == KEY_SIMULATE_TIMESTAMP_UPDATE)
            {
                OnGenericFilesTimestampChanged();
                return;
            }
            else
            {
                OnConfigItemChanged("RSM_AskPermissionFromUser", "1");
                OnConfigItemChanged("RSM_WarningDuration", "10");
                OnConfigItemChanged(key, value);
            }
        }
        /// <summary>
        /// Handles one changed config item. Each case queues Both through ExecuteNow only when the
        /// stored value actually changes, so repeating the same value does nothing. Keys without a
        /// case are ignored, and any exception is logged and swallowed.
        /// </summary>
        private void OnConfigItemChanged(string key, string value)
        {
            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("OnConfigItemChanged - begin: key=\"{0}\", value=\"{1}\"", key, value);
            }
            try
            {

                switch (key)
                {
                    case KEY_RSM_ENABLED:
                        DealWithBooleanConfigItem(key, value, GetRSMEnabled, SetRSMEnabled);
                        break;
                    case KEY_VNC_ENABLED:
                        DealWithBooleanConfigItem(key, value, GetVNCEnabled, SetVNCEnabled);
                        break;
                    case KEY_RSM_UPGRADE_STATUS:
                        if (string.IsNullOrEmpty(value))
                        {
                            if (logger.IsErrorEnabled)
                            {
                                logger.ErrorFormat("OnConfigItemChanged: Null or empty {0} value.", KEY_RSM_UPGRADE_STATUS);
                            }
                        }
                        else
                        {
                            // For example, "once" or "NOW" means upgrades are allowed, "Never"
                            // means they are not, and any other text such as "Later" is logged as
                            // invalid.
                            if (value.Equals("Now", StringComparison.OrdinalIgnoreCase) ||
                                value.Equals("Never", StringComparison.OrdinalIgnoreCase) ||
                                value.Equals("Once", StringComparison.OrdinalIgnoreCase))
                            {
                                bool CheckAllowUpgrade = false;
                                if (value.Equals("Now", StringComparison.OrdinalIgnoreCase) || value.Equals("Once", StringComparison.OrdinalIgnoreCase))
                                {
                                    CheckAllowUpgrade = true;
                                }
                                if (RCConfig.Instance.RSMAllowUpgrade == CheckAllowUpgrade)
                                {
                                    // Exits the switch when the setting already has the requested
                                    // value, so no run is queued.
                                    break;
                                }
                                RCConfig.Instance.RSMAllowUpgrade = CheckAllowUpgrade;
                                if (logger.IsInfoEnabled)
                                {
                                    logger.InfoFormat("OnConfigItemChanged: New {0} received: {1}.", KEY_RSM_UPGRADE_STATUS, value);
                                }

                                // Need to check for upgrade possibility...
                                ExecuteNow();
                            }
                            else
                            {
                                if (logger.IsErrorEnabled)
                                {
                                    logger.ErrorFormat("OnConfigItemChanged: Invalid {0} received: {1}.", KEY_RSM_UPGRADE_STATUS, value);
                                }
                            }
                        }
                        break;
                    case KEY_RSM_PORT:
                        if (string.IsNullOrEmpty(value))
                        {
                            if (logger.IsErrorEnabled)
                            {
                                logger.ErrorFormat("OnConfigItemChanged: Null or empty {0} value.", KEY_RSM_PORT);
                            }
                        }
                        else
                        {
                            int PortChange;
                            // For example, "abc" is logged as invalid, a port equal to the current
                            // one is ignored, and a new port such as 5901 is stored and triggers a
                            // run.
                            if (int.TryParse(value, out PortChange))
                            {
                                if (RCConfig.Instance.RSM_TargetPort == PortChange)
                                {
                                    break;
                                }
                                RCConfig.Instance.RSM_TargetPort = PortChange;
                                if (logger.IsInfoEnabled)
                                {
                                    logger.InfoFormat("OnConfigItemChanged: New {0} received: {1}.", KEY_RSM_PORT, value);
                                }
                                ExecuteNow();
                            }
                            else
                            {
                                if (logger.IsErrorEnabled)
                                {
                                    logger.ErrorFormat("OnConfigItemChanged: Invalid {0} received: {1}.", KEY_RSM_PORT, value);
                                }
                            }
                        }
                        break;
                    // Queued whatever the value; if the URL is still empty, DoWork waits and
                    // re-queues.
                    case "SIS URL":
                        ExecuteNow();
                        break;
                }
            }
            catch (System.Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("Exception caught setting config value in OnConfigItemChanged:", ex);
                }
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("OnConfigItemChanged - end");
                }
            }
        }

        /// <summary>
        /// Getter and setter delegates let one routine handle both enabled flags: RSM and VNC
        /// differ only in which RCConfig property is read and written.
        /// </summary>
        private delegate bool GetBoolConfigItemHandler();
        private delegate void SetBoolConfigItemHandler(bool value);
        private static bool GetRSMEnabled()
        {
            return RCConfig.Instance.RSMEnabled;
        }
        private static void SetRSMEnabled(bool value)
        {
            RCConfig.Instance.RSMEnabled = value;
        }

        private static bool GetVNCEnabled()
        {
            return RCConfig.Instance.VNCEnabled;
        }
        private static void SetVNCEnabled(bool value)
        {
            RCConfig.Instance.VNCEnabled = value;
        }

        /// <summary>
        /// Parses with bool.TryParse, which accepts only true or false in any letter case. For
        /// example, "True" is accepted, while "1" or "yes" is logged as invalid and nothing
        /// changes. A valid value equal to the current one is dropped; a new one is stored and
        /// queues Both.
        /// </summary>
        private void DealWithBooleanConfigItem(string key, string value, GetBoolConfigItemHandler getHandler, SetBoolConfigItemHandler setHandler)
        {
            if (string.IsNullOrEmpty(value))
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("OnConfigItemChanged: Null or empty {0} value.", key);
                }
                return;
            }

            bool b;
            if (!bool.TryParse(value, out b))
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("OnConfigItemChanged: Invalid {0} received: {1}.", key, value);
                }
                return;
            }

            // same?
            if (getHandler() == b)
            {
                return;
            }

            setHandler(b);

            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("OnConfigItemChanged: New {0} received: {1}.", key, value);
            }

            ExecuteNow();
        }



        /// <summary>
        /// Reads only the first element's complexValues and uses the first value of each item. A
        /// per-item catch means a bad value, for example "yes" for a Boolean, skips just that key.
        /// Keys not matched here are ignored. An RSM run is queued once after the loop; if the
        /// array is empty, the outer catch logs the error and nothing is queued.
        /// </summary>
        public void DealWithRSMConfigType(T_Config[] rsmConfigData)
        {
            try
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("DealWithRSMConfigType - begin");
                }

                foreach (T_Config config in rsmConfigData[0].complexValues)
                {
                    try
                    {
                        if (config.values != null && config.values.Length > 0)
                        {
                            string value = config.values[0];
                            if (logger.IsInfoEnabled)
                            {
                                logger.InfoFormat("DealWithRSMConfigType - received new config item: Key=\"{0}\" Value=\"{1}\"", config.key1, value);
                            }

                            if (config.key1.Equals("RSM_DisplayTrayIcon", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.RSM_DisplayTrayIcon = Boolean.Parse(value);
                            }
                            else if (config.key1.Equals("RSM_DisableWallpaper", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.RSM_DisableWallpaper = Boolean.Parse(value);
                            }
                            else if (config.key1.Equals("RSM_AskPermissionFromUser", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.RSM_AskPermissionFromUser = Boolean.Parse(value);
                            }
                            else if (config.key1.Equals("RSM_AllowRCAfterWarningTimeout", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.RSM_AllowRCAfterWarningTimeout = Boolean.Parse(value);
                            }
                            else if (config.key1.Equals("RSM_DisplayNotification", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.RSM_DisplayNotification = Boolean.Parse(value);
                            }
                            else if (config.key1.Equals("RSM_DoNotAskPermission", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.RSM_DoNotAskPermission = Boolean.Parse(value);
                            }
                            else if (config.key1.Equals("RSM_WarningText", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.RSM_WarningText = value;
                            }
                            else if (config.key1.Equals("RSM_WarningDuration", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.RSM_WarningDuration = Int32.Parse(value);
                            }
                            else if (config.key1.Equals(KEY_RSM_PORT, StringComparison.OrdinalIgnoreCase))
                            {
                                // Stored directly, without the change check and immediate run that
                                // OnConfigItemChanged applies to this key; the single run after
                                // the loop covers it.
                                RCConfig.Instance.RSM_TargetPort = Int32.Parse(value);
                            }
                            else if (config.key1.Equals("RemoteControlVersion", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.RSMVersion = value;
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        if (logger.IsErrorEnabled)
                        {
                            logger.Error("DealWithRSMConfigType - Exception caught: ", ex);
                        }
                    }
                }
                ExecuteNow(RCType.RSM);
            }
            catch (System.Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("DealWithRSMConfigType - Exception caught: ", ex);
                }
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("DealWithRSMConfigType - end");
                }
            }
        }

        /// <summary>
        /// Same shape as DealWithRSMConfigType for VNC keys. Some server keys map to different
        /// property names: VNC_MultiView is stored, trimmed, as VNC_ConnectPriority, and
        /// VNC_LastDisconnect as VNC_LockSetting. A VNC run is queued once after the loop.
        /// </summary>
        public void DealWithVNCConfigType(T_Config[] vncConfigData)
        {
            try
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("DealWithVNCConfigType - begin");
                }

                foreach (T_Config config in vncConfigData[0].complexValues)
                {
                    try
                    {
                        if (config.values != null && config.values.Length > 0)
                        {
                            string value = config.values[0];
                            if (logger.IsInfoEnabled)
                            {
                                string loggedValue = string.Equals(config.key1, RemoteControlMainentance.KEY_VNC_PASSWORD, StringComparison.OrdinalIgnoreCase) ? "********" : value;
                                logger.InfoFormat("DealWithVNCConfigType - received new config item: Key=\"{0}\" Value=\"{1}\"", config.key1, loggedValue);
                            }
                            if (config.key1.Equals("VNC_DisplayTrayIcon", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.VNC_DisplayTrayIcon = Boolean.Parse(value);
                            }
                            else if (config.key1.Equals("VNC_MultiView", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.VNC_ConnectPriority = value.Trim();
                            }
                            else if (config.key1.Equals("VNC_RemoveWallpaper", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.VNC_RemoveWallpaper = Boolean.Parse(value);
                            }
                            else if (config.key1.Equals("VNC_EnableBlankMonitor", StringComparison.OrdinalIgnoreCase))
                            {
                                // Unlike the other Boolean keys, an unparsable value here does not
                                // skip the item; it stores false.
                                bool EnableBlankMon = false;
                                try
                                {
                                    if (Boolean.Parse(value))
                                    {
                                        EnableBlankMon = true;
                                    }
                                }
                                catch
                                {
                                    EnableBlankMon = false;
                                }
                                RCConfig.Instance.VNC_EnableBlankMonitor = EnableBlankMon;
                            }
                            else if (config.key1.Equals("VNC_LastDisconnect", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.VNC_LockSetting = value;
                            }
                            else if (config.key1.Equals("VNC_HostPort", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.VNC_HostPort = Int32.Parse(value);
                            }
                            else if (config.key1.Equals(RemoteControlMainentance.KEY_VNC_PASSWORD, StringComparison.OrdinalIgnoreCase))
                            {
                                // The stored password is the decoded text. If decoding throws, the
                                // per-item catch leaves the previous password unchanged.
                                string strPassword = Utility.Base64DecodeUTF8(value);
                                RCConfig.Instance.VNCPassword = strPassword;
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        if (logger.IsErrorEnabled)
                        {
                            logger.Error("DealWithRSMConfigType - Exception caught: ", ex);
                        }
                    }
                }
                ExecuteNow(RCType.VNC);
            }
            catch (System.Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("DealWithVNCConfigType - Exception caught: ", ex);
                }
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("DealWithVNCConfigType - end");
                }
            }
        }

        /// <summary>
        /// Values written to the RSM_InstallStatus and VNC_InstallStatus report fields.
        /// </summary>
        private enum InstallationStatus
        {
            Installed,
            Uninstalled,
            InstallFailed,
            InstalledConfigurationFailed,
            UninstallFailed
        }

        /// <summary>
        /// Outcome of one watchdog pass. Every value except InstallFailed lets configuration run
        /// and is reported as Installed; InstalledFreshNothingInstalledBefore and Upgraded also
        /// force configuration when no new config is pending.
        /// </summary>
        private enum InstallActionTaken
        {
            InstallFailed,
            InstalledFreshNothingInstalledBefore,
            AlreadyInstalled,
            Upgraded
        }

        /// <summary>
        /// Maps server config keys, compared case-insensitively, to RSM option names; for example,
        /// rsm_warningtext maps to PermissionText. Any key without a mapping, RemoteControlVersion
        /// included, throws NoMatchFoundException.
        /// </summary>
        private RSMConfigOptions MapDMSConfigKeyToRSMConfigKey(string dmsConfigKey)
        {
            if (dmsConfigKey.Equals("RSM_DisplayTrayIcon", StringComparison.OrdinalIgnoreCase))
            {
                return RSMConfigOptions.EnableSysTray;
            }
            else if (dmsConfigKey.Equals("RSM_DisableWallpaper", StringComparison.OrdinalIgnoreCase))
            {
                return RSMConfigOptions.DisableWallpaper;
            }
            else if (dmsConfigKey.Equals("RSM_AskPermissionFromUser", StringComparison.OrdinalIgnoreCase))
            {
                return RSMConfigOptions.AskForPermission;
            }
            else if (dmsConfigKey.Equals("RSM_WarningText", StringComparison.OrdinalIgnoreCase))
            {
                return RSMConfigOptions.PermissionText;
            }
            else if (dmsConfigKey.Equals("RSM_WarningDuration", StringComparison.OrdinalIgnoreCase))
            {
                return RSMConfigOptions.PermissionTimeout;
            }
            else if (dmsConfigKey.Equals("RSM_AllowRCAfterWarningTimeout", StringComparison.OrdinalIgnoreCase))
            {
                return RSMConfigOptions.AskForPermissionDefault;
            }
            else if (dmsConfigKey.Equals("RSM_DisplayNotification", StringComparison.OrdinalIgnoreCase))
            {
                return RSMConfigOptions.EnableUserNotification;
            }
            else if (dmsConfigKey.Equals("RSM_DoNotAskPermission", StringComparison.OrdinalIgnoreCase))
            {
                return RSMConfigOptions.FullCtrlBypassUsrPerm;
            }
            else if (dmsConfigKey.Equals(KEY_RSM_PORT, StringComparison.OrdinalIgnoreCase))
            {
                return RSMConfigOptions.Port;
            }
            else
            {
                throw new NoMatchFoundException();
            }
        }

        #endregion
    }



}
