/*
 * Runs the launcher's main window. On first show it checks the master server for a newer launcher,
 * rewrites favorite servers after a launcher update, and locates Warband; then it waits for Play.
 * Play takes a machine-wide named wait handle, creates Modules\cRPG if needed and passes that
 * folder to cRPGUpdater, whose events are marshalled onto the UI thread to drive the progress
 * bars, log and prompts. After a successful update the game starts through the WSE loader; with
 * the WSE2 box checked, a separate beta executable is version-checked and, if needed, downloaded
 * and unzipped first. The web client created in UpdateLauncher is reused by the beta path, so
 * UpdateLauncher must run before StartGame.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Win32;

namespace cRPGLauncher
{
    public partial class FormMain : Form
    {
        const string PROGRAM_NAME = "cRPG Launcher";
        /// <summary>
        /// Compared as an exact string with the server's launcher.txt, so any different text, older
        /// or newer, counts as an update; it is also passed to the downloaded launcher as
        /// --version.
        /// </summary>
        const string PROGRAM_VERSION = "0.9.6";

        /// <summary>
        /// Fetched relative to MASTER_SERVER; its trimmed content is the current launcher version.
        /// </summary>
        const string LAUNCHER_FILENAME = "launcher.txt";
        // Server addresses come from the settings LAUNCHER_MASTER_SERVER and LAUNCHER_WEB_SERVER.
        internal static string MASTER_SERVER { get { return Environment.GetEnvironmentVariable("LAUNCHER_MASTER_SERVER") ?? "http://master.game.example/"; } }
        /// <summary>
        /// Used by plain string concatenation with relative paths such as "wse2/...", so the value
        /// must end with a slash.
        /// </summary>
        static string WEB_SERVER { get { return Environment.GetEnvironmentVariable("LAUNCHER_WEB_SERVER") ?? "https://game.example/"; } }
        static string LAUNCHER_URL { get { return WEB_SERVER + "cRPGLauncher.exe"; } }

        /// <summary>
        /// Created once per window and shared by every Play click; its handlers are detached in
        /// FormMain_FormClosing.
        /// </summary>
        private cRPGUpdater _updater;
        /// <summary>
        /// Warband root folder found by GetWarbandPath; buttonStart_Click appends a trailing
        /// separator before building _cRPGPath from it.
        /// </summary>
        private string _warbandPath;
        /// <summary>
        /// Stays null until the first Play click, which derives it once as
        /// &lt;Warband&gt;\Modules\cRPG\ and reuses it afterwards.
        /// </summary>
        private string _cRPGPath;
        /// <summary>
        /// Process name without extension; GetWarbandPath switches it to the dedicated server, and
        /// it serves both for finding running instances and for building the .exe path.
        /// </summary>
        private string _exeName = "mb_warband";
        /// <summary>
        /// True while the updater runs; it turns the Play button into a Cancel button in
        /// buttonStart_Click.
        /// </summary>
        private bool _updating;
        /// <summary>
        /// Set from the constructor and cleared after its single use in FormMain_Shown, so Play is
        /// clicked automatically only once.
        /// </summary>
        private bool _autostart;
        /// <summary>
        /// When true, the launcher stays open after starting the game; a visible log has the same
        /// effect.
        /// </summary>
        private bool _noclose;
        /// <summary>
        /// Named, machine-wide handle held while an update runs so that a second launcher cannot
        /// update at the same time; it is closed on completion or on the offline path.
        /// </summary>
        private EventWaitHandle _event;
        /// <summary>
        /// Set only when a dedicated server executable is found; it selects WSELoaderServer.exe
        /// instead of WSELoader.exe.
        /// </summary>
        private bool _isServer;

        /// <summary>
        /// Replaced on every UpdateLauncher call; the no-proxy or proxy setting of the last attempt
        /// carries over to the WSE2 beta downloads.
        /// </summary>
        private MyWebClient _webClient;

        /// <summary>
        /// Version string of the launcher that performed the self-update; UpdateMisc parses it only
        /// when _launcherUpdated is true.
        /// </summary>
        private string _oldVersion;
        private bool _launcherUpdated;

        /// <summary>
        /// Version read from crpg_beta_version.txt; it stays null when that file is missing, which
        /// StartGame treats as a fresh install.
        /// </summary>
        private string _betaMyVersion;
        private string _betaNewVersion;
        /// <summary>
        /// Temporary zip file that the async download writes to and that
        /// webClient_DownloadFileCompleted extracts.
        /// </summary>
        private string _betaZipFilePath;
        private string _betaVersionFilePath;
        private string _betaBlacklistPath;

        /// <summary>
        /// The flags are applied to the checkboxes here; the log box's CheckedChanged handler is
        /// already attached by InitializeComponent, so log=true shows the log at once, while the
        /// beta box's checking handler is not attached yet, so beta=true raises no prompt.
        /// </summary>
        public FormMain(bool autostart, bool noclose, bool force, bool offline, bool log, bool beta, string oldVersion, bool launcherUpdated)
        {
            InitializeComponent();
            // Controls stay disabled until FormMain_Shown has finished the launcher check and
            // located Warband.
            buttonStart.Enabled = false;
            checkBoxBeta.Enabled = false;
            checkBoxForce.Enabled = false;
            checkBoxLog.Enabled = false;
            checkBoxOffline.Enabled = false;

            _updater = new cRPGUpdater();
            _updater.ActionLogged += updater_ActionLogged;
            _updater.FileProgressChanged += updater_FileProgressChanged;
            _updater.TotalProgressChanged += updater_TotalProgressChanged;
            _updater.UpdateAvailable += updater_UpdateAvailable;
            _updater.Completed += updater_Completed;

            Text = string.Format("{0} {1}", PROGRAM_NAME, PROGRAM_VERSION);
            _updating = false;
            _autostart = autostart;
            _noclose = noclose;
            _isServer = false;
            // Setting Checked only when the flag is true keeps the designer defaults for false
            // flags.
            if (force)
                checkBoxForce.Checked = true;
            if (offline)
                checkBoxOffline.Checked = true;
            if (log)
                checkBoxLog.Checked = true;
            if (beta)
                checkBoxBeta.Checked = true;

            _oldVersion = oldVersion;
            _launcherUpdated = launcherUpdated;
        }

        /// <summary>
        /// Tries, in order, the current folder and the folder two levels up (the launcher sitting
        /// in Modules\cRPG), for the client and then the dedicated server; next the registry; last
        /// a file dialog limited to mb_warband.exe. It returns null only when the dialog is
        /// cancelled.
        /// </summary>
        private string GetWarbandPath()
        {
            if (File.Exists("./mb_warband.exe"))
                return Path.GetFullPath("./");
            // A dedicated server exe found here switches _exeName and _isServer for the rest of
            // the session.
            if (File.Exists("./mb_warband_dedicated.exe"))
            {
                _isServer = true;
                _exeName = "mb_warband_dedicated";
                return Path.GetFullPath("./");
            }
            if (File.Exists("../../mb_warband.exe"))
                return Path.GetFullPath("../../");
            if (File.Exists("../../mb_warband_dedicated.exe"))
            {
                _isServer = true;
                _exeName = "mb_warband_dedicated";
                return Path.GetFullPath("../../");
            }

            bool foundSteamInstall = false;
            bool foundNonSteamInstall = false;
            string steamPath = null;
            string nonSteamPath = null;

            // The key's default value is treated as the Steam install path and its Install_Path
            // value as the non-Steam one; a missing key or value returns null.
            object regKeyValue = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Mount&Blade Warband", "", null);
            if (regKeyValue != null)
            {
                foundSteamInstall = true;
                steamPath = regKeyValue.ToString();
            }

            regKeyValue = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Mount&Blade Warband", "Install_Path", null);
            if (regKeyValue != null)
            {
                foundNonSteamInstall = true;
                nonSteamPath = regKeyValue.ToString();
            }

            // When both values are present the user picks one; the answer clears the other flag,
            // so exactly one of the two returns below applies.
            if (foundSteamInstall && foundNonSteamInstall)
            {
                if(MessageBox.Show("Found both Steam and non-Steam Warband. Do you want to use Steam?\n\nYou can get rid of this message by placing the launcher in your Warband directory.", "", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        foundNonSteamInstall = false;
                    else
                        foundSteamInstall = false;
            }

            if (foundSteamInstall)
                return steamPath;
            if (foundNonSteamInstall)
                return nonSteamPath;

            // Paths returned from the registry or the dialog may lack a trailing separator;
            // buttonStart_Click adds one.
            if (openFileDialog.ShowDialog() == DialogResult.OK)
                return Path.GetDirectoryName(openFileDialog.FileName);

            return null;
        }

        /// <summary>
        /// The same button either starts a run or, while _updating is true, cancels the update. A
        /// run takes the named handle, builds _cRPGPath on the first click, then either launches
        /// directly (Offline) or starts the asynchronous updater, whose Completed event later
        /// releases the handle and decides whether to launch.
        /// </summary>
        private void buttonStart_Click(object sender, EventArgs e)
        {
            if (!_updating)
            {
                bool mutexCreated;
                // Created initially signalled; mutexCreated is false when another process already
                // holds a handle with this name, which is how a concurrent update is detected.
                _event = new EventWaitHandle(true, EventResetMode.ManualReset, "cRPG Launcher Mutex", out mutexCreated);
                if (!mutexCreated)
                {
                    MessageBox.Show("A cRPG update is already running.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Only this process's reference is closed; the other launcher keeps its
                    // handle.
                    _event.Close();
                    return;
                }

                if (_cRPGPath == null)
                {
                    if (String.IsNullOrEmpty(_warbandPath) && _event != null)
                    {
                        _event.Close();
                        _event = null;
                        return;
                    }
                    // Ensures a trailing separator, for example "C:\Games\Warband" becomes
                    // "C:\Games\Warband\", before Modules\cRPG\ is combined onto it.
                    if (!_warbandPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        _warbandPath += Path.DirectorySeparatorChar;
                    _cRPGPath = Path.Combine(_warbandPath, "Modules\\cRPG\\");
                    if (!Directory.Exists(_cRPGPath))
                        Directory.CreateDirectory(_cRPGPath);
                }

                textBoxLog.Clear();

                // Offline skips the updater entirely, so the handle is released here because no
                // Completed event will close it.
                if (checkBoxOffline.Checked)
                {
                    if(_event != null)
                    {
                        _event.Close();
                        _event = null;
                    }
                    StartGame();
                }
                else
                {
                    // The button stays disabled until updater_UpdateAvailable re-enables it as
                    // Cancel.
                    buttonStart.Enabled = false;
                    buttonStart.Text = "Updating...";
                    progressBarTotal.Value = 0;
                    progressBar.Value = 0;
                    _updating = true;
                    _updater.StartUpdate(_cRPGPath);
                }
            }
            else
                _updater.CancelUpdate();
        }

        private void buttonStartWarband_Click(object sender, EventArgs e)
        {
            StartVanillaGame();
        }

        /// <summary>
        /// Runs after the window is visible so that the synchronous launcher check and its log
        /// output are shown; DoEvents first paints the window.
        /// </summary>
        private void FormMain_Shown(object sender, EventArgs e)
        {
            Application.DoEvents();

            // Must come before StartGame can run, because it creates the _webClient used by the
            // beta path; it may exit the application to run a new launcher.
            UpdateLauncher();
            UpdateMisc();

            buttonStart.Enabled = true;
            checkBoxBeta.Enabled = true;
            checkBoxForce.Enabled = true;
            checkBoxLog.Enabled = true;
            checkBoxOffline.Enabled = true;

            // A null path means the user cancelled the file dialog, and the launcher closes.
            _warbandPath = GetWarbandPath();
            if (_warbandPath == null)
            {
                MessageBox.Show("Could not find a valid Warband installation.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            // A marker file in the Warband folder remembers the WSE2 choice between runs.
            if(_warbandPath != null)
                if (File.Exists(Path.Combine(_warbandPath, "crpg_beta_active.txt")))
                    checkBoxBeta.Checked = true;

            // Attached only after the marker-driven Checked change above, so restoring the saved
            // state does not trigger the SSE2 check, the warning or a rewrite of the marker file.
            checkBoxBeta.CheckedChanged += checkBoxBeta_CheckedChanged;

            if (_autostart)
            {
                buttonStart_Click(buttonStart, new EventArgs());
                _autostart = false;
            }
        }

        /// <summary>
        /// On enabling, it first checks for SSE2 and then asks for confirmation; either can uncheck
        /// the box again, which re-enters this handler with Checked false and deletes the marker.
        /// The final state is then written as the presence or absence of crpg_beta_active.txt.
        /// </summary>
        private void checkBoxBeta_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBoxBeta.Checked)
            {
                try {
                    byte[] cpuid = CpuID.Invoke(1);
                    // Takes bytes 12–15 of the returned array and reads them as one int for the
                    // bit test below.
                    byte[] features = new byte[] { cpuid[12], cpuid[13], cpuid[14], cpuid[15] };
                    int edx = BitConverter.ToInt32(features, 0);
                    if (((edx >> 26) & 1) != 1) //If EDX bit 0x4000000 of CPUID.01H isn't set to 1, SSE2 isn't supported
                    {
                        MessageBox.Show("Your CPU does not support SSE2. SSE2 is required to run the WSE2 Beta.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        checkBoxBeta.Checked = false;
                        return;
                    }
                } catch { 
                    LogAction("Failed to check for SSE2 support");
                }
                if (MessageBox.Show("You are about to enable the WSE2 Beta client. Please note that a beta version is NOT the final version of the product and therefore might contain bugs, glitches, lack of functionality or other problems. Should you encounter any, please report them in the cRPG forums (WSE2 Beta board).\n\nAre you sure that you want to continue?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    checkBoxBeta.Checked = false;
            }
            string betaFile = Path.Combine(_warbandPath, "crpg_beta_active.txt");
            if (checkBoxBeta.Checked)
                File.Create(betaFile).Dispose();
            else
            {
                // Deletion errors are ignored, so unchecking never fails visibly.
                try {
                    File.Delete(betaFile);
                } catch { }
            }
        }

        /// <summary>
        /// Handlers are detached before cancelling so no further updater events marshal to a
        /// closing form; DoEvents then processes pending messages before the window goes away.
        /// </summary>
        private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            _updater.ActionLogged -= updater_ActionLogged;
            _updater.FileProgressChanged -= updater_FileProgressChanged;
            _updater.TotalProgressChanged -= updater_TotalProgressChanged;
            _updater.UpdateAvailable -= updater_UpdateAvailable;
            _updater.Completed -= updater_Completed;
            _updater.CancelUpdate();

            Application.DoEvents();
        }

        private void checkBoxLog_CheckedChanged(object sender, EventArgs e)
        {
            textBoxLog.Visible = checkBoxLog.Checked;
            if (textBoxLog.Visible)
                textBoxLog.ScrollToCaret();
        }

        /// <summary>
        /// Updater events may be raised off the UI thread; each handler re-invokes itself through
        /// Invoke and returns, so the body always runs on the UI thread. Invoke is synchronous, so
        /// the raising thread waits until the UI work is done.
        /// </summary>
        private void updater_ActionLogged(object sender, cRPGUpdaterActionLoggedEventArgs e)
        {
            if (InvokeRequired)
            {
                MethodInvoker method = () => { updater_ActionLogged(sender, e); };
                Invoke(method);
                return;
            }

            LogAction(e.Text);
        }

        private void updater_FileProgressChanged(object sender, cRPGUpdaterProgressChangedEventArgs e)
        {
            if (InvokeRequired)
            {
                MethodInvoker method = () => { updater_FileProgressChanged(sender, e); };
                Invoke(method);
                return;
            }

            // An empty text keeps the previous label, so progress-only events do not blank it.
            if (!String.IsNullOrEmpty(e.Text))
                actionLabel.Text = e.Text;
            progressBar.Value = e.Progress;
        }

        private void updater_TotalProgressChanged(object sender, cRPGUpdaterProgressChangedEventArgs e)
        {
            if (InvokeRequired)
            {
                MethodInvoker method = () => { updater_TotalProgressChanged(sender, e); };
                Invoke(method);
                return;
            }

            progressBarTotal.Value = e.Progress;
        }

        /// <summary>
        /// The answer is returned through e.Update, e.Repair and e.Abort; because the handler runs
        /// synchronously through Invoke, these are set before the updater's raise call returns.
        /// </summary>
        private void updater_UpdateAvailable(object sender, cRPGUpdaterUpdateAvailableEventArgs e)
        {
            if (InvokeRequired)
            {
                MethodInvoker method = () => { updater_UpdateAvailable(sender, e); };
                Invoke(method);
                return;
            }

            // Repair (Force checked) skips the question and always updates with Repair set.
            if (!checkBoxForce.Checked)
            {
                string text = "";
                switch (e.Type)
                {
                    case UpdateType.CleanInstall:
                        text = String.Format("Install cRPG v{0}?", e.NewVersion);
                        break;
                    case UpdateType.Available:
                        text = String.Format("Update from v{0} to v{1}?", e.MyVersion, e.NewVersion);
                        break;
                    case UpdateType.NotAvailable:
                        // Returns before e.Update is assigned, so nothing is killed and the button
                        // is not switched to Cancel.
                        return;
                }
                // A version difference classed as Internal updates without asking; any other
                // difference asks the user.
                e.Update = e.MyVersion.GetDifference(e.NewVersion) == cRPGVersionDifference.Internal || (MessageBox.Show(text, "Update Available", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes);
            }
            else
            {
                e.Update = true;
                e.Repair = true;
            }

            if (e.Update)
            {
                // Any running Warband (or dedicated server) blocks the update; the user either
                // lets the launcher kill it or aborts.
                Process[] processes = Process.GetProcessesByName(_exeName);
                if (processes.Length > 0)
                {
                    if (MessageBox.Show("Cannot update while Warband is running.\nExit Warband and update?", "Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
                    {
                        foreach (Process process in processes)
                        {
                            try {
                                process.Kill();
                            } catch { }
                        }
                    }
                    else
                        e.Abort = true;
                }
                // With _updating still true, a click now reaches the CancelUpdate branch of
                // buttonStart_Click.
                buttonStart.Text = "Cancel";
                buttonStart.Enabled = true;
            }
        }

        /// <summary>
        /// Releases the named handle, clears _updating, and then chooses the next step. Error shows
        /// the log and offers retry (Yes), launch anyway (No) or stop (Cancel); a cancelled install
        /// or update cleans up temporary files; Installed or Updated launches. A fresh install also
        /// gets a desktop shortcut.
        /// </summary>
        private void updater_Completed(object sender, cRPGUpdaterCompletedEventArgs e)
        {
            if (InvokeRequired)
            {
                MethodInvoker method = () => { updater_Completed(sender, e); };
                Invoke(method);
                return;
            }

            // Released before a possible retry, because buttonStart_Click creates the handle anew
            // and would otherwise find its own one and report a running update.
            if (_event != null)
            {
                _event.Close();
                _event = null;
            }

            bool startGame = false;
            _updating = false;
            if(e.Type == CompleteType.Error)
            {
                checkBoxLog.Checked = true;
                DialogResult result = MessageBox.Show(e.Text + "\n\nDo you want to try updating again?", "Error", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Error);
                if (result == DialogResult.Yes)
                    buttonStart_Click(buttonStart, new EventArgs());
                else if(result == DialogResult.No)
                    startGame = true;
            }
            else if(e.Type == CompleteType.InstallCanceled || e.Type == CompleteType.UpdateCanceled)
                TempFileManager.Cleanup();
            else if(e.Type == CompleteType.Installed || e.Type == CompleteType.Updated)
                startGame = true;


            if(e.Type == CompleteType.Installed)
            {
                // The shortcut targets the launcher itself, not Warband, so later starts go
                // through the update check.
                string location = Assembly.GetExecutingAssembly().Location;
                try
                {
                    string shortCutLoc = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Play cRPG.lnk");
                    IShellLinkW link = (IShellLinkW)new ShellLink();
                    // setup shortcut information
                    link.SetPath(location);
                    link.SetDescription("Play cRPG");
                    // save it
                    IPersistFile file = (IPersistFile)link;
                    file.Save(shortCutLoc, true);
                    file.SaveCompleted(shortCutLoc);
                }
                catch
                {
                    // Failure to create the shortcut is reported but does not stop the game from
                    // launching.
                    MessageBox.Show("Failed to create desktop shortcut. Please start your game with:\n" + location, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            Application.DoEvents();

            if (startGame)
                StartGame();
            else
                RestorePlayButton();
        }

        /// <summary>
        /// Returns the button to its idle Play state after a launch, a cancel or a failed beta
        /// download.
        /// </summary>
        private void RestorePlayButton()
        {
            buttonStart.Enabled = true;
            buttonStart.Text = "Play cRPG";
        }

        /// <summary>
        /// Formats once, puts the text on the action label and appends it with a timestamp such as
        /// "[14:05:09] Launcher is up-to-date (0.9.6)". DoEvents lets the window repaint during the
        /// synchronous work that calls this on the UI thread.
        /// </summary>
        public void LogAction(string format, params object[] args)
        {
            string text = string.Format(format, args);
            actionLabel.Text = text;
            textBoxLog.AppendText(String.Format("[{0:HH:mm:ss}] {1}\n", DateTime.Now, text));
            Application.DoEvents();
        }

        /// <summary>
        /// The first attempt clears the client's Proxy so the request goes out directly; on any
        /// exception it calls itself once with firstTry false, keeping the default proxy. A
        /// different version prompts the user, downloads the new launcher to a temp file, starts it
        /// with this process's path and id, and exits.
        /// </summary>
        public void UpdateLauncher(bool firstTry = true)
        {
            _webClient = new MyWebClient();
            if (firstTry)
            {
                _webClient.Proxy = null;
                LogAction("Checking for launcher update");
            }
            else
                LogAction("Checking for launcher update (with proxy)");

            // Used only if the download succeeds; every failure path returns before the
            // comparison.
            string currentVersion = "0.0.0";
            try {
                currentVersion = _webClient.DownloadString(MASTER_SERVER + LAUNCHER_FILENAME).Trim();
            }
            catch(Exception ex)
            {
                if (firstTry)
                    UpdateLauncher(false);
                else
                    LogAction("Failed to check for launcher update ({0})", ex.Message);
                // Returns after the retry as well, so the outer call never compares versions.
                return;
            }

            if (currentVersion == PROGRAM_VERSION)
            {
                LogAction("Launcher is up-to-date ({0})", currentVersion);
            }
            else
            {
                LogAction("Launcher update available ({0})", currentVersion);
                if (MessageBox.Show(String.Format("A launcher update is available ({0}).\nDo you want to update?", currentVersion), "Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                {
                    LogAction("Launcher update ignored");
                    return;
                }
                // The new launcher is started with --source, --pid and --action update plus the
                // current version, so it can replace this executable once this process has exited.
                Process process = new Process();
                string tempPath = Path.GetTempFileName();
                try
                {
                    _webClient.DownloadFile(LAUNCHER_URL, tempPath);
                    process.StartInfo.FileName = tempPath;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.Arguments = String.Format("--source \"{0}\" --pid {1} --action update --version {2}", Application.ExecutablePath, Process.GetCurrentProcess().Id, PROGRAM_VERSION);
                    process.Start();
                    Application.Exit();
                    // On success the temp file is left in place because it is the running new
                    // launcher.
                    return;
                }
                catch (Exception ex)
                {
                    LogAction("Launcher update failed ({0})", ex.Message);
                    MessageBox.Show("Failed to update launcher.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // Reached only after a failed download or start; the temp file is then removed,
                // ignoring errors.
                try { File.Delete(tempPath); } catch { }
            }
        }

        /// <summary>
        /// Runs only after a launcher self-update; it rewrites favorite server entries in Warband's
        /// profiles.dat when the previous launcher was older than 0.8.12.
        /// </summary>
        public void UpdateMisc()
        {
            if (_launcherUpdated)
            {
                try {
                    // A null _oldVersion or fewer than three parts throws inside the try and only
                    // logs a failure.
                    string[] oldVersion = _oldVersion.Split('.');
                    int major = int.Parse(oldVersion[0]);
                    int minor = int.Parse(oldVersion[1]);
                    int patch = int.Parse(oldVersion[2]);
                    // Example: "0.8.11" gives major 0, minor 8, patch 11 < 12, so the update runs;
                    // "0.9.0" fails every clause and is skipped.
                    if(major < 0 || (major == 0 && minor < 8) || (major == 0 && minor == 8 && patch < 12))
                    {
                        string path = Environment.ExpandEnvironmentVariables(@"%APPDATA%\Mount&Blade Warband\profiles.dat");
                        ProfileManager pm = new ProfileManager();

                        LogAction("Updating favorite servers");
                        // Four ports are remapped with the same host pair; the file is saved only
                        // after all four replacements.
                        pm.Load(path);
                        pm.ReplaceFavoriteServer("203.0.113.10", 7140, "203.0.113.20", 7140);
                        pm.ReplaceFavoriteServer("203.0.113.10", 7141, "203.0.113.20", 7141);
                        pm.ReplaceFavoriteServer("203.0.113.10", 7142, "203.0.113.20", 7142);
                        pm.ReplaceFavoriteServer("203.0.113.10", 7144, "203.0.113.20", 7144);
                        pm.Save(path);
                        LogAction("Updated favorite servers");
                    }
                } catch {
                    LogAction("Failed to update favorite servers");
                }
            }
        }

        /// <summary>
        /// Completion of the WSE2 zip download started in StartGame. A cancelled download returns
        /// without resetting the button. An error shows the log and restores Play. On success the
        /// zip is extracted into the Warband folder, and only then is the new version written, so a
        /// failed extraction leaves the old version recorded.
        /// </summary>
        private void webClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Cancelled)
                return;
            if (e.Error != null)
            {
                LogAction("Failed to download WSE2 beta ({0})", e.Error.Message);
                checkBoxLog.Checked = true;
                RestorePlayButton();
                return;
            }
            
            LogAction("WSE2 beta downloaded");
            BetaUtilities.Decompress(_warbandPath, _betaZipFilePath);
            File.WriteAllText(_betaVersionFilePath, _betaNewVersion);
            LogAction("WSE2 beta updated");
            StartBetaGame();
        }

        /// <summary>
        /// The beta is a single file, so both bars show the same percentage.
        /// </summary>
        private void webClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            progressBar.Value = e.ProgressPercentage;
            progressBarTotal.Value = e.ProgressPercentage;
            actionLabel.Text = String.Format("Updating WSE2 beta ({0}%)", e.ProgressPercentage);
            Application.DoEvents();
        }

        /// <summary>
        /// With WSE2 checked, compares the local beta version file with the server's version unless
        /// offline, and either downloads the zip asynchronously (continuing in
        /// webClient_DownloadFileCompleted) or launches the beta straight away. Otherwise it starts
        /// the game through the WSE loader in Modules\cRPG\WSE.
        /// </summary>
        private void StartGame()
        {
            if (checkBoxBeta.Checked)
            {
                bool updateExecutable = false;

                if (!checkBoxOffline.Checked)
                {
                    LogAction("Checking for WSE2 beta update");
                    _betaVersionFilePath = Path.Combine(_warbandPath, "crpg_beta_version.txt");
                    if (File.Exists(_betaVersionFilePath))
                        _betaMyVersion = File.ReadAllText(_betaVersionFilePath).Trim();
                    // These synchronous downloads are not wrapped in a try, so a network error
                    // here propagates to the caller.
                    _betaNewVersion = _webClient.DownloadString(WEB_SERVER + "wse2/crpg_beta_version.txt").Trim();
                    string changelog = _webClient.DownloadString(WEB_SERVER + "wse2/crpg_beta_changelog.txt");

                    // No local version file means a fresh install.
                    if (_betaMyVersion == null)
                    {
                        LogAction("Installing WSE2 beta ({0})", _betaNewVersion);
                        updateExecutable = true;
                    }
                    else if (_betaMyVersion != _betaNewVersion)
                    {
                        LogAction("Updating WSE2 beta ({0} => {1})", _betaMyVersion, _betaNewVersion);
                        updateExecutable = true;

                        // The changelog is cut before the installed version's entry and then
                        // started at the new version's entry, so only the entries in between are
                        // shown. A match at position 0 is handled like no match and no changelog
                        // is shown.
                        int index = changelog.IndexOf(_betaMyVersion);
                        if (index > 0)
                        {
                            changelog = changelog.Remove(index);
                            index = changelog.IndexOf(_betaNewVersion);
                            if (index > 0)
                                changelog = changelog.Substring(index);
                            // Long texts are cut at the first newline after 1000 characters.
                            // Example: for 1500 characters with a newline at 1040, the first 1040
                            // are kept; with no newline after 1000, exactly 1000 are kept.
                            if (changelog.Length > 1000)
                            {
                                int index2 = changelog.IndexOf('\n', 1000);
                                changelog = changelog.Remove(index2 < 0 ? 1000 : index2);
                                changelog += "\n\n... (check discord/forum for full changelog)";
                            }
                            MessageBox.Show(changelog, "WSE2 Beta Changelog", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                    else if (checkBoxForce.Checked)
                    {
                        LogAction("Forcing WSE2 beta update ({0} => {1})", _betaMyVersion, _betaNewVersion);
                        updateExecutable = true;
                    }
                    else
                    {
                        LogAction("WSE2 beta is up-to-date ({0})", _betaMyVersion);
                    }
                }
                if (updateExecutable)
                {
                    // A file from TempFileManager, so a cancelled update's TempFileManager.Cleanup
                    // can remove it.
                    _betaZipFilePath = TempFileManager.GetFile();
                    // Removing before adding keeps each handler attached once, however many times
                    // Play reaches this point.
                    _webClient.DownloadProgressChanged -= webClient_DownloadProgressChanged;
                    _webClient.DownloadFileCompleted -= webClient_DownloadFileCompleted;
                    _webClient.DownloadProgressChanged += webClient_DownloadProgressChanged;
                    _webClient.DownloadFileCompleted += webClient_DownloadFileCompleted;
                    _webClient.DownloadFileAsync(new Uri(String.Format("{0}wse2/{1}.zip", WEB_SERVER, _betaNewVersion)), _betaZipFilePath);
                }
                else
                {
                    StartBetaGame();
                }
            }
            else
            {
                string exePath = Path.Combine(_warbandPath, _exeName + ".exe");
                // _isServer selects the server loader; the loader receives the module name and the
                // full Warband exe path.
                string loaderPath = Path.Combine(_cRPGPath, _isServer ? "WSE\\WSELoaderServer.exe" : "WSE\\WSELoader.exe");

                Process process = new Process();
                process.StartInfo.FileName = loaderPath;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.Arguments = String.Format("-m cRPG -p \"{0}\"", exePath);
                if (Environment.OSVersion.Version.Major >= 6)
                    process.StartInfo.Verb = "runas";
                // A missing loader is reported, but the exit check below still runs.
                if (File.Exists(loaderPath))
                    process.Start();
                else
                    MessageBox.Show("WSE not found.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                // A visible log or the noclose flag keeps the launcher open; the button is
                // restored for the next run.
                if (!_noclose && !checkBoxLog.Checked)
                    Application.Exit();
                RestorePlayButton();
            }
        }

        /// <summary>
        /// Starts the Warband exe directly without WSE or any update, then exits even if the exe
        /// was missing.
        /// </summary>
        private void StartVanillaGame()
        {
            string exePath = Path.Combine(_warbandPath, _exeName + ".exe");

            Process process = new Process();
            process.StartInfo.FileName = exePath;
            process.StartInfo.UseShellExecute = false;

            if (File.Exists(exePath))
                process.Start();
            else
                MessageBox.Show("Warband not found.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            
            Application.Exit();
        }

        /// <summary>
        /// Refreshes the resource blacklist unless offline (a failure is only logged), then starts
        /// crpg_beta.exe with --beta from the Warband folder.
        /// </summary>
        private void StartBetaGame()
        {
            if (!checkBoxOffline.Checked)
            {
                LogAction("Updating resource blacklist");
                _betaBlacklistPath = Path.Combine(_warbandPath, "crpg_beta_resource_blacklist.txt");
                try {
                    File.WriteAllText(_betaBlacklistPath, _webClient.DownloadString(WEB_SERVER + "crpg_beta_resource_blacklist.txt"));
                } catch { 
                    LogAction("Failed to update resource blacklist");
                }
            }
            // The working directory is set to the Warband folder so the beta finds files relative
            // to it.
            Process process = new Process()
            {
                StartInfo =
                {
                    UseShellExecute = false,
                    FileName = Path.Combine(_warbandPath, "crpg_beta.exe"),
                    Arguments = "--beta",
                    WorkingDirectory = _warbandPath
                }
            };
            process.Start();
            if (!_noclose && !checkBoxLog.Checked)
                Application.Exit();
            RestorePlayButton();
        }

        /// <summary>
        /// Attached by the designer to the beta box alongside checkBoxBeta_CheckedChanged; it does
        /// nothing.
        /// </summary>
        private void checkBoxBeta_CheckedChanged_1(object sender, EventArgs e)
        {

        }
    }
}
