/*
 * Runs the built Updater.exe under mono as a separate process against a throwaway game folder and
 * patch tree, then checks the files it leaves behind. The constructor gives each test instance its
 * own tree, laid out so the updater's TEMP-based work folder falls inside it. Start passes the
 * token, restart script, game folder and work-folder name, and Run waits up to a minute. The
 * token, TEMP subfolder and log name are pulled by regex from the updater's source, so the tests
 * follow those values there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Updater.Tests
{
    // Starts the built Updater.exe under mono as the game does; needs a display (xvfb-run -a).
    public class UpdaterTests
    {
        /// <summary>
        /// Static initializers run in textual order, so project must stay above source, which reads
        /// through it.
        /// </summary>
        static readonly string project = FindProject();
        static readonly string source = File.ReadAllText(Path.Combine(project, "src", "Program.cs"));
        // The token Main checks and the folder ApplyPatches reads under TEMP, as Program.cs names them.
        static readonly string token = Regex.Match(source, "args\\[0\\] != \"(\\w+)\"").Groups[1].Value;
        /// <summary>
        /// Matches the source text of a TEMP lookup joined to a literal with a doubled escaped
        /// backslash on each side of a word, and captures that word.
        /// </summary>
        static readonly string tempFolder = Regex.Match(source, "\"TEMP\"\\) \\+ \"\\\\\\\\(\\w+)\\\\\\\\").Groups[1].Value;

        readonly string root, game, work, patch, started, restart;

        public UpdaterTests()
        {
            // A fresh name per instance keeps test trees apart; the work folder's last segment is
            // this name and is passed as the updater's last argument.
            string name = "game-" + Guid.NewGuid().ToString("N");
            root = Path.Combine(Path.GetTempPath(), "updater-" + name);
            game = Path.Combine(root, "game");
            // Mirrors what the updater resolves: TEMP (set to root/temp in Start), then its own
            // folder, then the name argument.
            work = Path.Combine(root, "temp", tempFolder, name);
            patch = Path.Combine(work, "__patch");
            started = Path.Combine(root, "started");
            Directory.CreateDirectory(game);
            Directory.CreateDirectory(patch);
            restart = Path.Combine(root, "restart.sh");
            // The script only touches the started file, so tests read that file's existence as
            // proof the updater launched the game.
            File.WriteAllText(restart, "#!/bin/sh\ntouch '" + started + "'\n");
            // Without the execute bit the updater could not run the script, and started would
            // never appear.
            File.SetUnixFileMode(restart, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        /// <summary>
        /// Walks up from the test binaries until Updater.csproj is found; at the filesystem root
        /// GetDirectoryName returns null and Path.Combine throws.
        /// </summary>
        static string FindProject()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Updater.csproj")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        Process Start(string first)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono");
            // ArgumentList passes each value as its own argument, so paths with spaces need no
            // quoting.
            foreach (string arg in new[] { Path.Combine(project, "bin", "Debug", "net48", "Updater.exe"), first,
                restart, "2147483647", "0", "0", game, Path.GetFileName(work) })
                info.ArgumentList.Add(arg);
            info.Environment["TEMP"] = Path.Combine(root, "temp");
            // Mono's IOMAP setting maps backslash separators and case-insensitive names onto the
            // Linux filesystem for the updater's paths.
            info.Environment["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        void Run()
        {
            // On timeout the assertion fails and the process is disposed without being killed.
            using (Process p = Start(token))
                Assert.True(p.WaitForExit(60000), "the updater did not finish");
        }

        void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// The log lives in the work folder under the name assigned to error_log in the updater's
        /// source.
        /// </summary>
        string Log() => File.ReadAllText(Path.Combine(work, Regex.Match(source, "error_log = \"([^\"]+)\"").Groups[1].Value));

        [Fact]
        public void WrongTokenAppliesNothing()
        {
            Write(Path.Combine(game, "a.txt"), "old text");
            Write(Path.Combine(patch, "001", "a.txt"), "new text");
            using (Process p = Start("not-the-token"))
            {
                // With a wrong token the updater is expected to be still running after six seconds
                // rather than exit, so the test kills it.
                Assert.False(p.WaitForExit(6000));
                p.Kill();
            }
            Assert.Equal("old text", File.ReadAllText(Path.Combine(game, "a.txt")));
            Assert.False(File.Exists(started));
        }

        [Fact]
        public void PlainFilesReplaceTheGamesAndTheLaterFolderWins()
        {
            Write(Path.Combine(game, "a.txt"), "old text");
            Write(Path.Combine(game, "sub", "b.txt"), "old text");
            Write(Path.Combine(patch, "001", "a.txt"), "first folder");
            Write(Path.Combine(patch, "001", "sub", "b.txt"), "first folder, sub");
            Write(Path.Combine(patch, "002", "a.txt"), "second folder");
            Write(Path.Combine(patch, "002", "new", "c.txt"), "second folder, new folder");
            // a.txt is written by 001 and then 002, so 002's text remains; b.txt exists only in
            // 001; c.txt needs a new folder.
            Run();
            Assert.Equal("second folder", File.ReadAllText(Path.Combine(game, "a.txt")));
            Assert.Equal("first folder, sub", File.ReadAllText(Path.Combine(game, "sub", "b.txt")));
            Assert.Equal("second folder, new folder", File.ReadAllText(Path.Combine(game, "new", "c.txt")));
        }

        [Fact]
        public void PdiffWritesItsBlocksAndSetsTheFinalLength()
        {
            File.WriteAllText(Path.Combine(game, "d.bin"), new string('A', 20));
            MemoryStream m = new MemoryStream();
            BinaryWriter w = new BinaryWriter(m);
            // Against 20 A's: block size 4 and final length 14; block 1 fills bytes 4 to 7 with B
            // and block 3 fills bytes 12 to 15 with C, and cutting to 14 leaves AAAABBBBAAAACC.
            w.Write(Encoding.ASCII.GetBytes("PDIFF"));
            w.Write(4);
            w.Write(14);
            w.Write(1);
            w.Write(Encoding.ASCII.GetBytes("BBBB"));
            w.Write(3);
            w.Write(Encoding.ASCII.GetBytes("CCCC"));
            Directory.CreateDirectory(Path.Combine(patch, "001"));
            File.WriteAllBytes(Path.Combine(patch, "001", "d.bin"), m.ToArray());
            Run();
            Assert.Equal("AAAABBBBAAAACC", File.ReadAllText(Path.Combine(game, "d.bin")));
        }

        [Fact]
        public void BdiffRunsTheBundledToolAndDeletesIt()
        {
            string old = string.Join("\n", new string[2000].Select((_, i) => "line " + i));
            string changed = old.Replace("line 1000\n", "a changed line\n");
            File.WriteAllText(Path.Combine(game, "c.txt"), old);
            File.WriteAllText(Path.Combine(root, "new.txt"), changed);
            string patchFile = Path.Combine(patch, "001", "c.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(patchFile));
            Process.Start("xdelta3", new[] { "-e", "-s", Path.Combine(game, "c.txt"), Path.Combine(root, "new.txt"), patchFile }).WaitForExit();
            File.AppendAllText(patchFile, "BDIFF");
            Run();
            Assert.Equal(changed, File.ReadAllText(Path.Combine(game, "c.txt")));
            Assert.Empty(Directory.GetFiles(work, "*.exe"));
            Assert.False(File.Exists(patchFile));
        }

        [Fact]
        public void TheGameIsStartedWhenTheWorkIsDone()
        {
            Run();
            Assert.True(File.Exists(started));
        }

        [Fact]
        public void AFileThatCannotBeAppliedIsLoggedAndTheOthersAreApplied()
        {
            Write(Path.Combine(game, "x.txt"), "old text");
            // The BDIFF ending routes this text to the tool, which rejects it, so x.txt stays old
            // while y.txt is still copied.
            Write(Path.Combine(patch, "001", "x.txt"), "not a diff for x.txtBDIFF");
            Write(Path.Combine(patch, "001", "y.txt"), "applied anyway");
            Run();
            Run();
            Assert.Contains("bc exited", Log());
            Assert.Equal("old text", File.ReadAllText(Path.Combine(game, "x.txt")));
            Assert.Equal("applied anyway", File.ReadAllText(Path.Combine(game, "y.txt")));
        }

        [Fact]
        public void AMissingPatchFolderIsLoggedAndTheUpdaterEnds()
        {
            // Removing the patch folder makes the updater log a DirectoryNotFoundException.
            Directory.Delete(patch);
            Run();
            Assert.Contains("DirectoryNotFoundException", Log());
        }

        [Fact]
        public void DelListDeletesOnlyFilesInsideTheGameFolder()
        {
            string inside = Path.Combine(game, "gone.txt"), outside = Path.Combine(root, "kept.txt");
            Write(inside, "delete me");
            Write(outside, "keep me");
            // The list holds absolute paths, one per line; only the one under the game folder may
            // go, and the list file is removed afterwards.
            Write(Path.Combine(patch, "001", "__del"), inside + "\n" + outside + "\n");
            Run();
            Assert.False(File.Exists(inside));
            Assert.True(File.Exists(outside));
            Assert.False(File.Exists(Path.Combine(patch, "001", "__del")));
        }
    }
}
