/*
 * Runs WelviFen once end to end and checks what it left on disk and in its log. The fixture lays
 * out a service folder, writes update packages, and starts the helper processes and WelviFen under
 * Mono. It waits for the first pass to finish, stops WelviFen with SIGTERM, and records the
 * outcome. The xUnit facts share this single run and only inspect files and the captured log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace WelviFen.Tests
{
    // One first pass of WelviFen in test mode, run the way stubs/start.sh runs it, in a temporary service folder;
    // the platform sk5 is unreachable and sk4 has a newer package of each kind.
    public class FirstPass : IDisposable
    {
        /// <summary>
        /// A fresh folder per fixture: Guid format "N" has no hyphens, so the name is plain letters
        /// and digits.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "WelviFen" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This is the test's output folder, whose WelviFen.exe and SharpZipLib.dll are the
        /// reference bytes in UpdatesTheSoftKeyService.
        /// </summary>
        public readonly string Build = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Service;
        public readonly string License;
        /// <summary>
        /// This records whether the process watching Server.exe had exited by the time WelviFen was
        /// stopped.
        /// </summary>
        public readonly bool ServerEnded;
        /// <summary>
        /// This is true only if WelviFen exited within 30 seconds of SIGTERM.
        /// </summary>
        public readonly bool Stopped;
        public readonly string Log;

        private readonly string mStubs;

        public FirstPass()
        {
            mStubs = Build;
            // The loop walks up from the build folder until a parent holds a stubs folder. TrimEnd
            // is needed because BaseDirectory ends in a slash, and GetDirectoryName would
            // otherwise return the same folder. If no parent matches, GetDirectoryName reaches
            // null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(mStubs, "stubs")))
            {
                mStubs = Path.GetDirectoryName(mStubs.TrimEnd('/'));
            }
            mStubs = Path.Combine(mStubs, "stubs");

            Service = Path.Combine(Root, "service");
            License = Path.Combine(Service, "License");
            string port = FreePort().ToString();
            // This call must finish before anything is written into Service. It runs before
            // Service exists, so Run uses Build as the working directory.
            Run("bash", Path.Combine(mStubs, "layout.sh"), Service, port, Build).WaitForExit();
            // "old" marks files whose fate the facts check. Server.config must stay "old", while
            // LicenseService.exe.config must become "new".
            File.WriteAllText(Path.Combine(Service, "Server.config"), "old");
            File.WriteAllText(Path.Combine(License, "LicenseService.exe.config"), "old");
            // The Log folder has to exist before WelviFen writes, since GLog does not create it.
            Directory.CreateDirectory(Path.Combine(Service, "Log"));
            File.WriteAllText(Path.Combine(Service, "Log", "Debug.do"), "");

            string platform = Path.Combine(Root, "platform", "sk4.platform.example");
            MakePackage(Path.Combine(platform, "WelviFen_9.0.0.0.zip"), "EVMETORKeyService.exe", "Server.exe", "Server.BLL.dll",
                        "WelviFen.exe", "Server.config", "ICSharpCode.SharpZipLib.dll",
                        "YunGuanJiaInstaller/Setup.exe", "YunGuanJiaInstaller/ICSharpCode.SharpZipLib.dll");
            MakePackage(Path.Combine(platform, "EVMETORLicenseUpdate_9.0.0.0.zip"), "LicenseService.exe", "ServiceConfig.exe", "License.dll",
                        "LicenseService.exe.config");

            // This is a long-running process whose command line names Server.exe, and ServerEnded
            // later reports whether it was ended.
            Process server = Run("tail", "-f", Path.Combine(Service, "Server.exe"));
            Process hosts = Run("python3", Path.Combine(mStubs, "hosts.py"), port, Path.Combine(Root, "platform"));
            // The relative name resolves against Service, which Run uses as the working directory
            // now that it exists.
            Process welvifen = Run("mono", "WelviFen.exe");
            try
            {
                DateTime end = DateTime.Now.AddMinutes(2);
                // Polling stops on the log marker, on WelviFen exiting early, or after two
                // minutes, whichever comes first.
                while (!ReadLog().Contains("WelviFen Sleep 15") && !welvifen.HasExited && DateTime.Now < end)
                {
                    Thread.Sleep(500);
                }
                // SIGTERM ends UnixSignal.WaitAny in the stub ServiceBase.Run, which then calls
                // OnStop.
                Run("kill", "-TERM", welvifen.Id.ToString()).WaitForExit();
                Stopped = welvifen.WaitForExit(30000);
                ServerEnded = server.HasExited;
                // The log is read after the exit wait, so it includes the lines written while
                // stopping.
                Log = ReadLog();
            }
            finally
            {
                // Any process still alive is killed even when an exception was thrown, so a failed
                // run leaves nothing running.
                foreach (Process process in new[] { welvifen, hosts, server })
                {
                    if (!process.HasExited)
                        process.Kill();
                }
            }
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }

        public string Read(params string[] path)
        {
            // Segments are joined under Service. For example, Read("Services",
            // "EVMETORKeyService") reads Service/Services/EVMETORKeyService, and the trimmed
            // "Running\n" becomes "Running". A missing file gives null.
            string file = Path.Combine(new[] { Service }.Concat(path).ToArray());
            return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
        }

        private string ReadLog()
        {
            string folder = Path.Combine(Service, "Log");
            // The yyyyMMdd names sort by date, so a run that crosses midnight is still
            // concatenated in order.
            return string.Concat(Directory.GetFiles(folder, "*.log").OrderBy(f => f).Select(File.ReadAllText));
        }

        private Process Run(string file, params string[] args)
        {
            // Each argument is wrapped in double quotes and joined with spaces. For example,
            // "-TERM" and "123" become "\"-TERM\" \"123\"".
            ProcessStartInfo start = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                WorkingDirectory = Directory.Exists(Service) ? Service : Build
            };
            if (file == "mono")
            {
                // This loads the stub System.ServiceProcess.dll from stubs/bin in place of Mono's
                // own.
                start.EnvironmentVariables["MONO_PATH"] = Path.Combine(mStubs, "bin");
                start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(mStubs, "bin", "libkernel32.so");
                // Mono's IO mapping ignores case and accepts backslashes in paths.
                start.EnvironmentVariables["MONO_IOMAP"] = "all";
                // Mono's registry emulation keeps its data under this folder, so registry reads by
                // WelviFen see only this run's values.
                start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Service, "Registry");
            }
            return Process.Start(start);
        }

        private static int FreePort()
        {
            while (true)
            {
                // Port 0 lets the OS pick a free loopback port. The loop keeps only ports above
                // 10000, and the listener is released before the port is returned.
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                if (port > 10000)
                    return port;
            }
        }

        // A zip whose files hold "new".
        private void MakePackage(string zip, params string[] files)
        {
            string folder = Path.Combine(Root, Path.GetFileNameWithoutExtension(zip));
            foreach (string file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file)));
                File.WriteAllText(Path.Combine(folder, file), "new");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(zip));
            // With recursion on, nested folders are included, with paths relative to the staging
            // folder.
            new FastZip().CreateZip(zip, folder, true, "");
        }
    }

    /// <summary>
    /// IClassFixture builds one FirstPass for all facts in this class and disposes it after the
    /// last one.
    /// </summary>
    public class FirstPassTests : IClassFixture<FirstPass>
    {
        private readonly FirstPass mRun;

        public FirstPassTests(FirstPass run)
        {
            mRun = run;
        }

        [Fact]
        public void StartsTheSoftKeyService()
        {
            Assert.Equal("Running", mRun.Read("Services", "EVMETORKeyService"));
            Assert.Contains("WelviFen 开启服务: EVMETORKeyService", mRun.Log);
        }

        [Fact]
        public void SendsTheHostCodeAsTerminalCode()
        {
            // The log must contain a JSON TerminalCode field with a non-empty value.
            Assert.Matches("\"TerminalCode\":\"[^\"]+\"", mRun.Log);
        }

        [Fact]
        public void UpdatesTheSoftKeyService()
        {
            foreach (string file in new[] { "Server.exe", "EVMETORKeyService.exe", "Server.BLL.dll" })
            {
                Assert.Equal("new", mRun.Read(file));
                // The backup holds the file's content from before the update, which these asserts
                // expect to be empty.
                Assert.Equal("", mRun.Read("Upgrade", "Backup", file));
            }
            // WelviFen.exe and SharpZipLib.dll must keep the build's bytes even though the package
            // carries versions holding "new".
            Assert.Equal(File.ReadAllBytes(Path.Combine(mRun.Build, "WelviFen.exe")), File.ReadAllBytes(Path.Combine(mRun.Service, "WelviFen.exe")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(mRun.Build, "ICSharpCode.SharpZipLib.dll")), File.ReadAllBytes(Path.Combine(mRun.Service, "ICSharpCode.SharpZipLib.dll")));
            Assert.Equal("old", mRun.Read("Server.config"));
            Assert.Equal("new", mRun.Read("YunGuanJiaInstaller", "Setup.exe"));
            Assert.Equal("new", mRun.Read("YunGuanJiaInstaller", "ICSharpCode.SharpZipLib.dll"));
            Assert.True(mRun.ServerEnded);
        }

        [Fact]
        public void UpdatesTheLicenseService()
        {
            foreach (string file in new[] { "LicenseService.exe", "ServiceConfig.exe" })
            {
                Assert.Equal("new", mRun.Read("License", file));
                Assert.Equal("", mRun.Read("License", "Backup", file));
            }
            Assert.Equal("new", mRun.Read("License", "License.dll"));
            Assert.Equal("new", mRun.Read("License", "LicenseService.exe.config"));
            // The downloaded package must remain in the License folder after it is applied.
            Assert.True(File.Exists(Path.Combine(mRun.License, "LicenseServiceUpdate.zip")));
            Assert.Equal("Running", mRun.Read("Services", "EVMETORLicenseService"));
        }

        [Fact]
        public void StopsOnSigterm()
        {
            Assert.True(mRun.Stopped);
            // The trailing line break is trimmed so that the stop message is the last text in the
            // log.
            Assert.EndsWith("WelviFen 结束", mRun.Log.TrimEnd());
        }
    }
}
