/*
 * A Windows Forms window that lets a user enter network, login and password, start a tunnel child
 * process, watch its log and act on a peer address while the process runs. Connect picks a release
 * (fresh or the last good one), installs it through Engine, obtains a profile through JoinClient,
 * starts the process and falls back to the cached release on certain failures. Output and exit
 * events from the child reach the UI thread through Post, where OnLog and the Exited handler
 * update the shared state key, tunnel and profile. RefreshState turns those fields plus busy into
 * label text and enabled flags, and SetLanguage rewrites every registered caption before calling
 * it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VirgaPreview
{
    sealed class VirgaWindow : Form
    {
        static readonly Color Ink = Color.FromArgb(16, 27, 42), Panel = Color.FromArgb(28, 43, 63),
            Line = Color.FromArgb(64, 81, 104), Light = Color.FromArgb(235, 243, 251),
            Muted = Color.FromArgb(174, 190, 207), Lime = Color.FromArgb(216, 252, 104);

        readonly Engine engine = new Engine();
        /// <summary>
        /// Maps each captioned control to its Words key so SetLanguage can rewrite its text; a
        /// control can be registered only once because Dictionary.Add throws on a duplicate key.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<Control, string> copy = new System.Collections.Generic.Dictionary<Control, string>();
        /// <summary>
        /// Keyed by the same strings as the tray menu items ("show", "stop", "quit"), which double
        /// as Words keys for their captions.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, ToolStripMenuItem> menuCopy
            = new System.Collections.Generic.Dictionary<string, ToolStripMenuItem>();
        readonly NotifyIcon tray = new NotifyIcon();
        readonly ToolTip hints = new ToolTip();
        readonly Label status = Label(14, true), detail = Label(10, false);
        readonly TextBox peer = new TextBox(), log = new TextBox();
        readonly TextBox networkInput = new TextBox(), loginInput = new TextBox(), passwordInput = new TextBox();
        readonly Button ru = Button("RU"), en = Button("EN");
        Button connect, stop, check, shares, copyIp;
        Profile profile;
        Process tunnel;
        /// <summary>
        /// A Words key shown in the status label; it moves through updating, starting, waiting,
        /// connected and stopped.
        /// </summary>
        string state = "idle";
        /// <summary>
        /// busy is true only while Connect runs; exit lets FormClosing proceed instead of hiding
        /// the window to the tray.
        /// </summary>
        bool english, busy, exit;

        internal VirgaWindow()
        {
            Text = "Virga Mesh"; Icon = SystemIcons.Application; StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(780, 760); MinimumSize = new Size(752, 728);
            Font = new Font("Segoe UI", 10); BackColor = Ink; ForeColor = Light; AutoScaleMode = AutoScaleMode.Dpi;
            var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9,
                Padding = new Padding(24, 17, 24, 17) };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Rows 0–7 size to their content, and row 8, which holds the log, takes all remaining
            // height.
            for (var i = 0; i < 8; i++) page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(page);
            var header = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Margin = new Padding(0, 0, 0, 8) };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var title = Label(25, true); title.Text = "Virga Mesh";
            var subtitle = Label(10, false); subtitle.ForeColor = Muted; NameCopy(subtitle, "preview");
            header.Controls.Add(Flow(title, subtitle, true), 0, 0);
            header.Controls.Add(Flow(ru, en), 1, 0);
            ru.Click += (a, b) => SetLanguage(false); en.Click += (a, b) => SetLanguage(true);
            page.Controls.Add(header, 0, 0);
            var badge = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false,
                Dock = DockStyle.Top, AutoSize = true, BackColor = Panel, Padding = new Padding(12, 8, 12, 8),
                Margin = new Padding(0, 3, 0, 13) };
            status.ForeColor = Lime; detail.ForeColor = Muted; badge.Controls.Add(status); badge.Controls.Add(detail);
            page.Controls.Add(badge, 0, 1);
            connect = Button(""); stop = Button(""); check = Button(""); shares = Button(""); copyIp = Button("");
            NameCopy(connect, "connect"); NameCopy(stop, "stop"); NameCopy(check, "ping");
            NameCopy(shares, "shares"); NameCopy(copyIp, "copyIp");
            var paste = Button(""); NameCopy(paste, "paste"); paste.Click += (a, b) =>
            {
                // Removes carriage returns and trailing newlines first, so "net\nuser\npass\n"
                // splits into exactly three rows.
                var text = Clipboard.GetText().Replace("\r", "").TrimEnd('\n');
                var rows = text.Split('\n');
                // Accepts three or four rows, ignores a fourth, and applies the same limits as the
                // MaxLength values set below (81, 40, 256).
                if (rows.Length < 3 || rows.Length > 4 || rows[0].Length > 81 || rows[1].Length > 40 || rows[2].Length > 256)
                {
                    Report(new PreviewError("credentials")); return;
                }
                networkInput.Text = rows[0]; loginInput.Text = rows[1]; passwordInput.Text = rows[2];
            };
            connect.BackColor = Lime; connect.ForeColor = Ink; passwordInput.UseSystemPasswordChar = true;
            networkInput.MaxLength = 81; loginInput.MaxLength = 40; passwordInput.MaxLength = 256;
            page.Controls.Add(Field("networkName", networkInput), 0, 2);
            page.Controls.Add(Field("loginName", loginInput), 0, 3);
            page.Controls.Add(Field("passwordName", passwordInput), 0, 4);
            var actions = Flow(connect, stop, paste); actions.Margin = new Padding(0, 5, 0, 13);
            page.Controls.Add(actions, 0, 5); AcceptButton = connect;
            var lanLabel = Label(10, true); NameCopy(lanLabel, "peer"); page.Controls.Add(lanLabel, 0, 6);
            peer.Width = 130; peer.Margin = new Padding(0, 6, 7, 0); peer.BackColor = Panel; peer.ForeColor = Light; peer.BorderStyle = BorderStyle.FixedSingle;
            var lan = Flow(peer, check, shares, copyIp); lan.Margin = new Padding(0, 3, 0, 11);
            page.Controls.Add(lan, 0, 7);
            var logPanel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Margin = new Padding(0) };
            logPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            logPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var journal = Label(10, true); NameCopy(journal, "journal");
            log.Multiline = true; log.ReadOnly = true; log.WordWrap = false; log.ScrollBars = ScrollBars.Both;
            log.Dock = DockStyle.Fill; log.Margin = new Padding(0, 4, 0, 0);
            log.BackColor = Panel; log.ForeColor = Light; log.Font = new Font("Consolas", 9); log.BorderStyle = BorderStyle.FixedSingle;
            logPanel.Controls.Add(journal, 0, 0); logPanel.Controls.Add(log, 0, 1); page.Controls.Add(logPanel, 0, 8);
            connect.Click += async (a, b) => await Connect();
            stop.Click += (a, b) => Disconnect();
            check.Click += async (a, b) => await PingPeer();
            // Opens Explorer on the UNC path \\address, which lists the peer's shared folders.
            shares.Click += (a, b) => WithPeer(ip => Process.Start(new ProcessStartInfo("explorer.exe", "\\\\" + ip) { UseShellExecute = true }));
            copyIp.Click += (a, b) => WithPeer(ip => { Clipboard.SetText(ip.ToString()); Append(T("copied")); });

            var menu = new ContextMenuStrip();
            foreach (var key in new[] { "show", "stop", "quit" }) menu.Items.Add(menuCopy[key] = new ToolStripMenuItem());
            menuCopy["show"].Click += (a, b) => RestoreWindow();
            menuCopy["stop"].Click += (a, b) => Disconnect();
            // Quitting is ignored while Connect is busy; setting exit first stops FormClosing from
            // hiding the window instead of closing it.
            menuCopy["quit"].Click += (a, b) => { if (!busy) { exit = true; Close(); } };
            tray.Icon = Icon; tray.Text = "Virga Mesh"; tray.Visible = true; tray.ContextMenuStrip = menu;
            tray.DoubleClick += (a, b) => RestoreWindow();
            Shown += async (a, b) =>
            {
                // A PreviewError from reading the saved selection is reported and ends the
                // handler; a null result means nothing was saved.
                string[] selection; try { selection = JoinClient.Selection(); }
                catch (PreviewError error) { Report(error); return; }
                if (selection == null) return;
                networkInput.Text = selection[1]; loginInput.Text = selection[2];
                // Connects automatically only when already elevated, because Connect would
                // otherwise relaunch the program with an elevation prompt at startup.
                if (Engine.IsAdministrator()) await Connect();
            };
            FormClosing += (a, b) =>
            {
                // A user close just hides the window to the tray unless exit was set; any other
                // close reason, or quit, falls through to teardown.
                if (b.CloseReason == CloseReason.UserClosing && !exit) { b.Cancel = true; Hide(); return; }
                Disconnect(); tray.Visible = false; tray.Dispose(); engine.Dispose();
            };
            SetLanguage(false);
        }

        static Label Label(int size, bool bold)
        {
            return new Label { AutoSize = true, ForeColor = Light, Margin = new Padding(0, 2, 0, 2),
                Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular) };
        }

        static Button Button(string value)
        {
            var button = new Button { AutoSize = true, Text = value, Padding = new Padding(9, 3, 9, 3),
                Margin = new Padding(0, 2, 7, 2), FlatStyle = FlatStyle.Flat, BackColor = Panel, ForeColor = Light,
                UseVisualStyleBackColor = false };
            button.FlatAppearance.BorderColor = Line; return button;
        }

        static FlowLayoutPanel Flow(params Control[] children)
        {
            var panel = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            panel.Controls.AddRange(children);
            return panel;
        }

        /// <summary>
        /// Same as Flow but can stack its two children top to bottom, as the title and subtitle
        /// are.
        /// </summary>
        static FlowLayoutPanel Flow(Control first, Control second, bool vertical)
        {
            var panel = Flow(first, second);
            if (vertical) panel.FlowDirection = FlowDirection.TopDown;
            return panel;
        }

        Control Field(string key, TextBox input)
        {
            var label = Label(10, true); NameCopy(label, key);
            var row = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Margin = new Padding(0, 2, 0, 4) };
            // Labels get a fixed 210-pixel column and the input box takes the remaining width.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            input.Dock = DockStyle.Top; input.BackColor = Panel; input.ForeColor = Light; input.BorderStyle = BorderStyle.FixedSingle;
            row.Controls.Add(label, 0, 0); row.Controls.Add(input, 1, 0);
            return row;
        }

        void NameCopy(Control control, string key) { copy.Add(control, key); }
        string T(string key) { return Words.Get(key, english); }

        void SetLanguage(bool useEnglish)
        {
            english = useEnglish;
            foreach (var item in copy) item.Key.Text = T(item.Value);
            foreach (var item in menuCopy) item.Value.Text = T(item.Key);
            ru.BackColor = english ? Panel : Lime; ru.ForeColor = english ? Light : Ink;
            en.BackColor = english ? Lime : Panel; en.ForeColor = english ? Ink : Light;
            // The tooltip and accessible names are not in the copy dictionary, so they are set
            // here on each language change.
            hints.SetToolTip(peer, T("peerTip")); networkInput.AccessibleName = T("networkName");
            loginInput.AccessibleName = T("loginName"); passwordInput.AccessibleName = T("passwordName");
            RefreshState();
        }

        void RefreshState()
        {
            var running = tunnel != null;
            status.Text = T(state);
            // Before any profile exists, a first-run hint is shown; afterwards the address and
            // expiry, with the expiry converted to local time and formatted in the short "g"
            // pattern of the chosen culture.
            detail.Text = profile == null ? T("first")
                : string.Format(T("details"), profile.Address, profile.Expires.ToLocalTime().ToString("g",
                    CultureInfo.GetCultureInfo(english ? "en-US" : "ru-RU")));
            // Inputs and Connect stay locked while Connect runs or a tunnel exists; the peer
            // buttons need a running tunnel and no Connect in progress.
            networkInput.Enabled = loginInput.Enabled = passwordInput.Enabled = connect.Enabled = !busy && !running;
            stop.Enabled = running; menuCopy["stop"].Enabled = running; menuCopy["quit"].Enabled = !busy;
            check.Enabled = shares.Enabled = copyIp.Enabled = running && !busy;
        }

        void RestoreWindow() { Show(); WindowState = FormWindowState.Normal; Activate(); }

        void Append(string line)
        {
            // Once the log passes 20000 characters it keeps only the last 14000, so a
            // 20500-character log drops its first 6500 characters before the new line is added.
            if (log.TextLength > 20000) log.Text = log.Text.Substring(log.TextLength - 14000);
            log.AppendText(line + Environment.NewLine);
        }

        void Report(Exception error)
        {
            var known = error as PreviewError;
            // PreviewError codes are looked up as Words keys; any other exception shows the
            // generic "error" text, and its message still goes to the log.
            MessageBox.Show(this, known == null ? T("error") : T(known.Code), Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            if (!string.IsNullOrWhiteSpace(error.Message)) Append(error.Message);
        }

        async Task Connect()
        {
            // The password is not trimmed, while network and login are; an empty network or login
            // stops here.
            var network = networkInput.Text.Trim(); var login = loginInput.Text.Trim(); var password = passwordInput.Text;
            if (network.Length == 0 || login.Length == 0) { Report(new PreviewError("credentials")); return; }
            if (!Engine.IsAdministrator())
            {
                try
                {
                    // Relaunches the executable with the "runas" verb and closes this instance; a
                    // Win32Exception, e.g. from a declined elevation prompt, is reported instead.
                    Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = true,
                        Verb = "runas" });
                    exit = true; Close();
                }
                catch (Win32Exception) { Report(new PreviewError("adminRequired")); }
                return;
            }
            // Clearing profile here keeps OnLog and the peer actions from using the previous
            // session's data during the attempt.
            busy = true; profile = null; state = "updating"; RefreshState();
            try
            {
                var cached = engine.LastGood();
                NebulaRelease candidate;
                // A failed lookup of the latest release falls back to the cached one, and with no
                // cache the whole attempt fails as engineUnavailable.
                try { candidate = await Task.Run(() => NebulaRelease.Latest()); }
                catch
                {
                    if (cached == null) throw new PreviewError("engineUnavailable");
                    candidate = cached; Append(T("usingCache") + " " + candidate.Version);
                }
                // The cached release wins when the candidate is older, or has the same version but
                // a different Digest.
                if (cached != null && (candidate.Version < cached.Version ||
                    candidate.Version == cached.Version && candidate.Digest != cached.Digest))
                {
                    candidate = cached; Append(T("usingCache") + " " + candidate.Version);
                }
                try { await Task.Run(() => engine.InstallRelease(candidate)); }
                catch
                {
                    // If installing a fresh release fails, candidate switches to the cached
                    // release and the block below installs it when engine.Loaded is false; a
                    // failure of the cached release itself is rethrown.
                    if (cached != null && !ReferenceEquals(candidate, cached)) candidate = cached; else throw;
                }
                if (!engine.Loaded)
                {
                    await Task.Run(() => engine.InstallRelease(candidate));
                    Append(T("usingCache") + " " + candidate.Version);
                }
                state = "starting"; RefreshState();
                Process child = null;
                try { profile = await Task.Run(() => JoinClient.Obtain(engine, network, login, password));
                    child = await Task.Run(() => StartChecked(profile)); }
                catch (PreviewError error)
                {
                    // Only a newer candidate that fails with engineFailed, engineTimeout or
                    // profileConfig falls back to the cache, leaving child null; every other error
                    // ends the attempt.
                    if (cached != null && candidate.Version > cached.Version &&
                        (error.Code == "engineFailed" || error.Code == "engineTimeout" ||
                         error.Code == "profileConfig"))
                    {
                        candidate = cached;
                    }
                    else throw;
                }
                // child is null only after that fallback: the cached release is reinstalled, the
                // profile is reloaded from the folder JoinClient.Folder gives for this network and
                // login, and the process is started again.
                if (child == null)
                {
                    await Task.Run(() => engine.InstallRelease(cached));
                    profile = await Task.Run(() => engine.LoadProfile(JoinClient.Folder(network, login)));
                    child = await Task.Run(() => StartChecked(profile));
                    Append(T("usingCache") + " " + candidate.Version);
                }
                // From here the tunnel is live; failures writing the cache or selection are only
                // logged, so they do not stop a running tunnel.
                tunnel = child; passwordInput.Clear();
                try { engine.RememberRelease(candidate); JoinClient.SaveSelection(network, login); }
                catch (System.IO.IOException) { Append(T("cacheWrite")); }
                Append(T("engineReady") + " " + candidate.Version);
                child.OutputDataReceived += (sender, eventArgs) => OnLog(child, eventArgs.Data);
                child.ErrorDataReceived += (sender, eventArgs) => OnLog(child, eventArgs.Data);
                // The exit handler runs on the UI thread and acts only if this child is still the
                // current tunnel, so a child already removed by Disconnect is not disposed twice.
                child.Exited += (a, b) => Post(() => { if (tunnel == child) {
                    tunnel = null; child.Dispose(); state = "stopped"; RefreshState(); } });
                child.BeginOutputReadLine(); child.BeginErrorReadLine();
                // The state stays "waiting" until OnLog sees a handshake; raising events is
                // switched on only after every handler is attached.
                state = "waiting"; child.EnableRaisingEvents = true;
            }
            catch (Exception error)
            {
                // Disconnect kills a tunnel that was already set before the failure; with no
                // tunnel it returns early and the finally block refreshes the controls.
                state = "stopped"; Disconnect(); Report(error);
            }
            finally { busy = false; RefreshState(); }
        }

        Process StartChecked(Profile selected)
        {
            var child = engine.Start(selected);
            // A process still running after 800 ms counts as started; one that exited within that
            // window is disposed and its standard error text becomes the engineFailed detail.
            if (!child.WaitForExit(800)) return child;
            using (child) throw new PreviewError("engineFailed", child.StandardError.ReadToEnd());
        }

        void Post(Action action)
        {
            // Child-process callbacks arrive on other threads; once the window handle is gone
            // there is no UI to update, and a BeginInvoke that fails as the handle is destroyed is
            // ignored.
            if (!IsHandleCreated || IsDisposed) return;
            try { BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }

        void OnLog(Process child, string line)
        {
            // A null line marks the end of the child's output or error stream.
            if (line == null) return;
            Post(() =>
            {
                Append(line);
                // The tunnel counts as connected when a handshake line names the profile's
                // lighthouse address in double quotes, and only for the current child.
                if (tunnel == child && profile != null && line.Contains("Handshake message received") &&
                    line.Contains("\"" + profile.Lighthouse + "\""))
                {
                    state = "connected"; RefreshState();
                }
            });
        }

        void Disconnect()
        {
            // tunnel is cleared before killing the process so its Exited handler sees a different
            // tunnel and leaves the state alone.
            var child = tunnel; tunnel = null;
            if (child == null) return;
            try
            {
                // Waits up to 4 seconds after Kill; an InvalidOperationException, thrown when the
                // process is already gone, is ignored and the handle is still disposed.
                if (!child.HasExited) { child.Kill(); child.WaitForExit(4000); }
            }
            catch (InvalidOperationException) { }
            finally { child.Dispose(); }
            state = "stopped"; RefreshState();
        }

        IPAddress PeerAddress()
        {
            IPAddress address;
            // The peer must parse as an address in the profile's subnet, pass BadHostNumber, and
            // be neither this machine's tunnel address nor the lighthouse; anything else is
            // invalidPeer.
            if (tunnel == null || profile == null || !Engine.TryIp(peer.Text.Trim(), out address) ||
                !Engine.SameSubnet(profile.Address, address) || Engine.BadHostNumber(address) ||
                address.Equals(profile.Address) || address.Equals(profile.Lighthouse))
                throw new PreviewError("invalidPeer");
            return address;
        }

        void WithPeer(Action<IPAddress> action)
        {
            // Any exception from the peer check or the action, e.g. Explorer failing to start, is
            // shown through Report.
            try { action(PeerAddress()); }
            catch (Exception error) { Report(error); }
        }

        async Task PingPeer()
        {
            try
            {
                // The Ping button stays disabled during the 1800 ms ping, and the finally block
                // restores it through RefreshState's usual rules.
                var address = PeerAddress(); check.Enabled = false;
                using (var ping = new Ping())
                {
                    var reply = await ping.SendPingAsync(address, 1800);
                    Append(reply.Status == IPStatus.Success ? string.Format(T("pingOk"), address, reply.RoundtripTime)
                        : string.Format(T("pingFail"), address));
                }
            }
            catch (Exception error) { Report(error); }
            finally { RefreshState(); }
        }
    }
}
