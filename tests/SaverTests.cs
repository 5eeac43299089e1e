/*
 * Launches the built executable through mono as a child process with command-line switches, then
 * checks its standard output, its exit code and, for shots, the PNG files it writes. Window tests
 * find the saver's window by title with xdotool and drive the pointer and keyboard through it. The
 * preview test goes through a separate preview_host program.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace JollySaver.Tests
{
    // Runs the built program under Mono with arguments, as a user does, on the X display of the test run.
    public class SaverTests
    {
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JollySaver.exe");

        internal static Process Start(string args, string env = null)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true };
            // env is a single NAME=value pair added to the child's environment.
            if (env != null) psi.EnvironmentVariables[env.Split('=')[0]] = env.Split('=')[1];
            return Process.Start(psi);
        }

        internal static string Run(string args, string env = null, int exitCode = 0)
        {
            using (var p = Start(args, env))
            {
                // Output is read to the end before waiting, so a child that fills the pipe cannot
                // block on a write while the test waits for it to exit.
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000));
                Assert.Equal(exitCode, p.ExitCode);
                return output;
            }
        }

        internal static void Xdotool(string args)
        {
            using (var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false })) p.WaitForExit();
        }

        [Fact]
        public void ShotWritesOnePngAndOneStatisticsLineForEachTime()
        {
            string dir = Path.Combine(Path.GetTempPath(), "jolly_shots_" + Guid.NewGuid().ToString("N"));
            string output = Run("/shot \"" + dir + "\" 160 90 5,25,45.5");
            // The time 45.5 maps to t45_5.png, so the test expects a dot in a time to become an
            // underscore in the file name.
            var pixels = new[] { "t5.png", "t25.png", "t45_5.png" }.Select(f =>
            {
                using (var bmp = new Bitmap(Path.Combine(dir, f)))
                    return Enumerable.Range(0, 90).SelectMany(y => Enumerable.Range(0, 160).Select(x => bmp.GetPixel(x, y).ToArgb())).ToArray();
            }).ToArray();
            // More than 100 distinct colours in each 160x90 image rule out a blank or flat frame,
            // and the next check requires the three times to render differently.
            Assert.All(pixels, p => Assert.True(p.Distinct().Count() > 100));
            Assert.False(pixels[0].SequenceEqual(pixels[1]) || pixels[1].SequenceEqual(pixels[2]) || pixels[0].SequenceEqual(pixels[2]));
            foreach (string t in new[] { "5", "25", "45.5" })
                Assert.Matches(new Regex("^t=" + Regex.Escape(t) + @"  frame [\d.]+ ms \| HDR10: peak channel \d+ nits, 99\.9% luminance \d+ nits, median [\d.]+, mean [\d.]+, >1000 nits [\d.]+% of pixels\r?$", RegexOptions.Multiline), output);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ProbeReportsGlAndInteropAndPresentsHdr10OnlyOnAnHdrDisplay()
        {
            string output = Run("/probe");
            Assert.Matches(@"(?m)^GL \d\.\d.* \| ", output);
            Assert.Contains("interop functions: missing", output);
            Assert.Contains("no display has Windows HDR on -> SDR", output);
            Assert.DoesNotContain("frames presented", output);

            // The same probe with STUB_DISPLAY_HDR=1 must report an HDR display and present 30
            // frames at 256x144.
            output = Run("/probe", "STUB_DISPLAY_HDR=1");
            Assert.Contains(": HDR on, panel peak", output);
            Assert.Matches(@"HDR10 swapchain 256x144 \(BT\.2020 PQ, peak \d+ nits\), readback copy", output);
            Assert.Matches(@"30 HDR10 frames presented OK \([\d.]+ ms each\)", output);
        }

        // Waits up to 20 s for the saver's window to be mapped.
        static bool SaverShown()
        {
            for (int i = 0; i < 100; i++)
            {
                // The name pattern is anchored at both ends, so only a window titled exactly Jolly
                // Christmas counts, and any window id printed means it is visible.
                using (var s = Process.Start(new ProcessStartInfo("xdotool", "search --onlyvisible --name \"^Jolly Christmas$\"") { UseShellExecute = false, RedirectStandardOutput = true }))
                    if (s.StandardOutput.ReadToEnd().Trim().Length > 0) return true;
                Thread.Sleep(200);
            }
            return false;
        }

        static Process StartFullscreen()
        {
            var p = Start("/s");
            Assert.True(SaverShown());
            Thread.Sleep(2000);
            // Later moves are judged against this point: 645,363 is a 5,3 step the saver must
            // survive for 1.5 s, and 700,400 is a 60,40 step that must end it.
            Xdotool("mousemove 640 360");
            Thread.Sleep(500);
            return p;
        }

        [Fact]
        public void FullscreenEndsOnKeyAndLargeMoveButNotSmallMove()
        {
            using (var p = StartFullscreen())
            {
                Xdotool("mousemove 645 363");
                Assert.False(p.WaitForExit(1500));
                Xdotool("key x");
                Assert.True(p.WaitForExit(10000));
                Assert.Equal(0, p.ExitCode);
            }
            using (var p = StartFullscreen())
            {
                Xdotool("mousemove 700 400");
                Assert.True(p.WaitForExit(10000));
                Assert.Equal(0, p.ExitCode);
            }
        }
    
        [Fact]
        public void PreviewRunsInThePaneAndEndsWhenItIsDestroyed()
        {
            var psi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "preview_host"), "8 \"" + Exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var host = Process.Start(psi))
            {
                Assert.True(SaverShown());
                Assert.False(host.HasExited);
                // ReadToEnd returns only once the host closes its output, and by then the host
                // must have reported the saver's exit code as 0.
                string output = host.StandardOutput.ReadToEnd();
                Assert.True(host.WaitForExit(30000));
                Assert.Contains("saver exit code: 0", output);
            }
        }

        [Fact]
        public void PreviewWithoutHandleFails()
        {
            // /p with no window handle after it must exit with code 1.
            Run("/p", exitCode: 1);
        }
    }
}
