/*
 * Gives each test a separate world for running the built launcher and the local server program
 * under Mono. Every child process gets HOME, MONO_REGISTRY_PATH and TMPDIR pointing into
 * subfolders of a fresh temporary folder, so the registry values and logs it writes land there.
 * The fixed client folder is shared by all instances, so it is deleted on creation and again on
 * disposal, and test parallelization is turned off for the assembly. A test builds a Launcher, may
 * start the server and point the user settings at it with UseServer, runs the launcher, and then
 * inspects the exit code, output, log files, registry values and the request lines the server
 * printed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sylalix.Desktop.Host.Tests
{
    /// <summary>
    /// A world of the launcher's own: HOME, registry and temp folder under a new folder, and an
    /// emptied client folder. Runs the built launcher and the stand-in server under Mono.
    /// </summary>
    public sealed class Launcher : IDisposable
    {
        public const string User = @"HKEY_CURRENT_USER\SOFTWARE\Sylalix";
        public const string Machine = @"HKEY_LOCAL_MACHINE\SOFTWARE\Sylalix";
        public const string ClientsFolder = "/usr/share/Sylalix/Desktop/Client";

        /// <summary>
        /// The configuration is read from the folder above the test output folder: for an output
        /// folder ending in bin/Debug/net48 it is Debug, and Built then looks for the other
        /// projects' outputs in that same configuration.
        /// </summary>
        private static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
        /// <summary>
        /// Walks upward from the test output folder until a folder holds the solution file.
        /// </summary>
        private static readonly string RepositoryRoot = FindRepositoryRoot(AppDomain.CurrentDomain.BaseDirectory);
        public static readonly string ClientDll = Built("stubs/Sylalix.Desktop.Client", "Sylalix.Desktop.Client.dll");

        /// <summary>
        /// Each instance gets its own root, named with a GUID in N format, which is 32 hex digits
        /// without hyphens.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "sylalix-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Filled from the server's output handler, which runs on another thread, so every access
        /// takes a lock on it.
        /// </summary>
        private readonly StringBuilder _requests = new StringBuilder();
        private Process _server;

        public Launcher()
        {
            foreach (var folder in new[] { "home", "machine", "tmp" })
            {
                Directory.CreateDirectory(Path.Combine(_root, folder));
            }

            // Starting with no client folder means that nothing left by an earlier test is found
            // on disk.
            DeleteClients();
        }

        public int Port { get; private set; }

        public string Requests
        {
            get
            {
                lock (_requests)
                {
                    return _requests.ToString();
                }
            }
        }

        public string Log
        {
            get
            {
                // The launcher's log folder is looked for under the redirected HOME. Every file in
                // it is joined into one string, and the result is empty when the folder was never
                // made.
                var logs = Path.Combine(_root, "home", ".local", "share", "Sylalix", "Desktop", "Logs");
                return Directory.Exists(logs) ? string.Concat(Directory.GetFiles(logs).Select(File.ReadAllText)) : string.Empty;
            }
        }

        /// <summary>
        /// Starts the stand-in server on a free port of 127.0.0.1 and waits until it listens. It
        /// serves the client dll zipped, or the given zip.
        /// </summary>
        public void StartServer(string version = "1.2.0", string lowestHostVersion = null, string client = null)
        {
            // Binding to port 0 lets the system pick a free port. The probe is stopped at once, so
            // the server can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var listening = new ManualResetEventSlim();
            // The token is fixed to secret, which matches UseServer's default. A null
            // lowestHostVersion is dropped by the Where below, so the server gets four arguments
            // and applies no lowest version.
            var args = new[] { Built("stubs/Sylalix.Server", "Sylalix.Server.exe"), Port.ToString(), "secret", version, client ?? ClientDll, lowestHostVersion };
            _server = Start("mono", args.Where(a => a != null).ToArray());
            // The handler is attached before BeginOutputReadLine, so it sees the first line of
            // output.
            _server.OutputDataReceived += (sender, e) =>
            {
                lock (_requests)
                {
                    _requests.AppendLine(e.Data);
                }

                // e.Data is null when the output ends, hence the null check. The server's
                // "Listening" line is the signal that it has started.
                if (e.Data?.StartsWith("Listening") == true)
                {
                    listening.Set();
                }
            };
            _server.BeginOutputReadLine();
            Assert.True(listening.Wait(TimeSpan.FromSeconds(30)), "The stand-in server did not start.");
        }

        /// <summary>
        /// Writes a zip in the test's own folder with an entry of each name, each holding the client
        /// dll.
        /// </summary>
        public string Zip(params string[] names)
        {
            var zip = Path.Combine(_root, Guid.NewGuid().ToString("N") + ".zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                foreach (var name in names)
                {
                    // Each name becomes its own entry, so a repeated name gives two entries with
                    // the same path.
                    archive.CreateEntryFromFile(ClientDll, name);
                }
            }

            return zip;
        }

        public void StopServer()
        {
            // StopServer runs both from tests and from Dispose, so a server that has already
            // exited, or was never started, is skipped. WaitForExit makes sure the process has
            // ended before the test goes on.
            if (_server != null && !_server.HasExited)
            {
                _server.Kill();
                _server.WaitForExit();
            }
        }

        /// <summary>
        /// Points the user's Url and Token at the running stand-in server.
        /// </summary>
        public void UseServer(string token = "secret")
        {
            Set(User, "Url", $"http://127.0.0.1:{Port}/");
            Set(User, "Token", token);
        }

        public void Set(string key, string name, string value)
        {
            // Values are written by a separate csharp process, so they land in the same redirected
            // registry that the launcher sees. Key, name and value are pasted into string
            // literals, so they must not contain a double quote.
            RunScript($"Microsoft.Win32.Registry.SetValue(@\"{key}\", \"{name}\", \"{value}\");");
        }

        public string Get(string key, string name)
        {
            // The empty-string default is printed when the value is absent, so a missing value
            // reads as an empty string.
            return RunScript($"Console.Write(Microsoft.Win32.Registry.GetValue(@\"{key}\", \"{name}\", \"\"));");
        }

        /// <summary>
        /// Runs the built launcher with the arguments, as a user starts it.
        /// </summary>
        public (int ExitCode, string Output) Run(params string[] args)
        {
            using (var process = Start("mono", new[] { Built("src", "Sylalix.Desktop.Host.exe") }.Concat(args).ToArray()))
            {
                // All output is read before waiting, so the child never blocks on a full pipe. The
                // wait allows 120000 ms, which is two minutes.
                var output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000), "The launcher did not exit.");
                return (process.ExitCode, output);
            }
        }

        public void Dispose()
        {
            StopServer();
            DeleteClients();
            Directory.Delete(_root, true);
        }

        private static void DeleteClients()
        {
            if (Directory.Exists(ClientsFolder))
            {
                Directory.Delete(ClientsFolder, true);
            }
        }

        private string RunScript(string code)
        {
            var script = Path.Combine(_root, "script.cs");
            File.WriteAllText(script, code);
            // Every call overwrites the same script file, and a failing script fails the test
            // through the exit-code assert below.
            using (var process = Start("csharp", script))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        private Process Start(string program, params string[] args)
        {
            // Each argument is wrapped in double quotes, so paths with spaces stay whole.
            var startInfo = new ProcessStartInfo(program, string.Join(" ", args.Select(a => $"\"{a}\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            startInfo.EnvironmentVariables["HOME"] = Path.Combine(_root, "home");
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(_root, "machine");
            startInfo.EnvironmentVariables["TMPDIR"] = Path.Combine(_root, "tmp");
            // With DISPLAY removed, the child has no X display to open Windows Forms windows on.
            startInfo.EnvironmentVariables.Remove("DISPLAY");
            return Process.Start(startInfo);
        }

        private static string Built(string project, string file)
        {
            // For example, Built("src", "Sylalix.Desktop.Host.exe") under Debug gives the root
            // joined with src/bin/Debug/net48/Sylalix.Desktop.Host.exe.
            return Path.Combine(RepositoryRoot, project, "bin", Configuration, "net48", file);
        }

        private static string FindRepositoryRoot(string folder)
        {
            while (!File.Exists(Path.Combine(folder, "Sylalix.Desktop.slnx")))
            {
                // BaseDirectory ends with a slash, and GetDirectoryName of "a/b/" gives "a/b", so
                // the slash is trimmed first to make each step move up one level.
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            }

            return folder;
        }
    }
}
