/*
 * Creates fresh temporary folders for tests and runs a built program under mono inside one,
 * failing the test unless it exits with code zero.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    static class Folder
    {
        public static string New()
        {
            // The GUID in "N" form is 32 hex digits with no dashes, so each call gets a folder
            // name that no other call shares.
            string dir = Path.Combine(Path.GetTempPath(), "berserkdb-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Runs a program of the test's own output folder under mono in dir and returns what it
        /// printed.
        /// </summary>
        public static string RunMono(string exe, string dir)
        {
            var info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe))
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process p = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps the child from blocking forever on a
                // full output pipe.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }
    }
}
