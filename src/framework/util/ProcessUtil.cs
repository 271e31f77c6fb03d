using System.Diagnostics;
using System.Threading.Tasks;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// What a process run gave back.
    /// </summary>
    public class ProcessReturnInfo
    {
        public int ExitCode { get; set; }
        public bool CompletedInTime { get; set; }
        public string StandartOutput { get; set; }
    }

    /// <summary>
    /// Runs a process without a window and collects its output.
    /// </summary>
    public static class ProcessUtil
    {
        /// <summary>
        /// Runs the file and waits up to timeoutMs; a process still running then is killed and
        /// gives exit code -1.
        /// </summary>
        public static ProcessReturnInfo ExecuteProcess(string fileName, string arguments, int timeoutMs)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            using (Process process = Process.Start(startInfo))
            {
                ProcessReturnInfo info = new ProcessReturnInfo();
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                info.CompletedInTime = process.WaitForExit(timeoutMs);
                if (!info.CompletedInTime)
                {
                    process.Kill();
                    process.WaitForExit();
                }
                info.ExitCode = info.CompletedInTime ? process.ExitCode : -1;
                info.StandartOutput = output.Result;
                return info;
            }
        }
    }
}
