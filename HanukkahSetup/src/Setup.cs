/*
 * Installs and uninstalls a screensaver, using a Windows Forms dialog that relaunches its own exe
 * with administrator rights for the machine-wide steps. For an install, the unelevated dialog
 * extracts the embedded .scr to a temp file and starts the exe with the "runas" verb. That
 * elevated copy puts the .scr into the system directory, copies the setup exe into Program Files
 * and writes an Add/Remove Programs entry. The dialog waits for it to exit and then applies the
 * per-user screensaver settings itself. Both processes append to one log file, whose path is
 * passed on the command line.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace HanukkahSetup
{
    /// <summary>
    /// P/Invoke declarations for the system calls that WinForms and System.IO do not wrap.
    /// </summary>
    static class Native
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SystemParametersInfo(uint action, uint param, IntPtr pv, uint winIni);

        [DllImport("user32.dll")]
        public static extern bool SetProcessDPIAware();

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool MoveFileEx(string from, string to, int flags);

        public const uint SPI_SETSCREENSAVEACTIVE = 17;
        public const uint SPI_SETSCREENSAVETIMEOUT = 15;
        /// <summary>
        /// Value 3 combines the flags that write the change to the user profile and broadcast it to
        /// running windows.
        /// </summary>
        public const uint SPIF_UPDATE = 3;
    }

    /// <summary>
    /// The .scr goes into the system directory because Windows lists screensavers found there.
    /// </summary>
    static class Paths
    {
        public const string ScrName = "FestivalOfLights.scr";
        public const string Version = "1.0.0";
        public const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\FestivalOfLightsSaver";
        public const string DesktopKey = @"Control Panel\Desktop";
        public const string SettingsKey = @"Software\FestivalOfLightsSaver";

        public static string SystemScr { get { return Path.Combine(Environment.SystemDirectory, ScrName); } }
        public static string AppDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "FestivalOfLightsSaver"); } }
        public static string AppSetup { get { return Path.Combine(AppDir, "FestivalOfLightsSetup.exe"); } }
    }

    static class Log
    {
        /// <summary>
        /// A public field rather than a constant, because the elevated process overwrites it with
        /// the path it is given on the command line.
        /// </summary>
        public static string FilePath = Path.Combine(Path.GetTempPath(), "hanukkah_setup.log");
        public static void Write(string msg)
        {
            // Only the time of day is logged, and every failure is swallowed so that logging can
            // never abort setup. Lines from the elevated process carry an "[admin]" tag.
            try { File.AppendAllText(FilePath, DateTime.Now.ToString("HH:mm:ss") + (Program.Elevated ? " [admin] " : " ") + msg + Environment.NewLine); } catch (Exception) { }
        }
    }

    static class Admin
    {
        // If copying over an existing .scr fails, the old copy is moved aside
        // and removed at the next reboot.
        static void Replace(string src, string dst)
        {
            // Clears any read-only attribute first, because File.Copy will not overwrite a
            // read-only target.
            if (File.Exists(dst)) File.SetAttributes(dst, FileAttributes.Normal);
            try { File.Copy(src, dst, true); return; }
            catch (Exception e)
            {
                Log.Write("copy over " + dst + " failed (" + e.GetType().Name + ": " + e.Message + "), moving old copy aside");
            }
            // The tick count makes the aside name unique, so repeated installs before a reboot do
            // not collide.
            string aside = dst + ".old-" + DateTime.Now.Ticks;
            File.Move(dst, aside);
            Native.MoveFileEx(aside, null, 4);
            File.Copy(src, dst, true);
        }

        /// <summary>
        /// Runs only in the elevated process, started by Main with the temp .scr path and the path
        /// of the exe that launched it.
        /// </summary>
        public static void Install(string tmpScr, string setupExe)
        {
            string scr = Paths.SystemScr;
            Log.Write("copying " + tmpScr + " -> " + scr);
            Replace(tmpScr, scr);
            Log.Write("copying setup -> " + Paths.AppSetup);
            Directory.CreateDirectory(Paths.AppDir);
            // Skips the copy when setup is already running from its installed location (a
            // reinstall), since a file cannot be copied onto itself.
            if (!String.Equals(Path.GetFullPath(setupExe), Path.GetFullPath(Paths.AppSetup), StringComparison.OrdinalIgnoreCase))
                Replace(setupExe, Paths.AppSetup);

            Log.Write("writing uninstall entry");
            // The Uninstall key under HKLM is what Programs and Features lists. Its
            // UninstallString relaunches the installed exe with /uninstall, which Main turns into
            // the dialog's uninstall mode.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Paths.UninstallKey))
            {
                k.SetValue("DisplayName", "Festival of Lights Screensaver");
                k.SetValue("DisplayVersion", Paths.Version);
                k.SetValue("Publisher", "Alex Sample (lights.example)");
                k.SetValue("URLInfoAbout", "https://www.lights.example/festivaloflights/");
                k.SetValue("DisplayIcon", Paths.AppSetup);
                k.SetValue("InstallLocation", Paths.AppDir);
                k.SetValue("UninstallString", "\"" + Paths.AppSetup + "\" /uninstall");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // The size is in kilobytes. For example, a 5,242,880-byte .scr gives 5120 + 600 =
                // 5720.
                k.SetValue("EstimatedSize", (int)(new FileInfo(scr).Length / 1024 + 600), RegistryValueKind.DWord);
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            }
            Log.Write("admin step done");
        }

        /// <summary>
        /// Runs elevated. It removes the .scr, then the uninstall entry, then schedules deletion of
        /// the program folder, which may still hold the running setup exe.
        /// </summary>
        public static void Uninstall()
        {
            string scr = Paths.SystemScr;
            if (File.Exists(scr))
            {
                // Deletion can fail while the screensaver file is in use. The file is then renamed
                // and queued for removal at reboot, like in Replace.
                try { File.Delete(scr); }
                catch (Exception)
                {
                    string aside = scr + ".old-" + DateTime.Now.Ticks;
                    File.Move(scr, aside);
                    Native.MoveFileEx(aside, null, 4);
                }
            }
            Registry.LocalMachine.DeleteSubKeyTree(Paths.UninstallKey, false);
            if (Directory.Exists(Paths.AppDir))
            {
                // The setup exe may be running this, and the dialog that started it runs from there
                // until it is closed; retry the delete every two seconds, for up to ten minutes.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c for /l %i in (1,1,300) do (ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + Paths.AppDir + "\" & if not exist \"" + Paths.AppDir + "\" exit)") { CreateNoWindow = true, UseShellExecute = false });
            }
        }
    }

    /// <summary>
    /// Per-user screensaver settings. These run in the unelevated process so they land in the HKCU
    /// of the user who opened setup.
    /// </summary>
    static class User
    {
        public static void MakeCurrent(string scrPath, int minutes)
        {
            // The timeout is in seconds, so 5 minutes becomes 300.
            Native.SystemParametersInfo(Native.SPI_SETSCREENSAVETIMEOUT, (uint)(minutes * 60), IntPtr.Zero, Native.SPIF_UPDATE);
            Native.SystemParametersInfo(Native.SPI_SETSCREENSAVEACTIVE, 1, IntPtr.Zero, Native.SPIF_UPDATE);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Paths.DesktopKey))
            {
                // SCRNSAVE.EXE under Control Panel\Desktop is the registry value that names the
                // active screensaver.
                k.SetValue("SCRNSAVE.EXE", scrPath);
                Log.Write("screensaver path now: " + k.GetValue("SCRNSAVE.EXE") + ", wait " + minutes + " min");
            }
        }

        /// <summary>
        /// Returns false when the Desktop key or the value is missing.
        /// </summary>
        public static bool IsCurrent()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Paths.DesktopKey))
            {
                string cur = k == null ? null : k.GetValue("SCRNSAVE.EXE") as string;
                // The ".scr" is stripped so that any path containing the name matches,
                // case-insensitively. For example, "C:\Windows\system32\festivaloflights.scr"
                // counts as current.
                return cur != null && cur.IndexOf(Paths.ScrName.Replace(".scr", ""), StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        public static void Remove()
        {
            // Leaves another screensaver alone; the value is cleared and the screensaver turned
            // off only when it points at this one.
            if (IsCurrent())
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Paths.DesktopKey))
                    k.DeleteValue("SCRNSAVE.EXE", false);
                Native.SystemParametersInfo(Native.SPI_SETSCREENSAVEACTIVE, 0, IntPtr.Zero, Native.SPIF_UPDATE);
            }
            // The settings key is deleted whether or not this screensaver was the current one.
            Registry.CurrentUser.DeleteSubKeyTree(Paths.SettingsKey, false);
        }
    }

    class SetupForm : Form
    {
        readonly bool uninstallMode;
        Label status;
        CheckBox makeCurrent;
        NumericUpDown wait;
        Button primary, preview, settings, close;

        /// <summary>
        /// Builds the whole dialog in code. The install-only controls (checkbox, wait spinner,
        /// Preview and Settings buttons) exist only when uninstall is false, so those fields stay
        /// null in uninstall mode.
        /// </summary>
        public SetupForm(bool uninstall)
        {
            uninstallMode = uninstall;
            Text = uninstall ? "Uninstall Festival of Lights" : "Festival of Lights Screensaver Setup";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = SystemFonts.MessageBoxFont;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(16);
            // If the icon cannot be read, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            TableLayoutPanel page = new TableLayoutPanel();
            page.ColumnCount = 1; page.AutoSize = true; page.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            page.Dock = DockStyle.Fill;

            Label title = new Label();
            title.Text = "Festival of Lights";
            title.Font = new Font(Font.FontFamily, Font.Size * 1.8f, FontStyle.Bold);
            title.AutoSize = true;
            page.Controls.Add(title);

            Label blurb = new Label();
            blurb.AutoSize = true; blurb.MaximumSize = new Size(440, 0); blurb.Margin = new Padding(3, 6, 3, 12);
            blurb.Text = uninstall
                ? "This removes the Festival of Lights screensaver from this PC."
                : "A menorah lights one more candle each night while dreidels spin, Stars of David, "
                + "gelt, sufganiyot, oil lamps, candles, gifts, kiddush cups and olive branches drift by, "
                + "rise in columns of light and gather into a giant Star of David over a snowy town, "
                + "with 2000-nit HDR10 candlelight on HDR screens.\n\n"
                + "Setup copies the screensaver into Windows and makes it your screensaver. "
                + "Windows will ask once for permission.";
            page.Controls.Add(blurb);

            if (!uninstall)
            {
                makeCurrent = new CheckBox();
                makeCurrent.Text = "Make it my screensaver"; makeCurrent.Checked = true; makeCurrent.AutoSize = true;
                FlowLayoutPanel waitRow = new FlowLayoutPanel();
                waitRow.AutoSize = true; waitRow.Margin = new Padding(20, 2, 3, 6);
                Label after = new Label(); after.Text = "Start after"; after.AutoSize = true; after.Margin = new Padding(0, 6, 4, 0);
                wait = new NumericUpDown();
                // The spinner allows 1–120 minutes, which User.MakeCurrent multiplies by 60.
                wait.Minimum = 1; wait.Maximum = 120; wait.Value = 5; wait.Width = 60;
                Label mins = new Label(); mins.Text = "minutes of idle time"; mins.AutoSize = true; mins.Margin = new Padding(4, 6, 0, 0);
                waitRow.Controls.Add(after); waitRow.Controls.Add(wait); waitRow.Controls.Add(mins);
                // The wait row is greyed out while the checkbox is cleared, since the timeout is
                // only applied when the screensaver is made current.
                makeCurrent.CheckedChanged += delegate { waitRow.Enabled = makeCurrent.Checked; };
                page.Controls.Add(makeCurrent);
                page.Controls.Add(waitRow);
            }

            status = new Label();
            status.AutoSize = true; status.MaximumSize = new Size(440, 0); status.Margin = new Padding(3, 8, 3, 8);
            status.ForeColor = Color.FromArgb(0, 110, 50);
            page.Controls.Add(status);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            // Because the flow is right to left, the first button added (Close) sits rightmost,
            // with the primary button to its left and Settings and Preview further left.
            buttons.FlowDirection = FlowDirection.RightToLeft; buttons.AutoSize = true;
            buttons.Dock = DockStyle.Fill; buttons.Margin = new Padding(0, 8, 0, 0);
            close = new Button();
            close.Text = "Close"; close.AutoSize = true; close.MinimumSize = new Size(84, 0);
            close.DialogResult = DialogResult.Cancel;
            // DialogResult only closes a modal dialog, and Main runs this one modeless.
            close.Click += delegate { Close(); };
            primary = new Button();
            // The label reflects whether the .scr is already in the system directory when the
            // dialog opens.
            primary.Text = uninstall ? "Uninstall" : (File.Exists(Paths.SystemScr) ? "Reinstall" : "Install");
            primary.AutoSize = true; primary.MinimumSize = new Size(100, 0);
            buttons.Controls.Add(close);
            buttons.Controls.Add(primary);
            if (!uninstall)
            {
                settings = new Button(); settings.Text = "Screen saver settings"; settings.AutoSize = true; settings.Visible = false;
                preview = new Button(); preview.Text = "Preview"; preview.AutoSize = true; preview.Visible = false;
                buttons.Controls.Add(settings);
                buttons.Controls.Add(preview);
                // "/s" is the standard screensaver switch to run full screen.
                preview.Click += delegate { Launch(Paths.SystemScr, "/s"); };
                settings.Click += delegate { Launch("control.exe", "desk.cpl,,@screensaver"); };
            }
            page.Controls.Add(buttons);

            Controls.Add(page);
            // Enter triggers the primary action, and Escape triggers Close.
            AcceptButton = primary;
            CancelButton = close;
            primary.Click += delegate { if (uninstallMode) DoUninstall(); else DoInstall(); };
        }

        static void Launch(string file, string args)
        {
            // Launch failures are ignored, so a broken Preview or Settings button does nothing.
            try { Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }); } catch { }
        }

        // A setup exe under OneDrive is copied out to the temp folder before elevating.
        static bool InOneDrive(string path)
        {
            string full = Path.GetFullPath(path);
            foreach (string v in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
            {
                string d = Environment.GetEnvironmentVariable(v);
                if (!String.IsNullOrEmpty(d) && full.StartsWith(Path.GetFullPath(d).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true when the elevated step exits with 0 and false when the user declines the
        /// prompt. It throws on a nonzero exit code or any other launch error, and DoInstall and
        /// DoUninstall report those in the status label.
        /// </summary>
        bool RunElevated(string mode, string extraArgs)
        {
            string self = Application.ExecutablePath;
            string copy = null;
            if (InOneDrive(self))
            {
                copy = Path.Combine(Path.GetTempPath(), "FestivalOfLightsSetup-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(self, copy, true);
                Log.Write("in OneDrive, running a copy from " + copy);
            }
            string exe = copy ?? self;
            // Main reads these by position: args[1] is the log path, args[2] is the exe, and
            // args[3] (install only) is the temp .scr. Each path is quoted so spaces survive.
            string args = mode + " \"" + Log.FilePath + "\" \"" + exe + "\"" + extraArgs;
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.Verb = "runas";
            // The "runas" verb, which brings up the elevation prompt, only works through the
            // shell, so UseShellExecute must be true.
            psi.UseShellExecute = true;
            psi.WorkingDirectory = Path.GetTempPath();
            try
            {
                Log.Write("asking for admin: " + mode);
                using (Process p = Process.Start(psi))
                {
                    // Blocks the UI thread until the elevated process ends, so the form does not
                    // respond meanwhile. Busy's DoEvents beforehand lets the wait cursor and the
                    // disabled button appear first.
                    p.WaitForExit();
                    Log.Write("admin step exit code " + p.ExitCode);
                    // Main returns 2 when an elevated step throws and 3 for an unknown mode.
                    if (p.ExitCode != 0) throw new Exception("the admin step failed (code " + p.ExitCode + "). Details are in " + Log.FilePath);
                }
                return true;
            }
            catch (Win32Exception e)
            {
                Log.Write("elevation error " + e.NativeErrorCode + ": " + e.Message);
                // 1223 is the Win32 "operation cancelled" code, raised when the prompt is
                // declined. The caller shows a "needs your permission" message instead of an
                // error.
                if (e.NativeErrorCode == 1223) return false;
                throw;
            }
            finally
            {
                // The temp copy is removed only after the elevated process has exited, by which
                // time Admin.Install has already copied it into Program Files.
                if (copy != null) { try { File.Delete(copy); } catch { } }
            }
        }

        void Busy(bool on)
        {
            UseWaitCursor = on;
            primary.Enabled = !on;
            // Pumps pending messages so the cursor and button changes repaint before the blocking
            // work starts.
            Application.DoEvents();
        }

        void DoInstall()
        {
            Busy(true);
            string tmp = Path.Combine(Path.GetTempPath(), "FestivalOfLights-" + Guid.NewGuid().ToString("N") + ".scr");
            try
            {
                Log.Write("install from " + Application.ExecutablePath);
                // The .scr is embedded in this exe as a resource named like the file, and it is
                // written to a uniquely named temp file that the elevated process reads.
                using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream(Paths.ScrName))
                using (FileStream dst = File.Create(tmp)) src.CopyTo(dst);

                if (!RunElevated("/elevated-install", " \"" + tmp + "\""))
                {
                    status.ForeColor = Color.DarkRed;
                    status.Text = "Setup needs your permission to copy the screensaver into Windows. Click Install again and choose Yes.";
                    return;
                }

                // Runs after elevation returns, in this process, so the settings apply to the
                // current user.
                if (makeCurrent.Checked) User.MakeCurrent(Paths.SystemScr, (int)wait.Value);

                Log.Write("install complete");
                status.ForeColor = Color.FromArgb(0, 110, 50);
                // The wording matches the count, so a value of 1 reads "1 idle minute" and 5 reads
                // "5 idle minutes".
                status.Text = makeCurrent.Checked
                    ? "Installed. Festival of Lights is your screensaver and starts after " + wait.Value + " idle minute" + (wait.Value == 1 ? "" : "s") + ". Click Preview to see it now."
                    : "Installed. Pick \"FestivalOfLights\" in Screen saver settings whenever you like.";
                primary.Text = "Reinstall";
                // These buttons exist only in install mode, which is the only mode that reaches
                // DoInstall.
                preview.Visible = true; settings.Visible = true;
            }
            catch (Exception e)
            {
                Log.Write("install failed: " + e);
                status.ForeColor = Color.DarkRed;
                status.Text = "Install failed: " + e.Message + "\nDetails: " + Log.FilePath;
            }
            finally
            {
                // Safe to delete here because RunElevated waited for the elevated process to
                // finish with the file.
                try { File.Delete(tmp); } catch { }
                Busy(false);
            }
        }

        void DoUninstall()
        {
            Busy(true);
            try
            {
                Log.Write("uninstall from " + Application.ExecutablePath);
                if (!RunElevated("/elevated-uninstall", ""))
                {
                    status.ForeColor = Color.DarkRed;
                    status.Text = "Uninstall needs your permission to remove the screensaver from Windows. Click Uninstall again and choose Yes.";
                    return;
                }
                // Per-user cleanup runs only after the machine-wide removal succeeded.
                User.Remove();
                status.ForeColor = Color.FromArgb(0, 110, 50);
                status.Text = "Festival of Lights has been removed.";
                // After a successful uninstall the button is hidden, so the finally block below
                // leaves it disabled.
                primary.Enabled = false; primary.Visible = false;
            }
            catch (Exception e)
            {
                Log.Write("uninstall failed: " + e);
                status.ForeColor = Color.DarkRed;
                status.Text = "Uninstall failed: " + e.Message + "\nDetails: " + Log.FilePath;
            }
            finally { UseWaitCursor = false; if (primary.Visible) primary.Enabled = true; }
        }
    }

    static class Program
    {
        /// <summary>
        /// Set before any logging in the elevated process, so every log line from it is tagged.
        /// </summary>
        public static bool Elevated;

        [STAThread]
        static int Main(string[] args)
        {
            // Lowercased so that switches such as "/Uninstall" from the registry entry still
            // match.
            string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (mode.StartsWith("/elevated-"))
            {
                Elevated = true;
                // Reuses the unelevated process's log file, because the elevated process may
                // resolve a different temp folder.
                if (args.Length > 1) Log.FilePath = args[1];
                try
                {
                    Log.Write("started " + mode);
                    if (mode == "/elevated-install")
                    {
                        Admin.Install(args[3], args[2]);
                        return 0;
                    }
                    if (mode == "/elevated-uninstall")
                    {
                        Admin.Uninstall();
                        return 0;
                    }
                    // Exit codes: 0 success, 2 exception, 3 unrecognised elevated mode.
                    // RunElevated treats any nonzero code as failure.
                    return 3;
                }
                catch (Exception e)
                {
                    Log.Write("FAILED: " + e);
                    return 2;
                }
            }
            // Must run before any window is created to take effect, and failures are ignored.
            try { Native.SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            // Any argument other than /uninstall (or none) opens the install dialog.
            Application.Run(new SetupForm(mode == "/uninstall"));
            return 0;
        }
    }
}
