/*
 * Updates a meter's firmware by running the external mcumgr executable four times in a row over
 * UDP: list images, upload the firmware file, confirm the image by hash, then reset. UpdateMeter
 * looks up the local update info by hardware index and first rejects missing info, a missing file,
 * or arguments that would break the command line, using codes 20 to 22. It stops at the first step
 * whose process exits non-zero and returns that exit code. Each step gets its process from
 * CreateUpdateProcess, which redirects both output streams so they can be echoed to the console.
 */
using Prof2TcpIpUpdateTool.DataClasses;
using Prof2TcpIpUpdateTool.Utilities;
using Prof2TcpIpUpdateTool.Viewmodel;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Prof2TcpIpUpdateTool
{
    internal static class TcpUpdate
    {
        /// <summary>
        /// Resolved once, when the type initializes, against the current directory at that moment.
        /// </summary>
        private static readonly string mcuManagerPath = Path.Combine(Environment.CurrentDirectory, @"Ressourcen\mcumgr\mcumgr.exe");
        
        /// <summary>
        /// The firmware file name from the update info is appended to this folder with a backslash.
        /// </summary>
        private static readonly string firmwareFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\EMU_Electronic_AG\TCP-IP-Updater\firmwareUpdateFiles";
        
        /// <summary>
        /// Returns 0 on success, 20 when there is no update info, 21 when no firmware file is
        /// named, 22 for an unsafe argument, and otherwise the exit code of the first failing
        /// mcumgr step.
        /// </summary>
        public static async Task<int> UpdateMeter(MeterViewModel meter)
        {
            FirmwareUpdateInfo firmwareUpdateInfo = FirmwareUpdateInfoUtility.GetLocalFirmwareUpdateInfo(meter.HardwareIndex);

            Console.WriteLine("HardwareIndex: " + firmwareUpdateInfo?.HardwareIndex);
            if (firmwareUpdateInfo == null)
                return 20;
            if (firmwareUpdateInfo.FirmwareFile == null) 
                return 21;
            // The values are concatenated into a single argument string. Whitespace or a quote in
            // the address or hash would split or corrupt it. The file name is quoted later, so
            // only quotes are rejected there.
            if (!IsSafeArgument(meter.IpAddress) || !IsSafeArgument(firmwareUpdateInfo.FirmwareHash) || firmwareUpdateInfo.FirmwareFile.Contains("\""))
                return 22;

            int state = await Task.Run(() =>
            {
                Console.WriteLine(@"-t 3 --conntype udp --connstring=" + meter.IpAddress + ":" + meter.IpUpdatePort + @" image list");
                Process process = CreateUpdateProcess(@"-t 3 --conntype udp --connstring=" + meter.IpAddress + ":" + meter.IpUpdatePort + @" image list");
                process.Start();
                // Stderr is read asynchronously while stdout is drained synchronously, so neither
                // pipe can fill up and block the child process.
                Task<string> errorOutput = process.StandardError.ReadToEndAsync();
                Console.WriteLine(process.StandardOutput.ReadToEnd());
                Console.WriteLine(errorOutput.Result);
                process.WaitForExit();
                return process.ExitCode;
            });
            
            Console.WriteLine(state);
            if (state != 0)
                return state;

            state = await Task.Run(() =>
            {
                Console.WriteLine(@"-t 20 --conntype udp --connstring=" + meter.IpAddress + ":" + meter.IpUpdatePort + @" image upload """ + firmwareFilePath + @"\" + firmwareUpdateInfo.FirmwareFile + @"""");
                // The path is wrapped in quotes because the application data folder may contain
                // spaces. The upload uses a longer -t value than the image list step.
                Process process = CreateUpdateProcess(@"-t 20 --conntype udp --connstring=" + meter.IpAddress + ":" + meter.IpUpdatePort + @" image upload """ + firmwareFilePath + @"\" + firmwareUpdateInfo.FirmwareFile + @"""");
                process.Start();
                Task<string> errorOutput = process.StandardError.ReadToEndAsync();
                Console.WriteLine(process.StandardOutput.ReadToEnd());
                Console.WriteLine(errorOutput.Result);
                process.WaitForExit();
                return process.ExitCode;
            });

            Console.WriteLine(state);
            if (state != 0)
                return state;

            state = await Task.Run(() =>
            {
                // The hash is passed unquoted, which is why IsSafeArgument must reject whitespace
                // in it.
                Process process = CreateUpdateProcess(@"--conntype udp --connstring=" + meter.IpAddress + ":" + meter.IpUpdatePort + @" image confirm " + firmwareUpdateInfo.FirmwareHash);
                process.Start();
                Task<string> errorOutput = process.StandardError.ReadToEndAsync();
                Console.WriteLine(process.StandardOutput.ReadToEnd());
                Console.WriteLine(errorOutput.Result);
                process.WaitForExit();
                return process.ExitCode;
            });

            Console.WriteLine(state);
            if (state != 0)
                return state;

            state = await Task.Run(() =>
            {
                Process process = CreateUpdateProcess(@"--conntype udp --connstring=" + meter.IpAddress + ":" + meter.IpUpdatePort + @" reset");
                process.Start();
                Task<string> errorOutput = process.StandardError.ReadToEndAsync();
                Console.WriteLine(process.StandardOutput.ReadToEnd());
                Console.WriteLine(errorOutput.Result);
                process.WaitForExit();
                return process.ExitCode;
            });

            Console.WriteLine(state);

            // The displayed version changes only after the reset also succeeds.
            if (state == 0)
                meter.FirmwareVersion = firmwareUpdateInfo.ActualFirmwareVersion;

            return state;
        }

        /// <summary>
        /// Null and empty strings count as safe, so a null value is not rejected here.
        /// </summary>
        private static bool IsSafeArgument(string value)
        {
            if (value == null)
                return true;
            foreach (char c in value)
            {
                if (char.IsWhiteSpace(c) || c == '"')
                    return false;
            }
            return true;
        }

        public static Process CreateUpdateProcess(string arguments)
        {
            // Redirecting output requires UseShellExecute to be false. The caller must start the
            // process and wait for it.
            return new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = mcuManagerPath,
                    Arguments = arguments,
                    WorkingDirectory = Environment.CurrentDirectory,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };
        }
    }
}
