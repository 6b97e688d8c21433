/*
 * A Windows Forms installer that shows a small status window and does all of its work on a
 * background thread. When it runs from a folder without node_modules, it unpacks a gzip resource
 * of length-prefixed files into a per-user folder. It then makes sure a Node.js runtime exists,
 * downloading and unpacking the official Windows zip if needed, and runs npm install when
 * playwright-core is missing. Last, it starts a helper executable from the install folder. Status
 * text reaches the UI through BeginInvoke, and the form closes itself whether the steps succeed or
 * fail.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Net;

namespace RalvaVo
{
    /// <summary>
    /// A fixed-size dialog whose only job is to host the install steps and report their progress.
    /// </summary>
    public class SetupForm : Form
    {
        /// <summary>
        /// The only control changed after construction; UpdateStatus writes to it from the worker
        /// thread.
        /// </summary>
        private Label statusLabel;
        private ProgressBar progressBar;

        public SetupForm()
        {
            this.Text = "Cài đặt MelvoDex Video Studio (Bản chạy độc lập trên máy bạn)";
            Size = new Size(500, 210);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            BackColor = System.Drawing.Color.FromArgb(13, 19, 34);
            ForeColor = System.Drawing.Color.White;

            Label titleLabel = new Label();
            titleLabel.Text = "🎬 MELVODEX VIDEO STUDIO — TRÌNH CÀI ĐẶT TỰ ĐỘNG";
            titleLabel.Font = new System.Drawing.Font("Segoe UI", 11, System.Drawing.FontStyle.Bold);
            titleLabel.ForeColor = System.Drawing.Color.FromArgb(110, 231, 183);
            titleLabel.AutoSize = false;
            titleLabel.Bounds = new Rectangle(22, 20, 445, 28);
            Controls.Add(titleLabel);

            statusLabel = new Label();
            statusLabel.Text = "Đang giải nén bộ nhân ứng dụng vào máy tính của bạn...";
            statusLabel.Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Regular);
            statusLabel.ForeColor = System.Drawing.Color.FromArgb(226, 232, 240);
            statusLabel.AutoSize = false;
            statusLabel.UseMnemonic = false;
            statusLabel.Bounds = new Rectangle(22, 56, 445, 42);
            Controls.Add(statusLabel);

            progressBar = new ProgressBar();
            // Marquee style because the installer never knows a percentage; the bar only shows
            // that work is ongoing.
            progressBar.Style = ProgressBarStyle.Marquee;
            progressBar.MarqueeAnimationSpeed = 25;
            progressBar.Bounds = new Rectangle(22, 110, 440, 24);
            Controls.Add(progressBar);

            // The work starts on Shown rather than in the constructor, so the window is already
            // visible before the worker begins posting status updates to it.
            this.Shown += new EventHandler(OnFormShown);
        }

        /// <summary>
        /// Can be called from any thread: off the UI thread it re-posts itself through BeginInvoke
        /// and returns without waiting, so the worker is never blocked by the UI.
        /// </summary>
        private void UpdateStatus(string text)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action<string>(UpdateStatus), text);
            }
            else
            {
                statusLabel.Text = text;
            }
        }

        /// <summary>
        /// Creates the install folder and its uploads and videos subfolders. It then writes out
        /// every file packed into the embedded resource, keeping each stored relative path.
        /// </summary>
        private void ExtractEmbeddedFiles(string targetDir)
        {
            Directory.CreateDirectory(targetDir);
            Directory.CreateDirectory(Path.Combine(targetDir, "uploads"));
            Directory.CreateDirectory(Path.Combine(targetDir, "videos"));

            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            using (Stream resStream = asm.GetManifestResourceStream("MelvoDex.payload.bin"))
            {
                // With no such resource, only the three empty folders are created.
                if (resStream == null) return;

                using (GZipStream gzip = new GZipStream(resStream, CompressionMode.Decompress))
                using (BinaryReader br = new BinaryReader(gzip))
                {
                    // Each record is an Int32 path length, an Int32 file length, the UTF-8 path
                    // bytes, then the file bytes; a path "a.txt" with 3 bytes of content takes
                    // 4+4+5+3 = 16 bytes.
                    while (true)
                    {
                        byte[] lenBuf = br.ReadBytes(4);
                        // Reaching the end of the decompressed stream, with fewer than 4 bytes
                        // left, ends the loop; this is the only exit.
                        if (lenBuf == null || lenBuf.Length < 4) break;
                        int pathLen = BitConverter.ToInt32(lenBuf, 0);
                        int fileLen = br.ReadInt32();

                        byte[] pathBuf = br.ReadBytes(pathLen);
                        string relPath = System.Text.Encoding.UTF8.GetString(pathBuf);

                        byte[] fileBuf = br.ReadBytes(fileLen);
                        string destFile = Path.Combine(targetDir, relPath);

                        // A failed write drops only that file; the remaining records are still
                        // read, because the stream position has already moved past this file's
                        // bytes.
                        try
                        {
                            string destDir = Path.GetDirectoryName(destFile);
                            if (!string.IsNullOrEmpty(destDir)) Directory.CreateDirectory(destDir);
                            File.WriteAllBytes(destFile, fileBuf);
                        }
                        catch
                        {
                            // Skip files that are locked or cannot be written
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Two stages, each of which may be skipped: get a Node.js runtime into targetDir\nodejs,
        /// then install npm packages. A failure in either stage is rethrown with a localized
        /// message, so the form can show it.
        /// </summary>
        private void EnsureNodeAndPackages(string targetDir)
        {
            string nodePath = Path.Combine(targetDir, "nodejs", "node.exe");
            string extractedNodePath = Path.Combine(targetDir, "node-v20.18.3-win-x64", "node.exe");
            string systemNodePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "node.exe");

            // Any of three locations counts, including a system-wide install under Program Files,
            // so the download runs only when none of them has node.exe.
            bool nodeExists = File.Exists(nodePath) || File.Exists(extractedNodePath) || File.Exists(systemNodePath);

            if (!nodeExists)
            {
                UpdateStatus("⚡ Lần đầu khởi tạo: Đang tải siêu tốc bộ nhân Node.js (~5-10 giây)...");

                try
                {
                    // Applies to the WebClient fallback; curl gets its TLS and https-only settings
                    // from its own arguments.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    string nodeUrl = "https://nodejs.org/dist/v20.18.3/node-v20.18.3-win-x64.zip";
                    string nodeZip = Path.Combine(targetDir, "node_portable.zip");

                    // Removes a leftover zip from an earlier run, so the size checks below judge
                    // only this download.
                    try { if (File.Exists(nodeZip)) File.Delete(nodeZip); } catch { }

                    // Download with curl.exe, waiting up to 90 seconds
                    string curlPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "curl.exe");
                    if (File.Exists(curlPath))
                    {
                        // -L follows redirects, -s silences output, --retry 2 retries transient
                        // failures, and -o writes the file straight to nodeZip.
                        ProcessStartInfo cPsi = new ProcessStartInfo(curlPath, "-L -s --proto =https --tlsv1.2 --retry 2 -o \"" + nodeZip + "\" \"" + nodeUrl + "\"");
                        cPsi.WorkingDirectory = targetDir;
                        cPsi.CreateNoWindow = true;
                        cPsi.UseShellExecute = false;
                        cPsi.WindowStyle = ProcessWindowStyle.Hidden;
                        using (Process cProc = Process.Start(cPsi))
                        {
                            // After 90 seconds curl is killed and its partial file deleted, which
                            // leads the next check to fall back to WebClient.
                            if (!cProc.WaitForExit(90000)) { cProc.Kill(); cProc.WaitForExit(); File.Delete(nodeZip); }
                        }
                    }

                    // Fall back to WebClient if the download is missing or incomplete
                    if (!File.Exists(nodeZip) || new FileInfo(nodeZip).Length < 10000000)
                    {
                        // Runs when curl is absent, timed out, or left a file of 10,000,000 bytes
                        // or less. Errors from this call propagate to the outer catch.
                        using (WebClient wc = new WebClient())
                        {
                            wc.DownloadFile(nodeUrl, nodeZip);
                        }
                    }

                    // Extraction runs only for a zip larger than 10,000,000 bytes; otherwise the
                    // nodePath check below fails and reports the missing runtime.
                    if (File.Exists(nodeZip) && new FileInfo(nodeZip).Length > 10000000)
                    {
                        UpdateStatus("📦 Đang giải nén bộ nhân Node.js vào máy tính...");
                        string extractedDir = Path.Combine(targetDir, "node-v20.18.3-win-x64");
                        string finalDir = Path.Combine(targetDir, "nodejs");

                        // ExtractToDirectory throws when a file it would write already exists, so
                        // a stale folder from an earlier attempt is cleared first.
                        try { if (Directory.Exists(extractedDir)) Directory.Delete(extractedDir, true); } catch { }

                        try
                        {
                            // The archive holds one top-level folder, so this creates
                            // targetDir\node-v20.18.3-win-x64, which is renamed below.
                            ZipFile.ExtractToDirectory(nodeZip, targetDir);
                        }
                        catch
                        {
                            // Fall back to tar.exe if ZipFile fails
                            string tarPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "tar.exe");
                            if (File.Exists(tarPath))
                            {
                                // tar.exe can read zip archives; it is given up to 60 seconds, and
                                // its result is judged only by the directory checks that follow.
                                ProcessStartInfo pPsi = new ProcessStartInfo(tarPath, "-xf \"" + nodeZip + "\" -C \"" + targetDir + "\"");
                                pPsi.CreateNoWindow = true;
                                pPsi.UseShellExecute = false;
                                pPsi.WindowStyle = ProcessWindowStyle.Hidden;
                                using (Process pProc = Process.Start(pPsi)) pProc.WaitForExit(60000);
                            }
                        }

                        try
                        {
                            if (Directory.Exists(extractedDir))
                            {
                                // An existing nodejs folder without node.exe is treated as broken
                                // and removed, so that the Move can take its name.
                                if (Directory.Exists(finalDir) && !File.Exists(nodePath)) Directory.Delete(finalDir, true);
                                if (!Directory.Exists(finalDir)) Directory.Move(extractedDir, finalDir);
                            }
                        }
                        catch { }

                        try { File.Delete(nodeZip); } catch { }
                    }
                    // This is the real success test for the whole download path: whatever happened
                    // above, node.exe must now sit under targetDir\nodejs.
                    if (!File.Exists(nodePath)) throw new FileNotFoundException(nodePath);
                }
                catch (Exception ex)
                {
                    throw new Exception("Không tải hoặc giải nén được bộ nhân Node.js: " + ex.Message, ex);
                }
            }

            // The presence of the playwright-core folder is taken as a sign that packages are
            // already installed.
            string pkgPath = Path.Combine(targetDir, "node_modules", "playwright-core");
            string npmPath = Path.Combine(targetDir, "nodejs", "npm.cmd");
            
            if (!File.Exists(npmPath))
            {
                npmPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "npm.cmd");
            }

            // If no npm.cmd is found in either location, the package step is skipped silently.
            if (!Directory.Exists(pkgPath) && File.Exists(npmPath))
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = npmPath;
                    // Installs only production dependencies and skips the audit and funding
                    // messages, to keep the run shorter and quieter.
                    psi.Arguments = "install --omit=dev --no-audit --no-fund";
                    psi.WorkingDirectory = targetDir;
                    psi.CreateNoWindow = true;
                    psi.UseShellExecute = false;
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    using (Process npmProc = Process.Start(psi))
                    {
                        // Waits with no timeout; a non-zero exit code becomes an exception and
                        // reaches the user through the form's error box.
                        npmProc.WaitForExit();
                        if (npmProc.ExitCode != 0) throw new Exception("npm install: exit code " + npmProc.ExitCode);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Không cài đặt được các gói của ứng dụng: " + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Starts one worker thread for the whole install sequence. Marking it as a background
        /// thread means it cannot keep the process alive once the form has closed.
        /// </summary>
        private void OnFormShown(object sender, EventArgs e)
        {
            Thread worker = new Thread(delegate()
            {
                try
                {
                    string exeDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(new char[] { '\\', '/' });
                    string installDir;

                    // A node_modules folder beside the executable marks the executable's own
                    // folder as a ready install; otherwise files go to
                    // LocalApplicationData\MelvoDex-Studio.
                    if (Directory.Exists(Path.Combine(exeDir, "node_modules")))
                    {
                        installDir = exeDir;
                    }
                    else
                    {
                        installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelvoDex-Studio");
                    }

                    UpdateStatus("📦 Đang cài đặt bộ nhân MelvoDex Video Studio vào máy tính...");
                    // Extraction is skipped when installing in place, because the files are
                    // already present next to the executable.
                    if (installDir != exeDir)
                    {
                        ExtractEmbeddedFiles(installDir);
                    }

                    EnsureNodeAndPackages(installDir);

                    UpdateStatus("🚀 Đang tạo biểu tượng App ngoài Màn hình chính (Desktop) & khởi động...");
                    string registerPath = Path.Combine(installDir, "Cai-Dat-App-Desktop.exe");
                    if (File.Exists(registerPath))
                    {
                        ProcessStartInfo psiReg = new ProcessStartInfo(registerPath);
                        psiReg.WorkingDirectory = installDir;
                        psiReg.UseShellExecute = true;
                        // Waits at most 5 seconds, so a long-running helper does not hold the
                        // installer window open.
                        using (Process pReg = Process.Start(psiReg)) pReg.WaitForExit(5000);
                    }
                }
                catch (Exception ex)
                {
                    // Invoke blocks until the message box is dismissed, so the error stays on
                    // screen before the close below runs.
                    this.Invoke(new Action(delegate { MessageBox.Show(this, ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }));
                }
                // Runs after success and after failure alike, so the window always closes and
                // Application.Run returns.
                this.BeginInvoke(new Action(delegate { this.Close(); }));
            });
            worker.IsBackground = true;
            worker.Start();
        }
    }

    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The process ends when the form closes, which the worker triggers once it has
            // finished.
            Application.Run(new SetupForm());
        }
    }
}
