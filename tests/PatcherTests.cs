using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Patcher.Tests
{
    // Runs the built Patcher.exe under mono; the patch is the stand-in installer, served on 127.0.0.1.
    public class PatcherTests : IDisposable
    {
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        static readonly byte[] Patch = File.ReadAllBytes(Path.Combine(Bin, "Setup.exe"));
        /// <summary>
        /// The plugin path is read from a non-public static field of Patcher.Program, and its
        /// backslashes become slashes so the path works on the mono host.
        /// </summary>
        static readonly string Plugin = ((string)Type.GetType("Patcher.Program, Patcher")
            .GetField("BF_PROGRAM_FILES_PATH", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Replace('\\', '/');
        static readonly string Log = Path.Combine(Plugin, "debug.txt");
        static readonly string Url;
        readonly string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        static PatcherTests()
        {
            // Binding port 0 lets the OS choose a free port. The listener is stopped at once, so
            // that HttpListener can take the port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    // Only the "/setup" path returns the patch. Any other path, such as
                    // "/missing", gets a 404, which the debug-log test expects to find in the log.
                    if (context.Request.Url.AbsolutePath == "/setup")
                        context.Response.OutputStream.Write(Patch, 0, Patch.Length);
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public PatcherTests()
        {
            Directory.CreateDirectory(Plugin);
        }

        public void Dispose()
        {
            Directory.Delete(Plugin, true);
            Directory.Delete(home, true);
        }

        string Run(params string[] args)
        {
            // The arguments are joined with plain spaces and no quotes, so no argument may contain
            // a space.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "Patcher.exe") + "\" " + string.Join(" ", args))
            { UseShellExecute = false, RedirectStandardOutput = true };
            // MONO_IOMAP=all lets backslash-separated and differently cased paths resolve to files
            // on the host.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["HOME"] = home;
            using (var patcher = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, so a full output pipe
                // cannot block the child.
                var output = patcher.StandardOutput.ReadToEnd();
                patcher.WaitForExit();
                return output.Trim();
            }
        }

        [Fact]
        public void PatchUpdateEndsPluginReplacesSetupAndLaunchesIt()
        {
            // A copy of /bin/sleep named BFWebStart stands in for the running plugin, and the test
            // expects the patcher to end it within five seconds.
            var pluginProcess = Path.Combine(home, "BFWebStart");
            File.Copy("/bin/sleep", pluginProcess);
            using (var running = Process.Start(new ProcessStartInfo(pluginProcess, "60") { UseShellExecute = false }))
            {
                File.WriteAllText(Path.Combine(Plugin, "setup.exe"), "old");
                var output = Run("1.2", "key", Url + "setup");
                Assert.True(running.WaitForExit(5000));
                Assert.Equal(Patch, File.ReadAllBytes(Path.Combine(Plugin, "setup.exe")));
                Assert.Equal("old", File.ReadAllText(Path.Combine(home, "oldsetup.exe")));
                Assert.EndsWith(@"\setup.exe", output);
                Assert.False(File.Exists(Log));
            }
        }

        [Fact]
        public void FallbackInstallsVersionedSetupWhenSetupCannotBeReplaced()
        {
            File.WriteAllText(Path.Combine(Plugin, "setup.exe"), "old");
            // A directory already at the oldsetup.exe path stops the old setup from being moved
            // there, which forces the fallback to a versioned setup_1.2.exe.
            Directory.CreateDirectory(Path.Combine(home, "oldsetup.exe"));
            File.WriteAllText(Path.Combine(home, "oldsetup.exe", "kept"), "");
            var output = Run("1.2", "key", Url + "setup");
            Assert.Equal(Patch, File.ReadAllBytes(Path.Combine(Plugin, "setup_1.2.exe")));
            Assert.EndsWith(@"\setup_1.2.exe", output);
        }

        [Fact]
        public void DebugLogTakesStepsAndErrors()
        {
            File.WriteAllText(Log, "");
            // With no URL argument nothing is downloaded, so the log stays empty and the plugin
            // directory holds only the log.
            Run("1.2", "key");
            Assert.Equal("", File.ReadAllText(Log));
            Assert.Equal(new[] { Log }, Directory.GetFiles(Plugin));

            Assert.DoesNotContain("setup started", Run("1.2", "key", Url + "missing"));
            Assert.Contains("(404)", File.ReadAllText(Log));

            var before = File.ReadAllLines(Log).Length;
            var output = Run("1.2", "key", Url + "setup");
            // For each new log line, only the text after the first " : " is compared.
            Assert.Equal(new[] { "開始patch update 1.2 key " + Url + "setup", "kill process complete",
                "download attachment complete", "Save version complete", "lunch bfwebstart" },
                File.ReadAllLines(Log).Skip(before).Select(line => line.Substring(line.IndexOf(" : ") + 3)));
            Assert.Contains("Log file :", output);
        }
    }
}
