/*
 * Gives each test its own temporary folder. Stub units are started there with python3, and the
 * built Dyno assembly runs in the same folder under mono, with the stub preload library and a
 * redirected Mono registry. A test creates a Bench, adds units, calls Run to get the exit code and
 * the output, and disposes the Bench to stop the units and remove the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dyno.Tests
{
    /// <summary>
    /// A folder of its own in which the built Dyno.exe runs under Mono, as stubs/start.sh runs it,
    /// against units of stubs/ecu.py linked there as COMn.
    /// </summary>
    class Bench : IDisposable
    {
        static string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// A new GUID per instance keeps each bench's Dyno.cfg, links and flash files apart from
        /// other runs.
        /// </summary>
        public string Dir = Path.Combine(Path.GetTempPath(), "dyno-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Public so a test can point Run at a registry folder of its own before calling it.
        /// </summary>
        public string Registry = Path.Combine(Root, "stubs", "registry");
        List<Process> Units = new List<Process>();

        //********************************************************************
        public Bench()
        //********************************************************************
        {
            Directory.CreateDirectory(Dir);
        }

        //********************************************************************
        static string FindRoot(string dir)
        //********************************************************************
        {
            // Climbs from the test output folder to the first ancestor holding stubs/ecu.py.
            // TrimEnd matters because GetDirectoryName of a path ending in a slash only drops the
            // slash, so without it the loop would not climb.
            while (!File.Exists(Path.Combine(dir, "stubs", "ecu.py")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        //********************************************************************
        public void Unit(string args)
        //********************************************************************
        {
            // The first argument, such as COM3, names the link the stub is expected to create in
            // Dir.
            string link = Path.Combine(Dir, args.Split(' ')[0]);
            ProcessStartInfo info = new ProcessStartInfo("python3", Path.Combine(Root, "stubs", "ecu.py") + " " + args);
            info.WorkingDirectory = Dir;
            info.UseShellExecute = false;
            Units.Add(Process.Start(info));
            // Waits up to 100 × 50 ms, about 5 s, for the link. If it never appears, the method
            // returns without error.
            for (int i = 0; i < 100 && !File.Exists(link); i++)
                Thread.Sleep(50);
        }

        //********************************************************************
        public int Run(string args, out string output)
        //********************************************************************
        {
            // Running in Dir puts Dyno.cfg there and resolves relative names such as fw.hex
            // against it.
            ProcessStartInfo info = new ProcessStartInfo("mono", typeof(Firmware).Assembly.Location + " " + args);
            info.WorkingDirectory = Dir;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Root, "stubs", "modemlines.so");
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            using (Process p = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps a full pipe from stalling the child.
                // Removing CR and trimming let tests compare against LF-joined text.
                output = p.StandardOutput.ReadToEnd().Trim().Replace("\r", "");
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        //********************************************************************
        public void Dispose()
        //********************************************************************
        {
            foreach (Process p in Units)
            {
                // Each unit is stopped and awaited before Dir and its links are deleted.
                p.Kill();
                p.WaitForExit();
            }
            Directory.Delete(Dir, true);
        }
    }
}
