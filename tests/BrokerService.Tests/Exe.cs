/*
 * Gives each test a private temporary copy of the build output and runs its executables under mono
 * inside that copy. Run does a plain run and collects stdout and stderr. RunUntil runs with -Run
 * under `script` so the program gets a pseudo-terminal: it answers mono's cursor position query,
 * waits for a log line and the Ctrl+C prompt, then sends Ctrl+C. MONO_REGISTRY_PATH points mono's
 * file-based registry at the copy's registry folder, and SetRegistry, Registry and RegistryValues
 * edit its values.xml files directly. Install must run first for the registry settings and
 * trace.log that most tests rely on; Dispose deletes the copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Obrotro.Cds.CdsController.Tests
{
    /// <summary>
    /// A fresh copy of the build output with its own registry, and the exe run in it as a user runs it.
    /// </summary>
    internal sealed class Exe : IDisposable
    {
        /// <summary>
        /// The build output is resolved once per test process; if FindBuildOutput throws, the type
        /// fails to initialise and every test using Exe fails.
        /// </summary>
        internal static readonly string BuildOutput = FindBuildOutput();

        internal Exe()
        {
            // The GUID in "N" format (32 hex digits, no dashes) makes each instance's folder
            // unique, so tests running in parallel never share files or registry.
            Dir = Path.Combine(Path.GetTempPath(), "broker-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            // Only the top-level files of the build output are copied; subfolders are not.
            foreach (var file in Directory.GetFiles(BuildOutput))
            {
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            }
        }

        internal string Dir { get; }

        /// <summary>Environment variables of the runs.</summary>
        internal System.Collections.Generic.Dictionary<string, string> Env { get; } = new System.Collections.Generic.Dictionary<string, string>();

        internal string PathOf(string name) => Path.Combine(Dir, name);

        internal string Read(string name) => File.ReadAllText(PathOf(name));

        internal (int Code, string Out, string Err) Run(string exe, params string[] args)
        {
            // Each argument is wrapped in double quotes so a path with spaces stays a single
            // argument.
            var start = Start("mono", exe + " " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
            using (var process = Process.Start(start))
            {
                // Stderr is drained asynchronously while stdout is read to the end, so neither
                // pipe can fill up and block the child.
                var stderr = process.StandardError.ReadToEndAsync();
                var stdout = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, stdout, stderr.Result);
            }
        }

        internal ProcessStartInfo Start(string file, string arguments)
        {
            var start = new ProcessStartInfo(file, arguments)
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            };
            // MONO_IOMAP=all lets mono resolve paths that differ in case or use backslashes;
            // MONO_REGISTRY_PATH moves the registry into this run's own folder.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = PathOf("registry");
            foreach (var variable in Env)
            {
                start.EnvironmentVariables[variable.Key] = variable.Value;
            }
            return start;
        }

        /// <summary>
        /// Runs the exe under a pseudo-terminal until the trace log (trace.log) shows waitFor, calls
        /// running, then presses Ctrl+C; returns the exit code, the console output and the log.
        /// Mono's console asks the terminal for the cursor position (ESC[6n) and reads the answer
        /// from its input, so the answer is given first; Ctrl+C waits for the program's prompt.
        /// </summary>
        internal (int Code, string Out, string Log) RunUntil(string waitFor, string exe, string args, Action running = null)
        {
            // script's -q suppresses its own messages, -f flushes output on each write, -e returns
            // the child's exit code and -c gives the command, with the transcript sent to
            // /dev/null. exec makes mono replace the shell, so the exit code reaching the test is
            // mono's.
            var start = Start("script", "-qfec \"exec mono " + exe + " -Run " + args + "\" /dev/null");
            start.EnvironmentVariables["FMA_IS_CLOUD"] = "1";

            using (var process = Process.Start(start))
            {
                var output = new System.Text.StringBuilder();
                // Output is read one character at a time on a background task because the cursor
                // request and the prompt arrive without a newline; the lock guards the builder
                // against the concurrent reads in console().
                var reader = System.Threading.Tasks.Task.Run(() =>
                {
                    int c;
                    while ((c = process.StandardOutput.Read()) >= 0)
                    {
                        lock (output)
                        {
                            output.Append((char)c);
                        }
                    }
                });
                Func<string> console = () => { lock (output) { return output.ToString(); } };
                try
                {
                    WaitUntil(() => console().Contains("\x1b[6n"), "the console's cursor position request");
                    // The reply reports the cursor at row 1, column 1, which unblocks mono's
                    // console before the program can go on.
                    process.StandardInput.Write("\x1b[1;1R");
                    process.StandardInput.Flush();
                    WaitForLog(waitFor);
                    WaitUntil(() => console().Contains("Press Ctrl+C to stop it."), "the Ctrl+C prompt");
                    System.Threading.Thread.Sleep(300);
                    running?.Invoke();
                }
                finally
                {
                    // Sent in finally so the program is stopped even when a wait times out or the
                    // callback's assertion throws; the terminal turns the \x03 byte into an
                    // interrupt.
                    process.StandardInput.Write("\x03");
                    process.StandardInput.Flush();
                    // After 60 seconds without exit the process is killed; the second WaitForExit
                    // makes sure it has really exited before ExitCode is read.
                    if (!process.WaitForExit(60000))
                    {
                        process.Kill();
                    }
                    process.WaitForExit();
                    // Waiting for the reader lets the returned console text include everything
                    // written up to exit.
                    reader.Wait();
                }
                // Read throws if the run never created trace.log.
                return (process.ExitCode, console(), Read("trace.log"));
            }
        }

        internal void WaitForLog(string text)
        {
            // The file is re-read in full on every poll, so text from anywhere in the log matches,
            // including text from an earlier run of the same instance.
            WaitUntil(() => File.Exists(PathOf("trace.log")) && Read("trace.log").Contains(text), "the log line: " + text);
        }

        internal void WaitUntil(Func<bool> condition, string what)
        {
            // The condition is polled every 100 ms for up to 60 seconds; on timeout the exception
            // carries the whole trace log to show how far the run got.
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException("Never saw " + what + Environment.NewLine + (File.Exists(PathOf("trace.log")) ? Read("trace.log") : string.Empty));
                }
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Installs the exe with a trace log, short retry periods and a two-second site service poll.
        /// </summary>
        internal void Install(string exe = "BrokerService.exe")
        {
            // The -Quiet -Logfile run sets up the install with trace.log as its log; its exit code
            // is not checked. The three registry values follow it.
            Run(exe, "-Quiet", "-Logfile", PathOf("trace.log"));
            // Retry periods in milliseconds: starting at most 1000 ms and capped at 5000 ms, so
            // failing start-ups are retried within a test's 60-second waits.
            SetRegistry(@"Software\Obrotro\DesktopServer", "ControllerStartupRetryPeriodStartMaxMs", 1000);
            SetRegistry(@"Software\Obrotro\DesktopServer", "ControllerStartupRetryPeriodLimitMs", 5000);
            SetRegistry(@"Software\Obrotro\DesktopServer", "LeaseRefreshPollSecs", 2);
        }

        /// <summary>Sets a value in the run's registry (HKLM); null removes it.</summary>
        internal void SetRegistry(string key, string name, object value)
        {
            Directory.CreateDirectory(KeyDir(key));
            var file = Path.Combine(KeyDir(key), "values.xml");
            var document = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("values"));
            // Any earlier value of the same name is removed first, so names stay unique;
            // RegistryValues depends on that, since ToDictionary throws on duplicates.
            document.Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Remove();
            if (value != null)
            {
                // Ints are tagged "int", everything else "string"; the value is stored as its
                // text.
                document.Root.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", value is int ? "int" : "string"), value));
            }
            document.Save(file);
        }

        /// <summary>A value in the run's registry (HKLM), or null.</summary>
        internal string Registry(string key, string name)
        {
            // When the name is absent, TryGetValue leaves value null, which is returned.
            RegistryValues(key).TryGetValue(name, out var value);
            return value;
        }

        /// <summary>The values of a key in the run's registry (HKLM), by name.</summary>
        internal System.Collections.Generic.Dictionary<string, string> RegistryValues(string key)
        {
            var file = Path.Combine(KeyDir(key), "values.xml");
            return File.Exists(file)
                ? XDocument.Load(file).Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value)
                : new System.Collections.Generic.Dictionary<string, string>();
        }

        internal bool RegistryKeyExists(string key) => Directory.Exists(KeyDir(key));

        /// <summary>
        /// The key is lowercased and split on backslashes, e.g. @"Software\Obrotro\DesktopServer"
        /// becomes registry/LocalMachine/software/obrotro/desktopserver under the run folder.
        /// </summary>
        private string KeyDir(string key) => Path.Combine(new[] { PathOf("registry"), "LocalMachine" }.Concat(key.ToLowerInvariant().Split('\\')).ToArray());

        public void Dispose()
        {
            try
            {
                // An IOException during cleanup is swallowed so it cannot fail the test; the
                // folder may then remain in the temp directory.
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Walks up from the test assembly's folder until it finds the one holding
        /// BrokerService.csproj and returns its "out" subfolder.
        /// </summary>
        private static string FindBuildOutput()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "BrokerService.csproj")))
            {
                // The trailing slash is trimmed first because GetDirectoryName of a path ending in
                // "/" returns the same folder; at the root it yields null, which ends the loop and
                // leads to the exception.
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return Path.Combine(dir ?? throw new InvalidOperationException("No build output found"), "out");
        }
    }
}
