/*
 * Starts GALDALIX-Setup.exe under mono as a child process, with every argument quoted, and checks
 * its exit code. Setup finds the installer next to the test build by walking up from the test
 * output folder. NewFolder gives each test its own unique temporary path, and every test deletes
 * that folder when its checks pass.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Galdalix.Tests
{
    /// <summary>
    /// GALDALIX-Setup.exe run as a process under Mono, as its users run it.
    /// </summary>
    public class SetupTests
    {
        internal static int Run(string executable, params string[] args)
        {
            var start = new ProcessStartInfo("mono", "\"" + executable + "\" " +
                string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
            using (Process process = Process.Start(start))
            {
                // If the process has not exited within 120 seconds, the test fails here instead of
                // waiting forever.
                Assert.True(process.WaitForExit(120000), "timed out");
                return process.ExitCode;
            }
        }

        private static string Setup
        {
            get
            {
                // tests/bin/CONFIGURATION/net48 → GALDALIX-Setup/bin/CONFIGURATION/net48
                string here = AppDomain.CurrentDomain.BaseDirectory;
                // For a build in tests/bin/Debug/net48 this gives Debug; the four ".." steps climb
                // net48, Debug, bin and tests to the folder that holds both projects.
                string configuration = new DirectoryInfo(here).Parent.Name;
                return Path.GetFullPath(Path.Combine(here, "..", "..", "..", "..", "GALDALIX-Setup",
                    "bin", configuration, "net48", "GALDALIX-Setup.exe"));
            }
        }

        internal static string NewFolder()
        {
            // The path is only named, not created; the "N" format gives 32 hex digits without
            // dashes.
            return Path.Combine(Path.GetTempPath(), "galdalix-test-" + Guid.NewGuid().ToString("N"));
        }

        [Fact]
        public void VerifyPayloadUnpacksTheEightFilesOnceAndRefusesFilesAlreadyThere()
        {
            string target = NewFolder();
            Assert.Equal(0, Run(Setup, "--verify-payload", target));
            // Ordinal sorting makes the expected order exact: it compares characters by code, so
            // upper-case names sort ahead of lower-case ones.
            Assert.Equal(new[] {
                "GALDALIX.exe", "GALDALIX.exe.config", "Microsoft.Web.WebView2.Core.dll",
                "Microsoft.Web.WebView2.WinForms.dll", "NOTICE.txt", "WebView2-LICENSE.txt",
                "WebView2-NOTICE.txt", "WebView2Loader.dll" },
                Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            // Running again on the same folder must fail with 1, because the eight files are
            // already there.
            Assert.Equal(1, Run(Setup, "--verify-payload", target));
            Directory.Delete(target, true);
        }

        [Fact]
        public void RemoveInstalledRefusesAnyOtherFolderAndTouchesNothing()
        {
            string folder = NewFolder();
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "GALDALIX.exe"), "keep");
            // A folder holding only a GALDALIX.exe is not accepted as an install: the exit code is
            // 1 and the file keeps its text.
            Assert.Equal(1, Run(Setup, "--remove-installed", folder));
            Assert.Equal("keep", File.ReadAllText(Path.Combine(folder, "GALDALIX.exe")));
            Directory.Delete(folder, true);
        }
    }
}
