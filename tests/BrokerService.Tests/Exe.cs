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
        internal static readonly string BuildOutput = FindBuildOutput();

        internal Exe()
        {
            Dir = Path.Combine(Path.GetTempPath(), "broker-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            foreach (var file in Directory.GetFiles(BuildOutput))
            {
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            }
        }

        internal string Dir { get; }

        internal string PathOf(string name) => Path.Combine(Dir, name);

        internal string Read(string name) => File.ReadAllText(PathOf(name));

        internal (int Code, string Out, string Err) Run(string exe, params string[] args)
        {
            var start = Start("mono", exe + " " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
            using (var process = Process.Start(start))
            {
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
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = PathOf("registry");
            return start;
        }

        /// <summary>A value in the run's registry (HKLM), or null.</summary>
        internal string Registry(string key, string name)
        {
            var file = Path.Combine(new[] { PathOf("registry"), "LocalMachine" }.Concat(key.ToLowerInvariant().Split('\\')).Concat(new[] { "values.xml" }).ToArray());
            return File.Exists(file)
                ? XDocument.Load(file).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault()
                : null;
        }

        internal bool RegistryKeyExists(string key) =>
            Directory.Exists(Path.Combine(new[] { PathOf("registry"), "LocalMachine" }.Concat(key.ToLowerInvariant().Split('\\')).ToArray()));

        public void Dispose()
        {
            try
            {
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }

        private static string FindBuildOutput()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "BrokerService.csproj")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return Path.Combine(dir ?? throw new InvalidOperationException("No build output found"), "out");
        }
    }
}
