using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Prof2TcpIpUpdateTool.Tests
{
    /// <summary>
    /// Starts the meter stand-in (stubs/meter) on loopback addresses and, on request, the update server stand-in;
    /// points ApplicationData (and so the local firmware folder) at a temporary folder before the program's classes read it.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        /// <summary>
        /// Walks up from the build output folder to the first folder holding "stubs". If none
        /// exists, GetDirectoryName reaches null and Path.Combine throws.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// A fresh folder per fixture, so runs never share firmware files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "prof2-tests-" + Guid.NewGuid().ToString("N"));
        private readonly Process meters;

        /// <summary>
        /// Runs once, before any test of the collection. FirmwareUpdateInfoUtility fixes its folder
        /// on first use, so the variable must be set by then.
        /// </summary>
        public StandIns()
        {
            // Mono's ApplicationData; the program's folders and files below it, their names holding its backslashes
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(this.Folder, "ApplicationData"));

            // address, hardware index, firmware, password, updating
            this.meters = Start(Path.Combine(Root, "stubs", "meter", "meter.py"),
                "127.0.0.2,1,1.0.0,-,on", "127.0.0.3,2,2.0.0,secret,on", "127.0.0.4,9,1.0.0,-,on",
                "127.0.0.5,1,1.0.0,-,on", "127.0.0.6,2,2.0.0,secret,on");
            // Blocks until the meter script reports that it listens.
            Assert.Equal("ready", this.meters.StandardOutput.ReadLine());
        }

        /// <summary>
        /// the update server stand-in, as the README starts it, on the address of the test App.config
        /// </summary>
        public static Process StartUpdateServer()
        {
            // http.server serves files at their plain names from that folder. The list and
            // firmware files must sit at its top.
            Process server = Start("-m", "http.server", "--bind", "127.0.0.1", "--directory", Path.Combine(Root, "stubs", "update-server"), "8000");
            // Polls up to 100 × 100 ms = 10 s until the port accepts connections.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", 8000))
                        return server;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("update server stand-in did not start");
        }

        public static void Stop(Process process)
        {
            // Waiting for exit frees port 8000 before the next StartUpdateServer.
            process.Kill();
            process.WaitForExit();
        }

        /// <summary>
        /// waits up to 10 s for a condition that a background read makes true
        /// </summary>
        public static bool Eventually(Func<bool> condition)
        {
            // 100 × 100 ms is about 10 s. The condition is checked once more after the loop, so a
            // change during the last sleep still counts.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        public void Dispose()
        {
            Stop(this.meters);
            Directory.Delete(this.Folder, true);
        }

        private static Process Start(params string[] arguments)
        {
            // Each argument is wrapped in double quotes, so a path with spaces stays one argument.
            return Process.Start(new ProcessStartInfo("python3", string.Join(" ", Array.ConvertAll(arguments, a => "\"" + a + "\"")))
            {
                // Redirecting standard output requires UseShellExecute to be false.
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
        }

        private static string FindRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            return folder;
        }
    }

    /// <summary>
    /// The name ties every test class with this collection to one shared StandIns.
    /// </summary>
    [CollectionDefinition("StandIns")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }
}
