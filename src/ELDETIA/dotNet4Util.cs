/*
 * Checks the registry for the full .NET Framework 4 and, when it is not there, downloads the web
 * installer into a Cache folder under the appliance base directory and runs it silently. The
 * result comes back as a Net4InstallerProcessReturnInfo. Install runs IsAlreadyInstalledFull, then
 * Download, then ExecuteProcess. ExecuteProcess keeps the started process in exeProcess and hooks
 * ExitHandler to its Exited event; ExitHandler sets finished and pulses processLocker, which lets
 * WaitForCompletion return. Remove and UnInstall use the same ExecuteProcess path to run msiexec
 * from registry uninstall entries.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Diagnostics;
using dradaria.agent.framework;
using System.Windows.Forms;
using System.Threading;
using dradaria.agent.framework.util;
using Microsoft.Win32;
using log4net;
using System.IO;

namespace RemoteControl.ELDETIA
{
    public class DotNet4Install
    {
        /// <summary>
        /// Static, so every DotNet4Install instance shares one lock and one Monitor wait/pulse
        /// channel, while finished and exeProcess belong to each instance.
        /// </summary>
        private static readonly object processLocker = new object();

     
        /// <summary>
        /// Relative to Registry.LocalMachine; Remove opens it as the root in which uninstall
        /// entries are searched by display name.
        /// </summary>
        private static readonly String UNINSTALL = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private static AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(RSMInterface)));

        /// <summary>
        /// Set by ExecuteProcess and read by ExitHandler and WaitForCompletion. It is set back to
        /// null when starting fails or throws, and WaitForCompletion treats null as no process to
        /// wait for.
        /// </summary>
        private Process exeProcess;

        private bool waitForCompletion = true;
        /// <summary>
        /// Upper bound for the WaitForExit inside ExecuteProcess: 60 * 1000 = 60,000 ms. A process
        /// still running after that yields exit code -1 instead of blocking further.
        /// </summary>
        private int waitInMilliSeconds = 60 * 1000; // 1 minutes
        /// <summary>
        /// With the DirectoryInfo constructor, Download still fetches from this default address,
        /// but installerPath already points into the given directory, so ExecuteProcess runs that
        /// copy.
        /// </summary>
        private String downloadURL = "https://download.microsoft.com/download/1/B/E/1BE39E79-7E39-46A3-96FF-047F95396215/dotNetFx40_Full_setup.exe";
        private String installerPath;
        /// <summary>
        /// Passed to the installer: quiet mode, no restart, and the name of the setup log file.
        /// </summary>
        private readonly String arguments = "/q /norestart /log branovik-net4-install.log";
        private readonly String INSTALLER_NAME = "dotNetFx40_Full_setup.exe";
        /// <summary>
        /// Set to true only by ExitHandler, under processLocker, and never set back to false, so
        /// after one exit any later WaitForCompletion on the same instance returns at once.
        /// </summary>
        private bool finished = false;

        /// <summary>
        /// installerPath stays null here, so Download points it at the copy it saves in the Cache
        /// folder.
        /// </summary>
        public DotNet4Install(String downloadFromURL, bool waitForCompletion)
        {
            downloadURL = downloadFromURL;
            this.waitForCompletion = waitForCompletion;
        }

        /// <summary>
        /// Builds the installer path from the folder, for example C:\Agent becomes
        /// C:\Agent\dotNetFx40_Full_setup.exe; downloadURL keeps its default.
        /// </summary>
        public DotNet4Install(DirectoryInfo dirWhereInstallerIsAvailable, bool waitForCompletion)
        {
            
            installerPath = dirWhereInstallerIsAvailable.FullName + "\\" +INSTALLER_NAME;
            this.waitForCompletion = waitForCompletion;
         }

        /// <summary>
        /// Returns 999 when the full profile is already present, -4 when the download fails, and
        /// otherwise the ExecuteProcess result, with Completed forced to true.
        /// </summary>
        public Net4InstallerProcessReturnInfo Install()
        {
            //Download + install netFx4 if the Download operation succeeds.
            if (IsAlreadyInstalledFull())
            {
                return new Net4InstallerProcessReturnInfo(999, "Already Installed.", "");
            }

            if (!Download())
            {
                return new Net4InstallerProcessReturnInfo(-4, "Failed to download the installer.", "");
            }
            Console.WriteLine("Before Launch ExecuteProcess");
            // ExecuteProcess itself waits up to waitInMilliSeconds; an installer still running
            // then comes back with exit code -1, and waitForCompletion decides whether to keep
            // blocking below.
            Net4InstallerProcessReturnInfo returnInfo = ExecuteProcess (installerPath, arguments);
            if (logger.IsInfoEnabled)
                logger.InfoFormat("Install () Exitcode:{0} Message:{1}", returnInfo.ExitCode, returnInfo.ExitMessage);

            Console.WriteLine("Before Launch waitForCompletion");
            // Blocks until the Exited event fires; if the process failed to start, there is no
            // process to wait for and this returns at once.
            if (waitForCompletion)
                WaitForCompletion();

            // Set on every path that reaches here, including exit codes -1 and -3, so Completed
            // only records that Install got past the launch step.
            returnInfo.Completed = true;

            return returnInfo;
         }

        /// <summary>
        /// Any exception, from creating the folder or from the download, is logged and turned into
        /// false, which Install reports as -4.
        /// </summary>
        private bool Download()
        {

            String destinationFolderPath = Utility.ApplianceBaseDirectory + @"\Cache";
            try
            {
                if (!Directory.Exists(destinationFolderPath))
                {
                    Directory.CreateDirectory(destinationFolderPath);
                }
                String destinationInstallerPath = Path.Combine(destinationFolderPath, INSTALLER_NAME);
                dradaria.agent.framework.util.FileDownloader.Download(downloadURL, destinationInstallerPath);
                // Fills installerPath only when the constructor left it null, that is, with the
                // URL constructor.
                if (installerPath == null)
                {
                    installerPath = destinationInstallerPath;
                }
            }
            catch (Exception ex) 
            {
                if (logger.IsErrorEnabled)
                    logger.Error(ex.Message);

                return false; 
            }
            return true;
        }

        /// <summary>
        /// Has no timeout; it returns only after ExitHandler has set finished, or at once when no
        /// process was started.
        /// </summary>
        private void WaitForCompletion()
        {
            if (logger.IsInfoEnabled)
                logger.Info("Waiting for process completion.");
            lock (processLocker)
            {
                // Loops because Monitor.Wait can return before the flag is set; the flag is
                // re-checked under the lock each time. With no process started, no Exited event
                // would come, so there is nothing to wait for.
                while (!finished && exeProcess != null)
                {
                    Console.WriteLine("WaitForCompletion on loop");
                    Monitor.Wait(processLocker);
                }
            }
            if (logger.IsInfoEnabled)
                logger.Info("Waiting for process completion Ended.");
            return;
        }

        /// <summary>
        /// Finds the uninstall entries that RegistryUtil.GetValueValuePaths returns for name, reads
        /// the chosen entry's UninstallString and runs msiexec.exe quietly with it. When no entry
        /// or no uninstall string is found, it returns exit code 0 without running anything.
        /// </summary>
        private Net4InstallerProcessReturnInfo Remove(String path, String name)
        {

            RegistryKey localMachineRegistryHive = Registry.LocalMachine;
            RegistryKey uninstallRegistryHive = localMachineRegistryHive.OpenSubKey(UNINSTALL);

            List<RegPath> paths = RegistryUtil.GetValueValuePaths(uninstallRegistryHive, name);
            if (uninstallRegistryHive != null)
            {
                uninstallRegistryHive.Close();
            }

            if (paths.Count > 0)
            {
                // Starts from the first match; the loop then replaces it with the last path ending
                // in a closing brace, if there is one.
                String regPath = paths[0].Path;
                foreach (RegPath registryPath in paths)
                {
                    if (registryPath.Path.EndsWith("}"))
                    {
                        regPath = registryPath.Path;
                    }
                }
                //Load hive

                RegistryUtil.Hive regHive = RegistryUtil.GetHive(ref regPath);
                // regPath is passed by ref to GetHive above, so the path logged and read below is
                // whatever GetHive leaves in it.
                String UnInstallString = string.Empty;

                if (logger.IsInfoEnabled)
                    logger.Info("Path=" + regPath);

                if (paths[0].X64)
                {

                    UnInstallString = RegistryUtil.ReadRegKey64(regHive, regPath, "UninstallString");
                }
                else
                {
                    UnInstallString = RegistryUtil.ReadRegKey64(regHive, regPath, "UninstallString");
                }


                if (!string.IsNullOrEmpty(UnInstallString))
                {
                    // Keeps what follows the first space and prefixes /qn. For example,
                    // "MsiExec.exe /X{...}" gives "/qn /X{...}". With no space, IndexOf returns
                    // -1, the +1 makes it 0, and the whole string is kept.
                    string cmd = "/qn " + UnInstallString.Substring(UnInstallString.IndexOf(' ') + 1);
                    return ExecuteProcess("msiexec.exe", cmd);
                }
            }

            return new Net4InstallerProcessReturnInfo(0, "Success.", "");
        }
        /// <summary>
        /// Returns 999 when neither profile is installed. Otherwise it removes the Extended entry
        /// first and waits for it, then the Client Profile entry, and returns the first result
        /// whose exit code is not 0.
        /// </summary>
        private Net4InstallerProcessReturnInfo UnInstall()
        {

            bool isAlreadyInstalledFull = IsAlreadyInstalledFull();
            bool isAlreadyInstalledClientProfile = IsAlreadyInstalledClientProfile();

            if (!isAlreadyInstalledFull && !isAlreadyInstalledClientProfile)
            {
                return new Net4InstallerProcessReturnInfo(999, "", "");
            }

            if (isAlreadyInstalledFull)
            {
                Net4InstallerProcessReturnInfo processInfoF = Remove(UNINSTALL, "Microsoft .NET Framework 4 Extended");
                // Waits for the Exited event of the process started by Remove; if Remove found
                // nothing to run, there is nothing to wait for.
                WaitForCompletion();

                // processInfoF reflects the state when ExecuteProcess returned, so an uninstaller
                // that outlived its 60-second wait still reports -1 here even after
                // WaitForCompletion.
                if (processInfoF.ExitCode != 0)
                    return processInfoF;
            }

            if (isAlreadyInstalledClientProfile)
            {
                Net4InstallerProcessReturnInfo processInfoC = Remove(UNINSTALL, "Microsoft .NET Framework 4 Client Profile");
                if (processInfoC.ExitCode != 0)
                    return processInfoC;
            }
            return new Net4InstallerProcessReturnInfo(0, "Sucessfully uninstalled.", "");

        }

        /// <summary>
        /// True only when the Install value under v4\Full reads as 1 with no error; a missing key
        /// or value sets strError and gives false.
        /// </summary>
        private bool IsAlreadyInstalledFull()
        {
            String strError = "";


            UInt32 uiInstall = GetDWORDValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full",
                "Install", out strError);

            if (string.IsNullOrEmpty(strError) && uiInstall == 1)
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Same check as IsAlreadyInstalledFull, against the v4\Client key.
        /// </summary>
        private bool IsAlreadyInstalledClientProfile()
        {
            String strError = "";


            UInt32 uiInstall = GetDWORDValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Client",
                "Install", out strError);

            if (string.IsNullOrEmpty(strError) && uiInstall == 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns 0 and sets strRegError to a message when the key or value is missing or the
        /// registry access throws. On success strRegError is null and the value's text is parsed,
        /// so a DWORD of 1 gives "1" and then 1. The parse sits after the try, so its exceptions
        /// are not turned into strRegError.
        /// </summary>
        public UInt32 GetDWORDValue(RegistryKey hiveKey, string strSubKey, string dwValue, out string strRegError)
        {
            // Variable to store value from the registry         
            Object objRegVal = null;
            RegistryKey localKey = null;
            // Place everything in a TRY block      
            try
            {
                // Attempt to open registry key          
                localKey = hiveKey.OpenSubKey(strSubKey);

                // If registry key was not opened, NULL will be returned       
                if (localKey == null)
                {
                    strRegError = "Cannot open the specified sub-key";
                    return 0;
                }
                objRegVal = localKey.GetValue(dwValue);

                // If value was not found return 0       
                if (objRegVal == null)
                {
                    localKey.Close();
                    strRegError = "Cannot open the specified value";
                    return 0;
                }

                // Close registry key if opened    
                localKey.Close();
                hiveKey.Close();
            }

            // Intercept any errors generated while attempting to access the registry      
            catch (Exception exRegErr)
            {
                if (localKey != null)
                {
                    localKey.Close();
                }
                strRegError = exRegErr.Message;
                return 0;
            }
            // Null value means no problems accessing registry    
            strRegError = null;

            // Convert registry value to a DWORD (U Int 32)  
            return UInt32.Parse(objRegVal.ToString());
        }


        /// <summary>
        /// Raised by Process on another thread because EnableRaisingEvents is set. It logs the exit
        /// code, then sets finished and pulses under processLocker to release WaitForCompletion.
        /// Exceptions are logged and not rethrown, so none escapes from the event callback.
        /// </summary>
        private void ExitHandler(Object sendingProcess, System.EventArgs e)
        {
            try
            {
                if (logger.IsInfoEnabled)
                    logger.Info("ExitHandler:Entering");

                Console.WriteLine("ExitHandler entering");
                Console.WriteLine("ExitHandler before exeProcess.Close()");

                if (logger.IsDebugEnabled)
                    logger.DebugFormat("exeProcess.ExitCode:{0}", exeProcess.ExitCode);

                if (logger.IsInfoEnabled)
                    logger.Info("Exited:" + e.ToString());
                lock (processLocker)
                {
                    Console.WriteLine("ExitHandler after close. Set finished = true");
                    finished = true;
                    // Pulse must be called while holding processLocker, and it wakes one thread
                    // waiting in WaitForCompletion, which then re-checks finished.
                    Monitor.Pulse(processLocker);
                }
            }
            catch (Exception ex)
            {

                logger.ErrorFormat("ExitHandler:Exception:{0}", ex);
            }
        }

        /// <summary>
        /// Throws ArgumentException on an empty fileName. Otherwise it starts the program hidden
        /// with stderr redirected and waits up to waitInMilliSeconds. It returns the exit code, or
        /// -1 when still running, -3 when Start returns false, or exit code -3 with pid -1 when
        /// anything throws.
        /// </summary>
        private Net4InstallerProcessReturnInfo ExecuteProcess(String fileName, String arguments)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("Cannot be null or empty", "fileName");
            }

            Console.WriteLine("ExecuteProcess");
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            startInfo.FileName = fileName;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            if (!string.IsNullOrEmpty(arguments))
            {
                startInfo.Arguments = arguments;
            }

            startInfo.RedirectStandardOutput = false;
            // Only stderr is captured; stdout is not redirected, so standardOutput stays "" in
            // every result.
            startInfo.RedirectStandardError = true;
            int exitCode = -2;

            String standardOutput = "";
            String standardError = "";

            bool hasExited = false;

            Net4InstallerProcessReturnInfo processReturnInfo = new Net4InstallerProcessReturnInfo();

            try
            {
                exeProcess = new Process();

                if (logger.IsInfoEnabled)
                    logger.Info("Running:" + fileName + " " + arguments);

                // Without this, Process never raises Exited, and ExitHandler would never release
                // WaitForCompletion.
                exeProcess.EnableRaisingEvents = true;
                exeProcess.Exited += new EventHandler(ExitHandler);
                exeProcess.StartInfo = startInfo;

                if (exeProcess.Start() == false)
                {
                    // Nulled so that WaitForCompletion does not wait for an Exited event that
                    // cannot come.
                    exeProcess = null;
                    return new Net4InstallerProcessReturnInfo(-3, "", "Failed to start process.");
                }

                exeProcess.WaitForExit(waitInMilliSeconds);
                if (logger.IsInfoEnabled)
                    logger.Info("After run");

                if (exeProcess.HasExited)
                {
                    hasExited = true;

                    standardError = exeProcess.StandardError.ReadToEnd();

                    exitCode = exeProcess.ExitCode;

                    if (logger.IsInfoEnabled)
                        logger.InfoFormat("ExecuteProcess: HasExited1 - Exitcode:{0} , standardOutput:{1}, standardError: {2} ", exitCode, standardOutput, standardError);

                    exeProcess.Close();


                }
                else
                {
                    Console.WriteLine("Before reading the StandardOutput");
                    Console.WriteLine("After reading the StandardOutput");
                    // ReadToEnd blocks until the child closes its stderr, which can take past the
                    // timed wait; that is why HasExited is checked again afterwards.
                    standardError = exeProcess.StandardError.ReadToEnd();
                    if (exeProcess.HasExited) //Check again.
                    {
                        Console.WriteLine("ExecuteProcess: HasExited");

                        hasExited = true;

                        exitCode = exeProcess.ExitCode;


                        if (logger.IsInfoEnabled)
                            logger.InfoFormat("ExecuteProcess: HasExited2 - Exitcode:{0} , standardOutput:{1}, standardError: {2} ", exitCode, standardOutput, standardError);

                        Console.WriteLine("ExecuteProcess: exitCode" + exitCode);
                        exeProcess.Close();
                    }
                    else
                    {
                        // Maps to "Installation has not finished.". The process keeps running and
                        // exeProcess is kept, so its Exited event can still release
                        // WaitForCompletion.
                        exitCode = -1; // Process not finished.
                        if (logger.IsInfoEnabled)
                            logger.InfoFormat("ExecuteProcess: Not Exited - Exitcode:{0} , standardOutput:{1}, standardError: {2} ", exitCode, standardOutput, standardError);
                    }

                }

                // The pid argument is 0 here, not the process id.
                processReturnInfo = new Net4InstallerProcessReturnInfo(0, exitCode, hasExited, standardOutput, standardError);
            }
            catch (Exception ex)
            {
                if (logger.IsInfoEnabled)
                    logger.ErrorFormat("ExecuteProcess: Failed:: {0}", ex);
                exeProcess = null;
                processReturnInfo = new Net4InstallerProcessReturnInfo(-1, -3, hasExited, "", ex.Message);
            }


            if (logger.IsInfoEnabled)
                logger.InfoFormat("Exitcode:{0} Message:{1}", processReturnInfo.ExitCode, processReturnInfo.ExitMessage);
            return processReturnInfo;

        }

        /// <summary>
        /// Runs the install from the folder of the running executable with waiting on and discards
        /// the result.
        /// </summary>
        static void Main(string[] args)
        {
            DirectoryInfo	curDir = new  DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            Console.WriteLine(curDir.FullName);
            DotNet4Install	net4Install = new DotNet4Install(curDir, true);
            net4Install.Install();
         }
    }

    /// <summary>
    /// Holds one run's exit code, the message looked up for it, the captured outputs, a pid and a
    /// Completed flag. An exit code missing from the table leaves ExitMessage null, because
    /// TryGetValue writes null on a miss.
    /// </summary>
    public class Net4InstallerProcessReturnInfo
    {
        /// <summary>
        /// Rebuilt for each instance by each constructor through AddErrorCodes.
        /// </summary>
        private Dictionary<int, String> errorCodes = new Dictionary<int, String>();
        private int exitCode = -1;
        private String exitMessage = "Installation completed successfully";
        private String standardOutput = "";
        private String errorOutput = "";
        private int pid = -1;
        private bool completed = false;

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so this must run once per instance; each
        /// constructor calls it exactly once. Codes 1614 and 3010 share one message.
        /// </summary>
        private void AddErrorCodes()
        {
            errorCodes.Add(-1, "Installation has not finished.");
            errorCodes.Add(-2, "Installation failed - Unknown reason.");
            errorCodes.Add(-3, "Unable to start process.");
            errorCodes.Add(-4, "Unable to start process - Failed to download the installer.");
            errorCodes.Add(0, "Installation/Uninstallation completed successfully.");
            errorCodes.Add(999, "Already Installed/Uninstalled.");
            errorCodes.Add(1602, "The user canceled installation.");
            errorCodes.Add(1603, "Fatal error occurred during installation.");
            errorCodes.Add(1614, "Restart is required to complete the installation.");
            errorCodes.Add(3010, "Restart is required to complete the installation.");

            errorCodes.Add(5100, "This device does not meet system requirements.");
            errorCodes.Add(5101, "Internal state failure.");
        }

        /// <summary>
        /// Describes a run that has not finished: exit code -1, Completed false, pid -1.
        /// </summary>
        public Net4InstallerProcessReturnInfo()
        {
            AddErrorCodes();
            exitCode = -1;
            errorCodes.TryGetValue(-1, out exitMessage);
            standardOutput = "";
            errorOutput = "";
            completed = false;
            pid = -1;
        }

        /// <summary>
        /// Stores neither string argument; outputs are "", the message comes from the exit code
        /// table, Completed is true and pid is -1, so text passed by callers such as "Already
        /// Installed." does not reach the result.
        /// </summary>
        public Net4InstallerProcessReturnInfo(int exitCode, String standardOutput, String errorOutput)
        {
            AddErrorCodes();
            this.exitCode = exitCode;
            errorCodes.TryGetValue(exitCode, out exitMessage);
            this.standardOutput = "";
            this.errorOutput = "";
            completed = true;
            pid = -1;
        }

        /// <summary>
        /// The only constructor that keeps the outputs, pid and completed values it is given.
        /// </summary>
        public Net4InstallerProcessReturnInfo(int pid, int exitCode, bool completed, String standardOutput, String errorOutput)
        {
            AddErrorCodes();
            this.exitCode = exitCode;
            errorCodes.TryGetValue(exitCode, out exitMessage);
            this.standardOutput = standardOutput;
            this.errorOutput = errorOutput;

            this.completed = completed;
            this.pid = pid;
        }

        public int PID
        {
            get { return pid; }
        }
        public int ExitCode
        {
            get { return exitCode; }
        }
        public String ExitMessage
        {
            get { return exitMessage; }
        }
        public String StandartOutput
        {
            get { return standardOutput; }
        }
        public String ErrorOutput
        {
            get { return errorOutput; }
        }
        /// <summary>
        /// The only writable property; Install uses it to mark the result after launching.
        /// </summary>
        public bool Completed
        {
            get { return completed; }
            set { completed = value; }
        }
    }
}
