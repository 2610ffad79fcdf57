using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Packeis.Tests
{
    /// <summary>
    /// The jobs that end the process: Exit in the main menu, and the crash viewer. Each runs
    /// Packeis.dll as the README's start command does, on an X server of its own, and drives it
    /// with xdotool through that server (keys and clicks). In the Game collection so it does not
    /// run beside the other game tests.
    /// </summary>
    [Collection("Game")]
    public class ProcessJobsTests
    {
        [Fact]
        public void ExitInTheMainMenuSavesTheSettingsAndEndsTheProcess()
        {
            // Mesa's software renderer crashes now and then (SIGSEGV, exit code 139; see the
            // README): only then does the game get a second start.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                using (Child child = new Child(AppContext.BaseDirectory))
                {
                    // Until the main menu is up after the loading, the keys do nothing. Up four
                    // times reaches Singleplayer from any entry, Down three times Exit.
                    for (int i = 0; i < 12 && !child.Game.HasExited; i++)
                    {
                        child.Keys("Escape");
                        Thread.Sleep(1500);
                        child.Keys("Up", "Up", "Up", "Up", "Down", "Down", "Down", "Return");
                        child.Game.WaitForExit(10000);
                    }
                    Assert.True(child.Game.HasExited, "the game did not exit");
                    if (attempt == 0 && child.Game.ExitCode == 139)
                        continue;
                    Assert.Equal(0, child.Game.ExitCode);
                    Assert.Single(Directory.GetFiles(child.Storage, "Settings.xml", SearchOption.AllDirectories));
                    return;
                }
            }
        }

        [Fact]
        public void AMissingAssetOpensTheCrashViewerWhosePagesTurnUntilExit()
        {
            string directory = Directory.CreateTempSubdirectory("packeis-crash").FullName;
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(directory, Path.GetRelativePath(AppContext.BaseDirectory, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            File.Delete(Path.Combine(directory, "Content", "Textures", "CompanyLogo.xnb"));
            for (int attempt = 0; attempt < 2; attempt++)
                using (Child child = new Child(directory))
                {
                    // The first page's default button is Next page; a middle page has Next page,
                    // Previous page and Exit, Previous in the middle; the last page's default is Exit.
                    Match first = child.NextBox();
                    // Now and then the viewer runs on with no window on its X server and shows no
                    // box (seen here 6 times in about 660 starts; cause not found): only then does it
                    // get a second start.
                    if (attempt == 0 && first == null && !child.Game.HasExited)
                        continue;
                    Assert.NotNull(first);
                    child.Tool("xdotool", "windowfocus " + first.Groups[1].Value + " key Return");
                    Match middle = child.NextBox();
                    Assert.NotNull(middle);
                    int width = int.Parse(middle.Groups[2].Value), height = int.Parse(middle.Groups[3].Value);
                    int x = int.Parse(middle.Groups[4].Value), y = int.Parse(middle.Groups[5].Value);
                    child.Tool("xdotool", "mousemove " + (x + width / 2) + " " + (y + height - 26) + " click 1");
                    Match again = child.NextBox();
                    Assert.NotNull(again);
                    Assert.Equal(first.Groups[2].Value + "x" + first.Groups[3].Value, again.Groups[2].Value + "x" + again.Groups[3].Value);

                    int pages = 0;
                    for (Match box = again; box != null; box = child.NextBox(), pages++)
                        child.Tool("xdotool", "windowfocus " + box.Groups[1].Value + " key Return");
                    Assert.True(pages >= 3, pages + " pages");
                    Assert.True(child.Game.WaitForExit(30000), "the viewer did not exit");
                    Assert.Equal(0, child.Game.ExitCode);
                    return;
                }
        }

        /// <summary>
        /// Packeis.dll from a directory, with its own storage, on an Xvfb of its own.
        /// </summary>
        private sealed class Child : IDisposable
        {
            private readonly Process xvfb;
            private readonly string display;
            public readonly string Storage = Directory.CreateTempSubdirectory("packeis-child").FullName;
            public readonly Process Game;

            public Child(string directory)
            {
                xvfb = Start("Xvfb", "-displayfd 1 -screen 0 1280x720x24 -nolisten tcp", true);
                display = ":" + xvfb.StandardOutput.ReadLine().Trim();
                Game = Start("dotnet", Path.Combine(directory, "Packeis.dll"), false);
            }

            private Process Start(string file, string arguments, bool output)
            {
                ProcessStartInfo info = new ProcessStartInfo(file, arguments) { RedirectStandardOutput = output, UseShellExecute = false };
                if (display != null)
                    info.Environment["DISPLAY"] = display;
                info.Environment["PACKEIS_STORAGE"] = Storage;
                return Process.Start(info);
            }

            public string Tool(string file, string arguments)
            {
                using (Process tool = Start(file, arguments, true))
                {
                    string text = tool.StandardOutput.ReadToEnd();
                    tool.WaitForExit();
                    return text;
                }
            }

            /// <summary>
            /// Holds each key for a while, so the game's slow frames see it pressed and released.
            /// </summary>
            public void Keys(params string[] keys)
            {
                Tool("xdotool", string.Join(" ", keys.Select(k => "keydown " + k + " sleep 1.5 keyup " + k + " sleep 1.5")));
            }

            /// <summary>
            /// Waits for a shown crash message box not seen before and marks it: id, width, height, x, y.
            /// Null once the process has ended.
            /// </summary>
            public Match NextBox()
            {
                for (int i = 0; i < 1200 && !Game.HasExited; i++)
                {
                    Match box = Regex.Match(Tool("xwininfo", "-root -tree"), @"(0x[0-9a-f]+) ""Game crashed! :'\(""[^\n]*?(\d+)x(\d+)\+(\d+)\+(\d+)");
                    // A box is listed before it is mapped; a key sent to it then is lost.
                    if (box.Success && Tool("xwininfo", "-id " + box.Groups[1].Value).Contains("IsViewable")
                        && !Tool("xprop", "-id " + box.Groups[1].Value + " PACKEIS_SEEN").Contains("PACKEIS_SEEN("))
                    {
                        Tool("xprop", "-id " + box.Groups[1].Value + " -f PACKEIS_SEEN 8s -set PACKEIS_SEEN 1");
                        return box;
                    }
                    Thread.Sleep(100);
                }
                return null;
            }

            public void Dispose()
            {
                if (!Game.HasExited)
                    Game.Kill(true);
                xvfb.Kill();
                Game.WaitForExit();
                xvfb.WaitForExit();
            }
        }
    }
}
