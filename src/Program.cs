/*
 * Applies queued game patches after the game exits, then relaunches it. Main checks the arguments,
 * waits for the calling process to end, starts a worker thread and runs the progress form. The
 * worker blocks on the wait handle until the form has loaded, then walks each patch folder under
 * TEMP\Crafty\<game name>\__patch in sorted order. Each file is handled as a deletion list, a
 * block patch, a binary diff applied by an extracted tool, or a whole replacement, with progress
 * pushed to MainForm.instance.percent. Errors are appended to a log file, not shown.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Collections.Generic;

namespace Updater
{
    class Program
    {
        /// <summary>
        /// Set by the form's Load handler; ApplyPatches waits on it so MainForm.instance exists
        /// before progress is written.
        /// </summary>
        public static ManualResetEvent wait;

        static string game_dir;
        static string game_name;
        static string returnExecutable;
        static bool forceAdmin;
        /// <summary>
        /// Folder under TEMP\Crafty\&lt;game name&gt; holding one subfolder per patch.
        /// </summary>
        static string tmp_patch_folder = "__patch";
        static string error_log = "crafty_error.txt";
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // Needs exactly seven arguments with the first equal to CraftY: [1] executable to
                // relaunch, [2] process id to wait for, [4] "1" to relaunch elevated, [5] game
                // directory, [6] game name.
                if (args.Length != 7 || args[0] != "CraftY")
                {
                    MessageBox.Show("updater cannot run directly");
                    return;
                }
                returnExecutable = args[1];
                forceAdmin = args[4] == "1";
                game_dir = args[5];
                game_name = args[6];
                try
                {
                    // Waits for the launching process to exit so its files can be replaced;
                    // GetProcessById throws ArgumentException when that process is already gone,
                    // and that is ignored.
                    Process p = Process.GetProcessById(int.Parse(args[2]));
                    p.WaitForExit();
                }
                catch (ArgumentException) { }

                Thread.Sleep(1000);
                wait = new ManualResetEvent (false);
                // Started before the form exists, but it blocks on wait until Load fires.
                Thread worker = new Thread(new ThreadStart(ApplyPatches));
                worker.Start();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                MainForm f = new MainForm();
                Application.Run(f);
            }
            catch (Exception ex)
            {
                string file = Environment.GetEnvironmentVariable("TEMP") + "\\Crafty\\" + game_name + "\\" + error_log;
                File.AppendAllText(file, "UPDATER[" + DateTime.Now.ToString() + "] " + ex + "\n\n");
            }
        }
        private static void ApplyPatches()
        {
            try
            {
                wait.WaitOne();
                // Throws if the __patch folder is missing; the outer catch then logs and exits
                // without relaunching the game.
                string[] patch_dirs = Directory.GetDirectories(Environment.GetEnvironmentVariable("TEMP") + "\\Crafty\\" + game_name + "\\" + tmp_patch_folder);
                // Patches are applied in name order.
                Array.Sort(patch_dirs);
                for (int patch_index = 0; patch_index < patch_dirs.Length; ++patch_index)
                {
                    string patch_folder = patch_dirs[patch_index];
                    // Both totals are per folder, so the bar restarts for each patch.
                    long total_size = 0, finished_size = 0;
                    string[] files = Directory.GetFiles(patch_folder, "*", SearchOption.AllDirectories);
                    foreach (string fileName in files)
                    {
                        try
                        {
                            // Sizes are summed first so percent is finished_size / total_size,
                            // e.g. 250 of 1000 bytes gives 0.25; a file whose size can't be read
                            // counts as zero.
                            total_size += new FileInfo(fileName).Length;
                        }
                        catch { }
                    }
                    foreach (string fileName in files)
                    {
                        FileStream patchStream = null, fs = null;
                        try
                        {
                            FileInfo fileIn = new FileInfo(fileName);

                            // A file named __del directly inside a patch folder (its parent is
                            // __patch) lists paths to delete, one per line; the split handles CRLF
                            // and drops blank lines.
                            if (fileIn.Name == "__del" && fileIn.Directory.Parent.Name == tmp_patch_folder)
                            {
                                StreamReader sr = fileIn.OpenText();
                                string[] toDelete = sr.ReadToEnd().Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                                sr.Close();
                                foreach (string line in toDelete)
                                {
                                    // Only paths that resolve inside the game directory are
                                    // deleted.
                                    if (IsInsideGameDir(line))
                                        File.Delete(line);
                                }
                                finished_size += fileIn.Length;
                                MainForm.instance.percent = (double)finished_size / total_size;
                                fileIn.Delete();
                            }
                            else
                            {
                                patchStream = fileIn.Open(FileMode.Open, FileAccess.ReadWrite);
                                Byte[] magic = new byte[5];
                                // Reads a 5-byte header; "PDIFF" marks a block patch, otherwise a
                                // trailer at the end of the file decides.
                                patchStream.Read(magic, 0, 5);
                                string full_patch_folder = new FileInfo(patch_folder).FullName;
                                // Appends the game directory, patch file, patch folder in relative
                                // and absolute form, and the target path built from each form, for
                                // every non-deletion file.
                                File.AppendAllText(
                                    Environment.GetEnvironmentVariable("TEMP") + "\\Crafty\\" + game_name + "\\" + error_log,
                                    "UPDATER[" + DateTime.Now.ToString() + "] LOG 1:\n" + game_dir + "\n");
                                File.AppendAllText(
                                    Environment.GetEnvironmentVariable("TEMP") + "\\Crafty\\" + game_name + "\\" + error_log,
                                    "UPDATER[" + DateTime.Now.ToString() + "] LOG 2:\n" + fileIn.FullName + "\n");
                                File.AppendAllText(
                                    Environment.GetEnvironmentVariable("TEMP") + "\\Crafty\\" + game_name + "\\" + error_log,
                                    "UPDATER[" + DateTime.Now.ToString() + "] LOG 3:\n" + patch_folder + "\n");
                                File.AppendAllText(
                                    Environment.GetEnvironmentVariable("TEMP") + "\\Crafty\\" + game_name + "\\" + error_log,
                                    "UPDATER[" + DateTime.Now.ToString() + "] LOG 4:\n" + full_patch_folder + "\n");
                                File.AppendAllText(
                                    Environment.GetEnvironmentVariable("TEMP") + "\\Crafty\\" + game_name + "\\" + error_log,
                                    "UPDATER[" + DateTime.Now.ToString() + "] LOG 5:\n" + game_dir + "\\" + fileIn.FullName.Replace(patch_folder, "") + "\n");
                                File.AppendAllText(
                                    Environment.GetEnvironmentVariable("TEMP") + "\\Crafty\\" + game_name + "\\" + error_log,
                                    "UPDATER[" + DateTime.Now.ToString() + "] LOG 6:\n" + game_dir + "\\" + fileIn.FullName.Replace(full_patch_folder, "") + "\n\n");

                                // Target is the patch file path with the absolute patch folder
                                // removed, appended to game_dir; e.g. ...\__patch\001\data\a.bin
                                // maps under game_dir as data\a.bin.
                                FileInfo realfile = new FileInfo(game_dir + "\\" + fileIn.FullName.Replace(full_patch_folder, ""));


                                string m = Encoding.UTF8.GetString(magic);
                                if (m.Equals("PDIFF"))
                                {
                                    fs = realfile.OpenWrite();
                                    // After the magic come two little-endian 32-bit ints: the
                                    // block size, then the final file length.
                                    int skip_len = patchStream.ReadByte() | (patchStream.ReadByte() << 8) | (patchStream.ReadByte() << 16) | (patchStream.ReadByte() << 24);
                                    int fileLen = patchStream.ReadByte() | (patchStream.ReadByte() << 8) | (patchStream.ReadByte() << 16) | (patchStream.ReadByte() << 24);
                                    magic = new byte[skip_len];
                                    while (patchStream.Position < patchStream.Length)
                                    {
                                        // Each record is a 32-bit block index followed by up to
                                        // one block of data, written at index * block size; with
                                        // 4096-byte blocks, index 3 lands at offset 12288. A short
                                        // final read writes only the bytes read.
                                        int skip = patchStream.ReadByte() | (patchStream.ReadByte() << 8) | (patchStream.ReadByte() << 16) | (patchStream.ReadByte() << 24);
                                        int read = patchStream.Read(magic, 0, skip_len);
                                        fs.Position = ((long)skip) * skip_len;
                                        fs.Write(magic, 0, read);
                                    }
                                    finished_size += fileIn.Length;
                                    MainForm.instance.percent = (double)finished_size / total_size;
                                    patchStream.Close();
                                    // Truncates or extends the target to the recorded length after
                                    // all blocks are written.
                                    fs.SetLength(fileLen);
                                    fs.Close();
                                    fileIn.Delete();
                                }
                                else
                                {
                                    // Reads the last five bytes, or fewer for a shorter file,
                                    // looking for a BDIFF trailer.
                                    patchStream.Seek(-Math.Min(5, patchStream.Length), SeekOrigin.End);
                                    patchStream.Read(magic, 0, 5);
                                    m = Encoding.UTF8.GetString(magic);
                                    if (m.Equals("BDIFF"))
                                    {
                                        // The trailer is stripped before the tool reads the patch,
                                        // so it is appended back if the tool fails.
                                        patchStream.SetLength(patchStream.Length - 5);
                                        patchStream.Close();
                                        // The tool is extracted once per run from the embedded
                                        // resource "bc" to a uniquely named exe, reused for later
                                        // files and deleted after all patches.
                                        if (bcdiff_path == null)
                                        {
                                            bcdiff_path = Environment.GetEnvironmentVariable("TEMP") + "\\Crafty\\" + game_name + "\\" + Guid.NewGuid() + ".exe";
                                            Directory.CreateDirectory(new FileInfo(bcdiff_path).DirectoryName);
                                            FileStream outputStream = File.OpenWrite(bcdiff_path);
                                            Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("bc");
                                            Program.CopyTo(resource, outputStream);
                                            outputStream.Close();
                                            resource.Close();
                                        }
                                        ProcessStartInfo processInfo = new ProcessStartInfo();
                                        // Arguments: -d -s, the current file, the patch and an
                                        // output path with an _out suffix.
                                        processInfo.Arguments = "-d -s \"" + realfile.FullName + "\" \"" + fileIn.FullName + "\" \"" + realfile.FullName + "_out\"";
                                        processInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                        processInfo.WorkingDirectory = Environment.CurrentDirectory;
                                        processInfo.UseShellExecute = false;
                                        processInfo.RedirectStandardError = true;

                                        processInfo.FileName = bcdiff_path;
                                        var process = Process.Start(processInfo);
                                        // Standard error is read to the end before waiting, and
                                        // its text goes into the exception on a nonzero exit code.
                                        string bc_error = process.StandardError.ReadToEnd();
                                        process.WaitForExit();
                                        if (process.ExitCode != 0)
                                        {
                                            // Restores the trailer so the file is still seen as a
                                            // binary diff; the exception is logged by the per-file
                                            // catch and the loop continues.
                                            File.AppendAllText(fileIn.FullName, "BDIFF");
                                            throw new Exception("bc exited with code " + process.ExitCode + ": " + bc_error);
                                        }
                                        realfile.Delete();
                                        File.Move(realfile.FullName + "_out", realfile.FullName);

                                        finished_size += fileIn.Length;
                                        MainForm.instance.percent = (double)finished_size / total_size;
                                        fileIn.Delete();
                                    }
                                    else
                                    {
                                        // Any other file is a whole replacement: the old file is
                                        // deleted, the loop spins until the deletion shows,
                                        // missing directories are created and the patch file is
                                        // moved into place.
                                        patchStream.Close();
                                        realfile.Delete();
                                        while (realfile.Exists)
                                            realfile.Refresh();
                                        realfile.Directory.Create();
                                        fileIn.MoveTo(realfile.FullName);


                                        finished_size += fileIn.Length;
                                        MainForm.instance.percent = (double)finished_size / total_size;
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Streams are closed so the patch file is not left open; the error is
                            // logged and the next file is tried.
                            if (patchStream != null) patchStream.Close();
                            if (fs != null) fs.Close();
                            File.AppendAllText(
                                Environment.GetEnvironmentVariable("TEMP") + "\\Crafty\\" + game_name + "\\" + error_log,
                                "UPDATER[" + DateTime.Now.ToString() + "] " + e + "\n\n");
                        }
                    }
                }
                // After all folders the extracted tool is removed and the game relaunched, through
                // the runas verb when elevation was asked for.
                Thread.Sleep(1000);
                if (bcdiff_path != null) {
                    File.Delete(bcdiff_path);
                }
                ProcessStartInfo gameStartInfo = new ProcessStartInfo (returnExecutable);
                if (forceAdmin) {
                    gameStartInfo.Verb = "runas";
                }
                Process.Start(gameStartInfo);
                // Ends the form's message loop from the worker thread, which closes the updater.
                Application.Exit();
            }
            catch (Exception e)
            {
                File.AppendAllText(
                    Environment.GetEnvironmentVariable("TEMP") + "\\Crafty\\" + game_name + "\\" + error_log,
                    "UPDATER[" + DateTime.Now.ToString() + "] " + e + "\n\n");
                Application.Exit();
            }
        }
        static string bcdiff_path = null;

        private static bool IsInsideGameDir(string path)
        {
            // Makes the game directory (current directory if empty) absolute with one trailing
            // separator, so a sibling like C:\Game2 doesn't match C:\Game; case is ignored.
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(game_dir) ? "." : game_dir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        private static void CopyTo(Stream input, Stream output)
        {
            byte[] buffer = new byte[16 * 1024];
            int len;
            while ((len = input.Read(buffer, 0, buffer.Length)) > 0)
                output.Write(buffer, 0, len);
        }
    }
}
