/*
 * Embeds a packed runtime, unpacks and hash-checks it, stores the user's sign-in details under
 * per-user protection, and keeps two Node worker processes running. With no arguments it shows a
 * setup window. The window saves the details, starts or wakes a background supervisor, and then
 * watches the workers' log files for a success or failure marker. The supervisor (--supervise) and
 * the setup window share per-user named events and the log files: a restart event makes the
 * supervisor reload the details and relaunch both workers, and a stop event (--shutdown) ends it.
 * A separate --raw-print mode sends a file's bytes unchanged to a named printer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Net.Mail;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Valnoro.Windows
{
    internal static class Agent
    {
        /// <summary>
        /// Unicode level-1 document descriptor for StartDocPrinter; RawPrint sets only the name and
        /// the RAW data type and leaves the output file null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DOC_INFO_1 { public string pDocName; public string pOutputFile; public string pDataType; }

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr handle);
        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int StartDocPrinter(IntPtr handle, int level, ref DOC_INFO_1 info);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr handle);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr handle);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr handle);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, out int written);

        /// <summary>
        /// The current user's SID with dashes turned into underscores, so "S-1-5-21-…" becomes
        /// "S_1_5_21_…". Every per-user mutex and event name is built from it.
        /// </summary>
        private static string Sid { get { return WindowsIdentity.GetCurrent().User.Value.Replace('-', '_'); } }
        /// <summary>
        /// The Local\ prefix scopes these events to the current logon session. Setup and supervisor
        /// must build identical names to reach each other.
        /// </summary>
        private static string RestartName { get { return @"Local\Valnoro.Restart." + Sid; } }
        private static string StopName { get { return @"Local\Valnoro.Stop." + Sid; } }
        /// <summary>
        /// Setting VALNORO_DATA_DIR moves every folder below, including runtimes, state and logs.
        /// </summary>
        private static readonly string Root = Environment.GetEnvironmentVariable("VALNORO_DATA_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valnoro");
        private static readonly string State = Path.Combine(Root, "state");
        private static readonly string Logs = Path.Combine(Root, "logs");
        /// <summary>
        /// Extra entropy for DPAPI. Load must pass the same bytes as save, or Unprotect fails.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Valnoro.Credentials.v1");

        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                // Only the first argument picks a mode. RawPrint validates the rest itself, and
                // the other modes ignore extra arguments.
                if (args.Length > 0 && args[0] == "--raw-print") return RawPrint(args);
                if (args.Length > 0 && args[0] == "--supervise") { Supervise(); return 0; }
                // Sets the stop event if a supervisor exists. With no supervisor running, Signal
                // swallows the open failure and the exit code is still 0.
                if (args.Length > 0 && args[0] == "--shutdown") { Signal(StopName); return 0; }
                if (args.Length > 0 && args[0] == "--self-test") return SelfTest();

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Blocks until the setup window closes, and returns 0 whether setup succeeded or
                // not.
                Configure();
                return 0;
            }
            catch (Exception ex)
            {
                // Any failure in any mode can also be written in full to the file named by this
                // variable, if it is set. Failure to write that file is ignored.
                string log = Environment.GetEnvironmentVariable("VALNORO_ERROR_LOG");
                if (!string.IsNullOrWhiteSpace(log)) { try { File.WriteAllText(log, ex.ToString(), Encoding.UTF8); } catch { } }
                // With no arguments the user is in the GUI, so a dialog is shown. Command-line
                // modes report to stderr instead, and every failure exits with 1.
                if (args.Length == 0) MessageBox.Show(ex.Message, "Valnoro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                else Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Used as a command-line check: unpacks or reuses the runtime (which also runs the
        /// manifest check), then confirms the five files the workers need are present. Prints
        /// SELF_TEST_OK and returns 0 on success.
        /// </summary>
        private static int SelfTest()
        {
            Directory.CreateDirectory(State);
            string runtime = EnsureRuntime();
            string[] required = new[] { @"node\node.exe", @"print-worker\index.js", @"wa-worker\index.js", "config.js", "manifest.sha256" };
            if (required.Any(x => !File.Exists(Path.Combine(runtime, x)))) throw new Exception("Payload öz testi eksik dosya buldu.");
            Console.WriteLine("SELF_TEST_OK");
            return 0;
        }

        /// <summary>
        /// Returns a folder holding the embedded zip's contents, named after its hash, so each
        /// distinct payload gets its own folder. A payload already unpacked is reused after its
        /// manifest is checked again.
        /// </summary>
        private static string EnsureRuntime()
        {
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(State);
            Directory.CreateDirectory(Logs);
            byte[] bytes;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Valnoro.Payload.zip"))
            {
                // The zip is embedded in this executable as a manifest resource. Without it
                // nothing can start.
                if (stream == null) throw new Exception("Kurulum paketi eksik.");
                using (MemoryStream memory = new MemoryStream()) { stream.CopyTo(memory); bytes = memory.ToArray(); }
            }
            string version;
            // The version is the first 20 characters of the SHA-256 hex digest, lowercased. For a
            // 64-character digest starting "9F86D0818884C7D659A2…", the folder is
            // "9f86d0818884c7d659a2".
            using (SHA256 sha = SHA256.Create()) version = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").Substring(0, 20).ToLowerInvariant();
            string runtimes = Path.Combine(Root, "runtime");
            string target = Path.Combine(runtimes, version);
            if (Directory.Exists(target)) { VerifyManifest(target); return target; }

            Directory.CreateDirectory(runtimes);
            // Extraction goes into a uniquely named staging folder and is moved into place only
            // after the manifest checks pass. A crash or failed check therefore never leaves a
            // half-filled versioned folder, and the existing-folder check above trusts a folder
            // only after checking it again.
            string staging = Path.Combine(runtimes, ".stage-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try
            {
                using (ZipArchive archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
                {
                    // The trailing separator makes the prefix test below match only paths inside
                    // the staging folder, not a sibling such as ".stage-xyz2".
                    string full = Path.GetFullPath(staging + Path.DirectorySeparatorChar);
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                        // Skips a root entry that names the archive folder itself.
                        if (relative == "." || relative == "." + Path.DirectorySeparatorChar) continue;
                        string destination = Path.GetFullPath(Path.Combine(staging, relative));
                        // Rejects any entry whose resolved path lands outside the staging folder,
                        // for example "..\x.dll". Throwing here also triggers the finally cleanup.
                        if (!destination.StartsWith(full, StringComparison.OrdinalIgnoreCase)) throw new Exception("Paket yolu güvenli değil.");
                        // An entry with an empty file name is a directory entry, such as "node/".
                        // It is created rather than extracted.
                        if (string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(destination);
                        else
                        {
                            // Parent folders are created first because entries may arrive in any
                            // order.
                            Directory.CreateDirectory(Path.GetDirectoryName(destination));
                            entry.ExtractToFile(destination, true);
                        }
                    }
                }
                VerifyManifest(staging);
                // If another process created the target between the existing-folder check above
                // and this move, the move throws. The finally block still removes the staging folder.
                Directory.Move(staging, target);
            }
            finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
            return target;
        }

        /// <summary>
        /// Checks each listed file against its SHA-256 hash, in the usual "hash, two spaces, path"
        /// format. Files not in the list are not checked.
        /// </summary>
        private static void VerifyManifest(string folder)
        {
            string manifest = Path.Combine(folder, "manifest.sha256");
            if (!File.Exists(manifest)) throw new Exception("Paket bütünlük listesi eksik.");
            foreach (string line in File.ReadAllLines(manifest, Encoding.UTF8))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // The first double space must sit exactly at index 64, the length of a hex SHA-256
                // digest. A single-space separator or a short hash fails here.
                int separator = line.IndexOf("  ", StringComparison.Ordinal);
                if (separator != 64) throw new Exception("Paket bütünlük listesi bozuk.");
                // For "…64 hex…  node/node.exe", the relative path is node\node.exe.
                string relative = line.Substring(separator + 2).Replace('/', Path.DirectorySeparatorChar);
                string path = Path.GetFullPath(Path.Combine(folder, relative));
                // A listed path escaping the folder is treated the same as a missing file.
                if (!path.StartsWith(Path.GetFullPath(folder + Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) throw new Exception("Paket dosyası eksik: " + relative);
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(path))
                {
                    string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    // Case-insensitive, so upper- or lowercase digests in the list both match.
                    if (!string.Equals(actual, line.Substring(0, 64), StringComparison.OrdinalIgnoreCase)) throw new Exception("Paket dosyası değişmiş: " + relative);
                }
            }
        }

        private static string CredentialPath { get { return Path.Combine(State, "credentials.bin"); } }

        /// <summary>
        /// The record is a 4-byte length and the UTF-8 bytes of the email, then the same for the
        /// password. DPAPI with CurrentUser scope encrypts it, so only this Windows user can
        /// decrypt it.
        /// </summary>
        private static void SaveCredentials(string email, string password)
        {
            Directory.CreateDirectory(State);
            byte[] emailBytes = Encoding.UTF8.GetBytes(email), passwordBytes = Encoding.UTF8.GetBytes(password);
            byte[] combined;
            using (MemoryStream memory = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(memory, Encoding.UTF8))
            {
                writer.Write(emailBytes.Length); writer.Write(emailBytes); writer.Write(passwordBytes.Length); writer.Write(passwordBytes); writer.Flush();
                combined = memory.ToArray();
            }
            File.WriteAllBytes(CredentialPath, ProtectedData.Protect(combined, Entropy, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Returns null when nothing has been saved yet, which the supervisor takes as "wait for
        /// setup". Corrupted or foreign data throws instead.
        /// </summary>
        private static Tuple<string, string> LoadCredentials()
        {
            if (!File.Exists(CredentialPath)) return null;
            byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(CredentialPath), Entropy, DataProtectionScope.CurrentUser);
            using (BinaryReader reader = new BinaryReader(new MemoryStream(raw), Encoding.UTF8))
            {
                // Lengths outside 1–4096 for the email and 1–65536 for the password are treated as
                // corruption, so an empty email or password cannot be loaded.
                int emailLength = reader.ReadInt32(); if (emailLength < 1 || emailLength > 4096) throw new Exception("Hesap bilgisi bozuk.");
                string email = Encoding.UTF8.GetString(reader.ReadBytes(emailLength));
                int passwordLength = reader.ReadInt32(); if (passwordLength < 1 || passwordLength > 65536) throw new Exception("Hesap bilgisi bozuk.");
                string password = Encoding.UTF8.GetString(reader.ReadBytes(passwordLength));
                return Tuple.Create(email, password);
            }
        }

        /// <summary>
        /// Runs the worker's index.js under the bundled node.exe, with the worker folder as the
        /// working directory. The process gets the credentials and data paths through environment
        /// variables and has its output streamed into the worker's log file.
        /// </summary>
        private static Process StartWorker(string runtime, string worker, Tuple<string, string> credentials)
        {
            string log = Path.Combine(Logs, worker + ".log");
            // Quote guards the script path against spaces.
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(runtime, "node", "node.exe"), Quote(Path.Combine(runtime, worker, "index.js")));
            info.WorkingDirectory = Path.Combine(runtime, worker);
            info.UseShellExecute = false; info.CreateNoWindow = true; info.WindowStyle = ProcessWindowStyle.Hidden;
            info.RedirectStandardOutput = true; info.RedirectStandardError = true;
            info.StandardOutputEncoding = Encoding.UTF8; info.StandardErrorEncoding = Encoding.UTF8;
            info.EnvironmentVariables["VALNORO_EPOSTA"] = credentials.Item1;
            info.EnvironmentVariables["VALNORO_SIFRE"] = credentials.Item2;
            info.EnvironmentVariables["DRARERA_EXE"] = Assembly.GetExecutingAssembly().Location;
            info.EnvironmentVariables["VALNORO_WA_OTURUM"] = Path.Combine(State, "wa-oturum");
            if (worker == "print-worker")
            {
                string browser = FindBrowser();
                // Only the print worker gets a browser path, and only when one was found.
                // Otherwise the variable is left unset.
                if (!string.IsNullOrWhiteSpace(browser)) info.EnvironmentVariables["CHROME_YOLU"] = browser;
            }
            Process process = new Process { StartInfo = info, EnableRaisingEvents = true };
            // Both stdout and stderr go to the same file. These lines are what WaitHealthy later
            // scans for its markers.
            process.OutputDataReceived += (s, e) => AppendLog(log, e.Data);
            process.ErrorDataReceived += (s, e) => AppendLog(log, e.Data);
            process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
            return process;
        }

        /// <summary>
        /// Looks up browser paths in the App Paths registry key: per-user first, then machine-wide,
        /// trying chrome, msedge and chromium in that order within each. The first registered path
        /// that exists on disk wins, and "" means none was found.
        /// </summary>
        private static string FindBrowser()
        {
            string[] executables = new[] { "chrome.exe", "msedge.exe", "chromium.exe" };
            RegistryKey[] roots = new[] { Registry.CurrentUser, Registry.LocalMachine };
            foreach (RegistryKey root in roots)
            {
                foreach (string executable in executables)
                {
                    try
                    {
                        using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + executable))
                        {
                            // The key's default (unnamed) value holds the executable path.
                            string path = key == null ? "" : Convert.ToString(key.GetValue(""));
                            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) return path;
                        }
                    }
                    catch { }
                }
            }
            return "";
        }

        private static void AppendLog(string path, string line)
        {
            // A null line marks the end of a redirected stream and is not logged.
            if (line == null) return;
            // Events from the two streams of both workers arrive on pool threads. Locking on the
            // shared Logs string serializes the appends, and the "s" format gives sortable
            // timestamps.
            try { lock (Logs) File.AppendAllText(path, DateTime.Now.ToString("s") + " " + line + Environment.NewLine, Encoding.UTF8); }
            catch { }
        }

        /// <summary>
        /// Runs one supervisor per user. It restarts both workers whenever either exits or the
        /// restart event fires, and returns when the stop event is set.
        /// </summary>
        private static void Supervise()
        {
            bool created;
            using (Mutex instance = new Mutex(true, @"Local\DrareRa." + Sid, out created))
            {
                // Another supervisor already holds the mutex, so this process exits at once.
                if (!created) return;
                // Auto-reset, so one Set causes exactly one restart. The stop event is
                // manual-reset, so it stays set and every WaitOne(0) check below sees it.
                using (EventWaitHandle restart = new EventWaitHandle(false, EventResetMode.AutoReset, RestartName))
                using (EventWaitHandle stop = new EventWaitHandle(false, EventResetMode.ManualReset, StopName))
                {
                    while (!stop.WaitOne(0))
                    {
                        Tuple<string, string> credentials = LoadCredentials();
                        // With no saved details, it waits up to 30 s. WaitAny index 1 means stop
                        // was signalled. A restart or a timeout retries the load.
                        if (credentials == null) { if (WaitHandle.WaitAny(new WaitHandle[] { restart, stop }, 30000) == 1) return; continue; }
                        string runtime = EnsureRuntime();
                        Process print = null, whatsapp = null;
                        try
                        {
                            print = StartWorker(runtime, "print-worker", credentials);
                            whatsapp = StartWorker(runtime, "wa-worker", credentials);
                            // Both workers are treated as one unit: if either exits, both are
                            // killed in the finally block and relaunched after 3 s.
                            while (!print.HasExited && !whatsapp.HasExited)
                            {
                                // Returns 0 for restart, 1 for stop, or WaitTimeout after 2 s. A
                                // timeout just rechecks whether the workers are still alive.
                                int wait = WaitHandle.WaitAny(new WaitHandle[] { restart, stop }, 2000);
                                if (wait == 0) break;
                                if (wait == 1) return;
                            }
                        }
                        finally { StopProcess(print); StopProcess(whatsapp); }
                        if (stop.WaitOne(0)) return;
                        Thread.Sleep(3000);
                    }
                }
            }
        }

        /// <summary>
        /// Kills the process and waits up to 5 s for it to exit. Errors, such as the process
        /// exiting between the check and Kill, are swallowed. The Process object is disposed either
        /// way.
        /// </summary>
        private static void StopProcess(Process p) { try { if (p != null && !p.HasExited) { p.Kill(); p.WaitForExit(5000); } } catch { } if (p != null) p.Dispose(); }
        private static void Signal(string name) { try { using (EventWaitHandle handle = EventWaitHandle.OpenExisting(name)) handle.Set(); } catch (WaitHandleCannotBeOpenedException) { } }

        /// <summary>
        /// If a supervisor is running, its restart event exists, and setting it makes the
        /// supervisor pick up new details. Otherwise a new hidden supervisor process is started.
        /// </summary>
        private static void EnsureSupervisor()
        {
            try { using (EventWaitHandle restart = EventWaitHandle.OpenExisting(RestartName)) { restart.Set(); return; } }
            catch (WaitHandleCannotBeOpenedException) { }
            Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, "--supervise") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
        }

        /// <summary>
        /// Polls both worker logs every 500 ms for up to 90 s. DoEvents keeps the setup window
        /// responsive. A login-failure line in either log fails at once, and success needs the
        /// queue-watching line in both logs.
        /// </summary>
        private static bool WaitHealthy(out string error)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(90);
            string[] logs = { Path.Combine(Logs, "print-worker.log"), Path.Combine(Logs, "wa-worker.log") };
            while (DateTime.UtcNow < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(500);
                // Logs that do not exist yet, or cannot be read while being written, count as
                // empty rather than failing.
                string all = string.Join("\n", logs.Select(x => File.Exists(x) ? SafeRead(x) : ""));
                if (all.IndexOf("Giriş yapılamadı", StringComparison.OrdinalIgnoreCase) >= 0) { error = "E-posta veya şifre kabul edilmedi."; return false; }
                if (logs.All(x => File.Exists(x) && SafeRead(x).Contains("Kuyruk izleniyor"))) { error = null; return true; }
            }
            error = "Servisler zamanında başlamadı. Kayıt: " + Logs;
            return false;
        }

        private static string SafeRead(string path) { try { return File.ReadAllText(path, Encoding.UTF8); } catch { return ""; } }
        /// <summary>
        /// Wraps the value in double quotes and escapes any embedded quote with a backslash.
        /// </summary>
        private static string Quote(string value) { return "\"" + value.Replace("\"", "\\\"") + "\""; }

        /// <summary>
        /// Builds and runs the setup window. Its button validates the input, prepares the runtime,
        /// saves the details, wakes the supervisor and waits for both workers to report healthy.
        /// </summary>
        private static void Configure()
        {
            Form form = new Form { Text = "Valnoro Kurulum", Size = new Size(540, 390), StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false };
            Label title = new Label { Text = "Yazıcı ve WhatsApp kurulumu", Font = new Font("Segoe UI", 16, FontStyle.Bold), Location = new Point(28, 24), AutoSize = true };
            Label info = new Label { Text = "Valnoro’ya girerken kullandığınız e-posta ve şifreyi yazın.", Location = new Point(30, 64), Size = new Size(460, 24) };
            TextBox email = new TextBox { Location = new Point(30, 114), Size = new Size(460, 28) };
            TextBox password = new TextBox { Location = new Point(30, 178), Size = new Size(460, 28), UseSystemPasswordChar = true };
            Label status = new Label { Text = "Hazır", Location = new Point(30, 224), Size = new Size(460, 48) };
            Button start = new Button { Text = "Kur ve kontrol et", Location = new Point(310, 286), Size = new Size(180, 40) };
            form.Controls.AddRange(new Control[] { title, info, new Label { Text = "E-posta", Location = new Point(30, 94) }, email, new Label { Text = "Şifre", Location = new Point(30, 158) }, password, status, start });
            form.AcceptButton = start;
            start.Click += delegate
            {
                start.Enabled = false;
                // The earlier credential file is kept so that a failed attempt can put it back
                // unchanged.
                byte[] previous = File.Exists(CredentialPath) ? File.ReadAllBytes(CredentialPath) : null;
                try
                {
                    // The MailAddress constructor throws on a malformed email, which shows up as
                    // the error message below.
                    new MailAddress(email.Text.Trim()); if (string.IsNullOrEmpty(password.Text)) throw new Exception("Şifre boş bırakılamaz.");
                    status.Text = "Paket bütünlüğü kontrol ediliyor…"; Application.DoEvents(); EnsureRuntime();
                    // Old logs are deleted so that markers from an earlier run cannot make
                    // WaitHealthy pass or fail too early.
                    foreach (string l in new[] { Path.Combine(Logs, "print-worker.log"), Path.Combine(Logs, "wa-worker.log") }) { try { File.Delete(l); } catch { } }
                    // The details are saved before the supervisor is woken, because the supervisor
                    // reads them from disk.
                    SaveCredentials(email.Text.Trim(), password.Text); EnsureSupervisor(); status.Text = "Hesap ve servisler kontrol ediliyor…"; Application.DoEvents();
                    string error;
                    if (!WaitHealthy(out error)) throw new Exception(error);
                    string message = PrinterSettings.InstalledPrinters.Count == 0 ? "Windows’ta kurulu yazıcı bulunamadı. Yazıcı sürücüsünü kurun." : "Valnoro’da Yazdırma bölümünden yazıcıyı seçin.";
                    // The QR hint is added only while no session folder exists yet.
                    if (!Directory.Exists(Path.Combine(State, "wa-oturum"))) message += " Ayarlar > WhatsApp’tan QR kodunu okutun.";
                    password.Text = "";
                    MessageBox.Show("Hesap doğrulandı; iki servis de çalışıyor.\n\n" + message, "Valnoro Kurulum", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Process.Start("https://valnoro.example"); form.Close();
                }
                catch (Exception ex)
                { password.Text = ""; if (previous == null) { try { File.Delete(CredentialPath); } catch { } } else File.WriteAllBytes(CredentialPath, previous); Signal(RestartName); MessageBox.Show(ex.Message, "Kurulum tamamlanamadı", MessageBoxButtons.OK, MessageBoxIcon.Error); status.Text = "Hata düzeltildikten sonra tekrar deneyin."; start.Enabled = true; }
            };
            Application.Run(form);
        }

        /// <summary>
        /// Expects the printer name and a file path. The file's bytes go to the spooler as one RAW
        /// page with no driver rendering.
        /// </summary>
        private static int RawPrint(string[] args)
        {
            if (args.Length != 3 || string.IsNullOrWhiteSpace(args[1]) || !File.Exists(args[2])) throw new Exception("Ham yazdırma parametresi geçersiz.");
            byte[] bytes = File.ReadAllBytes(args[2]); IntPtr printer;
            if (!OpenPrinter(args[1], out printer, IntPtr.Zero)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                DOC_INFO_1 info = new DOC_INFO_1 { pDocName = "Valnoro Etiket", pDataType = "RAW" };
                if (StartDocPrinter(printer, 1, ref info) == 0 || !StartPagePrinter(printer)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                // The page and document are ended even if the write failed. The result is checked
                // afterwards, and a partial write counts as failure.
                int written; bool ok = WritePrinter(printer, bytes, bytes.Length, out written); EndPagePrinter(printer); EndDocPrinter(printer);
                if (!ok || written != bytes.Length) throw new Exception("Yazıcı bütün veriyi kabul etmedi.");
            }
            finally { ClosePrinter(printer); }
            return 0;
        }
    }
}
