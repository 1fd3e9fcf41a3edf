using System;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Collections.Generic;

namespace TalteVik.Client
{
    // 主窗口：登录账号 → 领取试用/点击连接 → 客户端自动接管系统代理。
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Local port the bridge listens on; the same value forms ProxyEndpoint, the system proxy
        /// setting, and the port probed by WaitProxyPort and the guard timer.
        /// </summary>
        const int ProxyPort = 10801;
        /// <summary>
        /// Carries the session token; every server call below goes through this one instance.
        /// </summary>
        readonly Api _api;
        /// <summary>
        /// Created once and never replaced, so RebuildForLanguage re-adds the same boxes and any
        /// typed text survives a language switch.
        /// </summary>
        readonly TextBox _user = new TextBox(), _pass = new TextBox(), _invite = new TextBox();
        readonly Label _status = new Label(), _expiry = new Label();
        readonly TextBox _log = new TextBox();
        readonly Label _notice = new Label();
        readonly ToolTip _tip = new ToolTip();
        NotifyIcon _tray;
        /// <summary>
        /// Bridge process owned by this form; StopConnect kills and disposes it and sets the field
        /// back to null.
        /// </summary>
        Process _bridge;
        /// <summary>
        /// True only after the bridge passed the port wait and the proxied request check and the
        /// system proxy was set; StopConnect clears it first.
        /// </summary>
        bool _on;
        /// <summary>
        /// Watchdog timer, created on the first connect and afterwards only stopped and restarted.
        /// </summary>
        System.Windows.Forms.Timer _guard;
        Button _connBtn;
        Label _connState;
        GroupBox _loginBox, _accountBox;
        Label _acctName, _acctDays;
        /// <summary>
        /// Set only by the tray Exit item, so that FormClosing lets the close go through instead of
        /// hiding the window.
        /// </summary>
        bool _reallyExit;
        ComboBox _langBox;
        ContextMenuStrip _trayMenu;
        Label _scopeTip, _lineLabel;
        ComboBox _lineBox;
        /// <summary>
        /// _lineIds, _lineHosts and _linePorts are parallel lists: one index describes one line and
        /// matches that line's position in _lineBox.
        /// </summary>
        List<string> _lineIds = new List<string>();
        List<string> _lineHosts = new List<string>();
        List<int> _linePorts = new List<int>();
        /// <summary>
        /// Selected line id, empty until LoadLines or the combo box picks one; ApplyLine copies its
        /// host and port into _lineHost and _linePort.
        /// </summary>
        string _lineId = "";
        string _lineHost = "";
        /// <summary>
        /// Zero means no line is active, so ActivePort falls back to the fixed gateway port.
        /// </summary>
        int _linePort = 0;

        // server address: env override first, otherwise the fixed official host.
        internal static string ServerUrl
        {
            get
            {
                // A blank or whitespace-only value is ignored; a set value is trimmed but not
                // checked, and ServerHost falls back to the built-in host when it is not a valid
                // URI.
                string env = Environment.GetEnvironmentVariable("TALTEVIK_SERVER");
                if (!string.IsNullOrWhiteSpace(env)) return env.Trim();
                return "https://" + "vpn.tunnel.example";
            }
        }

        public MainForm()
        {
            // The language must be initialised before any I18n.T call below, because every control
            // text is looked up when the control is built.
            I18n.Init();
            _api = new Api(ServerUrl);
            Text = I18n.T("desk.title");
            ClientSize = new Size(560, 720);
            MinimumSize = new Size(500, 680);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            BackColor = Color.FromArgb(248, 249, 251);
            Font = new Font("Microsoft YaHei UI", 9F);

            // Each Build method adds its controls at fixed pixel positions. BuildTray runs last
            // and is not repeated on a language switch, because the tray icon is not in Controls.
            BuildHeader();
            BuildLogin();
            BuildInvite();
            BuildNotices();
            BuildFooter();
            BuildTray();

            // closing the window parks the app in the tray; the client keeps
            // running. Real exit is via the tray menu, or a Windows logoff or shutdown.
            FormClosing += (s, e) =>
            {
                // Closing becomes hiding only while the tray icon exists and Windows is not
                // shutting down. In every other case the connection is torn down so the system
                // proxy is not left pointing at a dead bridge.
                if (!_reallyExit && _tray != null && e.CloseReason != CloseReason.WindowsShutDown)
                {
                    e.Cancel = true;
                    HideToTray();
                    return;
                }
                // StopConnect may already have run from the tray Exit item; running it twice is
                // harmless because it nulls _bridge and ignores proxy errors.
                StopConnect();
                if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
            };

            // reclaim a proxy a previous crashed instance left pointing at a
            // dead local bridge port before we touch anything.
            CleanupStaleProxy();

            // crash/abnormal exit must not strand the user with a broken proxy
            AppDomain.CurrentDomain.UnhandledException += (s, e) => { try { SysProxy.Disable(); } catch { } };
            // Exceptions thrown on the UI thread arrive here instead; the disable call is wrapped
            // so a failure inside it cannot throw again from the handler.
            Application.ThreadException += (s, e) => { try { SysProxy.Disable(); } catch { } };

            // A saved token means a previous session, so the account is fetched at once;
            // RefreshAccount clears the token if the server no longer accepts it.
            string tok = Store.LoadToken();
            if (!string.IsNullOrEmpty(tok))
            {
                _api.Token = tok;
                RefreshAccount();
            }
            else
            {
                // The last-session record has the form name|expiry, and only the part before the
                // first bar prefills the account box. Saved credentials, when present, replace
                // that name and also fill the password.
                string last = Store.LoadLast();
                if (last.Contains("|")) _user.Text = last.Split('|')[0];
                var cred = Store.LoadCredentials();
                if (cred.Item1.Length > 0) { _user.Text = cred.Item1; _pass.Text = cred.Item2; }
                SetStatus(I18n.T("desk.needLogin"), false);
            }
            // The plan decides the line list, so it is asked for once the token is in place.
            LoadLines();
        }

        /// <summary>
        /// Builds the title, subtitle, language picker and the shared status and expiry labels;
        /// _status and _expiry are readonly instances, so a rebuild only re-adds and restyles them.
        /// </summary>
        void BuildHeader()
        {
            Icon = AppIcon.Create();
            var brand = new Label { Text = I18n.T("desk.brand"), Font = new Font("Microsoft YaHei UI", 18F, FontStyle.Bold), ForeColor = Color.FromArgb(26, 122, 255), AutoSize = true, Location = new Point(24, 18) };
            var sub = new Label { Text = I18n.T("desk.subtitle"), AutoSize = true, ForeColor = Color.FromArgb(110, 118, 130), Location = new Point(26, 54) };
            var sep = new Panel { Height = 1, BackColor = Color.FromArgb(226, 231, 238), Location = new Point(24, 82), Width = 512 };
            Controls.AddRange(new Control[] { brand, sub, sep });
            _langBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(430, 22), Size = new Size(110, 24), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            _langBox.Items.AddRange(new object[] { I18n.T("desk.langAuto"), I18n.T("desk.langZh"), I18n.T("desk.langEn") });
            // The same mapping is used in both directions: 0 is auto, 1 is zh, 2 is en. The index
            // is set before the handler is attached, so this line does not trigger a rebuild.
            _langBox.SelectedIndex = I18n.Preference == "zh" ? 1 : I18n.Preference == "en" ? 2 : 0;
            _langBox.SelectedIndexChanged += (s, e) =>
            {
                string next = _langBox.SelectedIndex == 1 ? "zh" : _langBox.SelectedIndex == 2 ? "en" : "auto";
                // Picking the language that is already in use does nothing, which avoids a
                // needless full rebuild.
                if (next == I18n.Preference) return;
                I18n.SetLanguage(next);
                RebuildForLanguage();
            };
            Controls.Add(_langBox);
            _status.Location = new Point(26, 92); _status.AutoSize = true; _status.Font = new Font(Font.FontFamily, 10F, FontStyle.Bold);
            Controls.Add(_status);
            _expiry.Location = new Point(26, 116); _expiry.AutoSize = true; _expiry.ForeColor = Color.FromArgb(110, 118, 130);
            Controls.Add(_expiry);
        }

        void BuildLogin()
        {
            // The login and account boxes share one position; SetLoggedIn shows exactly one of
            // them.
            _loginBox = new GroupBox { Text = I18n.T("desk.loginBox"), Location = new Point(24, 146), Size = new Size(512, 214), ForeColor = Color.FromArgb(64, 72, 84), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            AddField(_loginBox, I18n.T("desk.account"), _user, 24, 28);
            AddField(_loginBox, I18n.T("desk.password"), _pass, 24, 70);
            _pass.UseSystemPasswordChar = true;
            AddField(_loginBox, I18n.T("desk.inviteCode"), _invite, 24, 112);
            var login = MakeButton(I18n.T("desk.login"), 24, 158, 96);
            login.Click += (s, e) => DoLogin();
            var reg = MakeButton(I18n.T("desk.register"), 140, 158, 150);
            reg.Click += (s, e) => DoRegister();
            _loginBox.Controls.AddRange(new Control[] { login, reg }); Controls.Add(_loginBox);
            Tip(_invite, I18n.T("desk.inviteTip"));

            // Starts hidden; ApplyAccount makes it visible after a successful /api/me, login or
            // register.
            _accountBox = new GroupBox { Text = I18n.T("desk.myAccount"), Location = new Point(24, 146), Size = new Size(512, 330), ForeColor = Color.FromArgb(64, 72, 84), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Visible = false };
            _acctName = new Label { AutoSize = true, Location = new Point(24, 36), Font = new Font(Font.FontFamily, 15F, FontStyle.Bold), ForeColor = Color.FromArgb(38, 46, 58) };
            _acctDays = new Label { AutoSize = true, Location = new Point(26, 74), ForeColor = Color.FromArgb(110, 118, 130) };
            _connBtn = new Button { Text = I18n.T("desk.connect"), Location = new Point(24, 112), Size = new Size(200, 40), BackColor = Color.FromArgb(26, 122, 255), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font(Font.FontFamily, 11F, FontStyle.Bold) };
            _connBtn.FlatAppearance.BorderSize = 0;
            _connBtn.Click += (s, e) => ToggleConnect();
            _connState = new Label { Text = I18n.T("desk.notConnected"), Location = new Point(240, 122), AutoSize = true, ForeColor = Color.FromArgb(110, 118, 130) };
            _scopeTip = new Label { Text = I18n.T("desk.scopeTip"), Location = new Point(24, 224), Size = new Size(464, 74), ForeColor = Color.FromArgb(90, 102, 117), Font = new Font(Font.FontFamily, 8F), UseMnemonic = false };
            _accountBox.Controls.Add(_scopeTip);
            _lineLabel = new Label { Text = I18n.T("desk.line"), Location = new Point(24, 196), AutoSize = true, ForeColor = Color.FromArgb(90, 102, 117) };
            _accountBox.Controls.Add(_lineLabel);
            _lineBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(76, 192), Size = new Size(180, 24) };
            // Picking a line saves it and updates host and port at once. A running bridge keeps
            // its old target until the next connect, because StartConnect reads ActiveHost and
            // ActivePort only when it starts the bridge.
            _lineBox.SelectedIndexChanged += (s, e) =>
            {
                // Guards against the -1 index left after Items.Clear and against an index beyond
                // the id list.
                if (_lineIds == null || _lineBox.SelectedIndex < 0 || _lineBox.SelectedIndex >= _lineIds.Count) return;
                string id = _lineIds[_lineBox.SelectedIndex];
                // Choosing the same id again, as when LoadLines restores the current line after a
                // rebuild, changes nothing.
                if (id == _lineId) return;
                _lineId = id;
                Store.SaveLine(id);
                ApplyLine();
            };
            _accountBox.Controls.Add(_lineBox);
            var logout = MakeButton(I18n.T("desk.switchAccount"), 24, 274, 200);
            logout.Click += (s, e) => DoLogout();
            var hide = MakeButton(I18n.T("desk.hideToTray"), 240, 274, 160);
            hide.Click += (s, e) => HideToTray();
            var priv = new Label { Text = I18n.T("desk.privacy"), AutoSize = true, Location = new Point(26, 96), Font = new Font(Font.FontFamily, 8.5F), ForeColor = Color.FromArgb(44, 130, 96) };
            _accountBox.Controls.AddRange(new Control[] { _acctName, _acctDays, priv, _connBtn, _connState, logout, hide });
            // The tip's box reaches under the buttons below it; it stays behind them so they can be clicked.
            _scopeTip.SendToBack();
            Controls.Add(_accountBox);
        }

        /// <summary>
        /// Only swaps which box is visible; status labels and the rest of the window stay as they
        /// are.
        /// </summary>
        void SetLoggedIn(bool loggedIn)
        {
            if (_loginBox != null) _loginBox.Visible = !loggedIn;
            if (_accountBox != null) _accountBox.Visible = loggedIn;
        }

        /// <summary>
        /// Host:port string passed to the system proxy and to the test requests; the guard compares
        /// the current system proxy against it, ignoring case.
        /// </summary>
        string ProxyEndpoint { get { return "127.0.0.1:" + ProxyPort; } }

        void ToggleConnect()
        {
            // _on is true only after a fully verified connect, so after any failed attempt the
            // button stays on the connect path.
            if (_on) StopConnect(); else StartConnect();
        }

        // fetch the per-account tunnel credentials from the server and start
        // the local SOCKS5+HTTP CONNECT bridge to the server's SOCKS5 inbound.
        void StartConnect()
        {
            // Credentials come from the socks5 object of /api/tunnel; if that object is missing,
            // both values stay empty and the relogin message below is shown.
            string user = "", pass = "";
            try
            {
                var tun = _api.Get("/api/tunnel");
                var socks = Obj(tun, "socks5");
                if (socks != null) { user = Str(socks, "username"); pass = Str(socks, "password"); }
            }
            catch (ApiError ex)
            {
                string msg;
                // Known error codes map to specific messages; any other code shows the generic
                // text followed by the server's message.
                switch (ex.Code)
                {
                    case "subscription_expired": msg = I18n.T("desk.expired"); break;
                    case "unauthenticated": msg = I18n.T("desk.sessionExpired"); break;
                    case "tunnel_unavailable": case "tunnel_failed": msg = I18n.T("desk.serverBusy"); break;
                    default: msg = I18n.T("desk.noCredentials") + ex.Message; break;
                }
                MessageBox.Show(this, msg + I18n.T("desk.retryHint"), I18n.T("desk.noCredentialsTitle"));
                return;
            }
            // Nothing has been started yet, so returning here needs no cleanup.
            if (user.Length == 0 || pass.Length == 0)
            {
                MessageBox.Show(this, I18n.T("desk.reloginHint"), I18n.T("desk.noCredentialsTitle"));
                return;
            }

            // The bridge executable must sit in the application's base directory; this check runs
            // before any process is started or the proxy is changed.
            string bridgeExe = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qingti-proxy.exe");
            if (!System.IO.File.Exists(bridgeExe))
            {
                MessageBox.Show(this, I18n.T("desk.bridgeMissing"), I18n.T("desk.noCredentialsTitle"));
                return;
            }

            try
            {
                // No console window and no shell, so that output can be redirected; user name and
                // password go on the command line, quoted with EscapeArg.
                _bridge = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = bridgeExe,
                        Arguments = string.Format("-listen 127.0.0.1:{0} -socks {1}:442 -user \"{2}\" -pass \"{3}\"",
                            ProxyPort, ServerHost, EscapeArg(user), EscapeArg(pass)),
                        CreateNoWindow = true, UseShellExecute = false,
                        RedirectStandardOutput = true, RedirectStandardError = true
                    }
                };
                // These are the arguments the bridge is actually started with: listen on the local
                // port, dial the active line or the server defaults, pass this process's id with
                // -parent-pid, and add -disable-proxy-on-exit.
                _bridge.StartInfo.Arguments = string.Format(
                    "-listen 127.0.0.1:{0} -socks {1}:{2} -user \"{3}\" -pass \"{4}\" -parent-pid {5} -disable-proxy-on-exit",
                    ProxyPort, ActiveHost, ActivePort, EscapeArg(user), EscapeArg(pass), Process.GetCurrentProcess().Id);
                _bridge.Start();
                // The redirected output is read and dropped, so a full pipe cannot stall the bridge.
                _bridge.BeginOutputReadLine();
                _bridge.BeginErrorReadLine();
                // Exited fires on a thread-pool thread, so the handler moves to the UI thread with
                // BeginInvoke and is skipped once the window handle is gone.
                _bridge.EnableRaisingEvents = true;
                _bridge.Exited += (s, e) =>
                {
                    if (IsHandleCreated)
                    {
                        BeginInvoke((Action)(() =>
                        {
                            // A bridge ended by StopConnect finds _on cleared and changes nothing.
                            // StopConnect resets the button text, so the dead-bridge state is set
                            // afterwards to stay visible.
                            if (!_on) return;
                            StopConnect();
                            SetConnState(I18n.T("desk.proxyDead"), false);
                        }));
                    }
                };

                // wait up to ~4s for the local bridge to actually listen
                if (!WaitProxyPort(4000))
                {
                    // StopConnect kills the bridge; the system proxy has not been changed by this
                    // attempt yet.
                    StopConnect();
                    MessageBox.Show(this, I18n.T("desk.bridgeFail"), I18n.T("desk.noCredentialsTitle"));
                    return;
                }

                // verify traffic really flows through the tunnel before we hand
                // the user a "connected" state - bridge alive is not enough.
                if (!VerifyProxyWorks())
                {
                    StopConnect();
                    MessageBox.Show(this, I18n.T("desk.cannotReach"), I18n.T("desk.cannotReachTitle"));
                    return;
                }

                // The system proxy is changed only here, after both checks, so a failed attempt
                // never sends system traffic to a dead port. _on is set next, before the guard
                // starts, because each guard tick returns early while _on is false.
                SysProxy.Enable(ProxyEndpoint);
                _on = true;
                StartProxyGuard();
                _connBtn.Text = I18n.T("desk.disconnect"); _connBtn.BackColor = Color.FromArgb(196, 62, 62);
                SetConnState(I18n.T("desk.connected"), true);

                // non-blocking: ask the geo API what exit IP the system now
                // uses (through the proxy) and reveal our own IP (direct), so
                // the user can see the proxy is really routing them out.
                CheckExitIpAsync();
            }
            catch (Exception ex)
            {
                // Catches a failed Process.Start and errors from SysProxy.Enable; StopConnect
                // reverts whatever part had already been done.
                StopConnect();
                MessageBox.Show(this, I18n.T("desk.connectFail") + ex.Message, I18n.T("desk.noCredentialsTitle"));
            }
        }

        // escape a value for use inside a double-quoted command-line argument
        static string EscapeArg(string s)
        {
            // Null becomes an empty string, and an empty string is returned as is, so the quoted
            // argument becomes "" on the command line.
            if (string.IsNullOrEmpty(s)) return s ?? "";
            var sb = new StringBuilder();
            // Counts backslashes not yet written. Their meaning depends on the next character:
            // under the Windows command-line rule, backslashes are literal unless they come before
            // a quote.
            int slashes = 0;
            foreach (char c in s)
            {
                if (c == '\\') { slashes++; continue; }
                // Before a quote, every pending backslash is doubled and one more escapes the
                // quote. For example, a, one backslash, quote, b becomes a, three backslashes,
                // quote, b.
                if (c == '"') sb.Append('\\', slashes * 2 + 1).Append('"');
                else sb.Append('\\', slashes).Append(c);
                slashes = 0;
            }
            // Trailing backslashes are doubled because the caller adds a closing quote right after
            // the value, so dir\ becomes dir\\ and the quote stays unescaped.
            sb.Append('\\', slashes * 2);
            return sb.ToString();
        }

        /// <summary>
        /// Can be called at any time, even when nothing is running. It clears _on first so the
        /// Exited handler and the guard tick ignore this shutdown. Then it stops the guard, turns
        /// the system proxy off, and kills and disposes the bridge.
        /// </summary>
        void StopConnect()
        {
            _on = false;
            StopProxyGuard();
            try { SysProxy.Disable(); } catch { }
            // Kill may throw if the process ends in the meantime; that is swallowed, and the
            // object is disposed and dropped either way.
            if (_bridge != null) { try { if (!_bridge.HasExited) _bridge.Kill(); } catch { } _bridge.Dispose(); _bridge = null; }
            if (_connBtn != null) { _connBtn.Text = I18n.T("desk.connect"); _connBtn.BackColor = Color.FromArgb(26, 122, 255); }
            SetConnState(I18n.T("desk.notConnected"), false);
        }

        /// <summary>
        /// Every control is rebuilt with texts in the new language. The tray icon and its menu
        /// survive Controls.Clear, so only their texts are updated. The fields nulled here are
        /// recreated by the Build methods. The bridge and system proxy are left running; wasOn
        /// restores the button look and the connected state.
        /// </summary>
        void RebuildForLanguage()
        {
            bool wasOn = _on;
            SuspendLayout();
            try
            {
                // Clear removes the old controls without disposing them. The readonly fields
                // (status, expiry, log, notice and the input boxes) are re-added by the Build
                // methods with their contents kept.
                Controls.Clear();
                _connBtn = null;
                _connState = null;
                _loginBox = null;
                _accountBox = null;
                _acctName = _acctDays = null;
                Text = I18n.T("desk.title");
                BuildHeader();
                BuildLogin();
                BuildInvite();
                BuildNotices();
                BuildFooter();
                BuildTrayMenuText();
                // LoadLines refills the new line combo box; because _lineId survives the rebuild,
                // the restored selection matches it and nothing is saved again.
                LoadLines();
                // Login state is read from Store rather than from _api, so a token already cleared
                // on disk brings back the login box.
                string token = Store.LoadToken();
                bool logged = !string.IsNullOrEmpty(token);
                SetLoggedIn(logged);
                if (logged) RefreshAccount(); else SetStatus(I18n.T("desk.needLogin"), false);
                if (wasOn && _connBtn != null)
                {
                    _connBtn.Text = I18n.T("desk.disconnect");
                    _connBtn.BackColor = Color.FromArgb(214, 69, 69);
                    SetConnState(I18n.T("desk.connected"), true);
                }
            }
            finally { ResumeLayout(true); }
        }

        /// <summary>
        /// Menu items carry no key, so each is found by its current text in either language; any
        /// other text, such as the separator's, is left unchanged.
        /// </summary>
        void BuildTrayMenuText()
        {
            if (_trayMenu == null) return;
            for (int i = 0; i < _trayMenu.Items.Count; i++)
            {
                string old = _trayMenu.Items[i].Text;
                if (old == "显示窗口" || old == "Show window") _trayMenu.Items[i].Text = I18n.T("desk.showWindow");
                else if (old == "隐藏窗口" || old == "Hide window") _trayMenu.Items[i].Text = I18n.T("desk.hideWindow");
                else if (old == "退出轻梯" || old == "Exit Qingti") _trayMenu.Items[i].Text = I18n.T("desk.exit");
            }
            if (_tray != null) _tray.Text = I18n.T("desk.brand");
        }

        // pull the viewer's line list (their plan decides what they see) and
        // restore their last choice; fall back to the first line.
        void LoadLines()
        {
            try
            {
                // Any failure, including having no session yet, is swallowed and keeps the
                // previous list and selection. With no list at all, ActiveHost and ActivePort use
                // the server defaults.
                Dictionary<string, object> d = _api.Get("/api/lines");
                List<object> arr = List(d, "lines");
                if (arr == null || arr.Count == 0) return;
                var ids = new List<string>();
                var names = new List<string>();
                var hosts = new List<string>();
                var ports = new List<int>();
                foreach (object o in arr)
                {
                    Dictionary<string, object> l = o as Dictionary<string, object>;
                    if (l == null) continue;
                    string id = Str(l, "id"), host = Str(l, "host"); int port = Int(l, "port");
                    // Entries without an id, a host or a positive port are dropped, which keeps
                    // the three lists aligned with the combo box items.
                    if (id.Length == 0 || host.Length == 0 || port <= 0) continue;
                    ids.Add(id); hosts.Add(host); ports.Add(port);
                    // The display name falls back from region_name to name and then to the id.
                    string label = Str(l, "region_name");
                    if (label.Length == 0) label = Str(l, "name");
                    if (label.Length == 0) label = id;
                    names.Add(label);
                }
                // If every entry was dropped, the old lists stay in place instead of an empty box.
                if (ids.Count == 0) return;
                _lineIds = ids;
                _lineHosts = hosts;
                _linePorts = ports;
                _lineBox.Items.Clear();
                foreach (string n in names) _lineBox.Items.Add(n);
                string saved = Store.LoadLine();
                // A saved id that is no longer offered falls back to the first line.
                int idx = _lineIds.IndexOf(saved);
                if (idx < 0) idx = 0;
                // Items.Clear left the index at -1, so this assignment raises
                // SelectedIndexChanged, which stores and applies the id whenever it differs from
                // _lineId.
                _lineBox.SelectedIndex = idx;
                // Fallback for when that handler did not set _lineId, so a first load still stores
                // and applies a line.
                if (string.IsNullOrEmpty(_lineId))
                {
                    _lineId = _lineIds[idx];
                    Store.SaveLine(_lineId);
                    ApplyLine();
                }
            }
            catch { }
        }

        void ApplyLine()
        {
            // Looks the id up in the parallel lists; an unknown id clears host and port so the
            // server defaults are used.
            int idx = _lineIds.IndexOf(_lineId);
            if (idx < 0) { _lineHost = ""; _linePort = 0; return; }
            _lineHost = _lineHosts[idx];
            _linePort = _linePorts[idx];
        }

        // startup recovery: reclaim a system proxy a previous crashed instance
        // left pointing at a now-dead local bridge port.
        void CleanupStaleProxy()
        {
            try
            {
                string cur = SysProxy.ReadCurrent();
                if (string.IsNullOrEmpty(cur)) return;
                bool ours = cur.IndexOf("127.0.0.1", StringComparison.Ordinal) >= 0 ||
                            cur.IndexOf("localhost", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!ours) return;
                string host = "127.0.0.1";
                int port = ProxyPort;
                int colon = cur.LastIndexOf(':');
                int p;
                if (colon > 0 && int.TryParse(cur.Substring(colon + 1), out p)) port = p;
                if (colon > 0) host = cur.Substring(0, colon);
                // Only a dead port counts as stale; a live listener, whether this bridge or
                // another local tool, is left alone.
                if (!PortIsOpen(host, port))
                {
                    SysProxy.Disable();
                    Log("cleaned stale proxy: " + cur);
                }
            }
            catch { }
        }

        /// <summary>
        /// Connects asynchronously and waits at most 600 ms; a timeout and a refused connection
        /// both return false, and the client is disposed either way.
        /// </summary>
        static bool PortIsOpen(string host, int port)
        {
            try
            {
                using (var c = new TcpClient())
                {
                    var r = c.BeginConnect(host, port, null, null);
                    if (!r.AsyncWaitHandle.WaitOne(600)) return false;
                    c.EndConnect(r);
                    return true;
                }
            }
            catch { return false; }
        }

        // while connected, watch the bridge and the system proxy. If the bridge
        // dies, disconnect; if another tool rewrites the system proxy, restore ours.
        void StartProxyGuard()
        {
            if (_guard == null)
            {
                // Ticks every 5 seconds on the UI thread, so StopConnect and the message box run
                // there directly.
                _guard = new System.Windows.Forms.Timer { Interval = 5000 };
                _guard.Tick += (s, e) =>
                {
                    if (!_on) return;
                    try
                    {
                        // The bridge counts as up only if the process is alive and its port
                        // accepts a connection; if either check fails, the client disconnects.
                        bool bridgeAlive = _bridge != null && !_bridge.HasExited;
                        bool bridgeUp = bridgeAlive && PortIsOpen("127.0.0.1", ProxyPort);
                        if (!bridgeUp)
                        {
                            Log("bridge gone, disconnecting");
                            // StopConnect stops this timer before the message box blocks, so the
                            // tick does not repeat behind the box.
                            StopConnect();
                            MessageBox.Show(this, I18n.T("desk.bridgeDied"), I18n.T("desk.noCredentialsTitle"));
                            return;
                        }
                        string cur = SysProxy.ReadCurrent();
                        // While connected, any other proxy value, including an empty one, is
                        // overwritten with this client's endpoint.
                        if (!string.Equals(cur, ProxyEndpoint, StringComparison.OrdinalIgnoreCase))
                        {
                            SysProxy.Enable(ProxyEndpoint);
                            Log("system proxy reset, restored");
                        }
                    }
                    catch { }
                };
            }
            _guard.Start();
        }

        void StopProxyGuard()
        {
            if (_guard != null) _guard.Stop();
        }

        void SetConnState(string text, bool ok)
        {
            // Green for a working connection and grey otherwise; nothing happens if the label has
            // not been built.
            if (_connState == null) return;
            _connState.Text = text;
            _connState.ForeColor = ok ? Color.FromArgb(24, 148, 96) : Color.FromArgb(110, 118, 130);
        }

        // a real request through the local proxy. 3 attempts so a flaky
        // egress doesn't trap us in a connect/teardown loop.
        bool VerifyProxyWorks()
        {
            // Blocks the UI thread for up to three requests of 6 seconds each, with a 600 ms pause
            // only after an exception.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://ip-api.com/line?fields=query");
                    req.Proxy = new System.Net.WebProxy(ProxyEndpoint);
                    req.Timeout = 6000;
                    using (var resp = req.GetResponse())
                    using (var sr = new System.IO.StreamReader(resp.GetResponseStream()))
                    {
                        string ip = sr.ReadToEnd().Trim();
                        if (ip.Length >= 7 && ip.IndexOf('.') > 0) return true;
                    }
                }
                catch { System.Threading.Thread.Sleep(600); }
            }
            return false;
        }

        bool WaitProxyPort(int timeoutMs)
        {
            // Loops on plain connects until the deadline, sleeping 150 ms after each refusal, so
            // 4000 ms allows roughly two dozen tries, or fewer if the connects themselves are
            // slow.
            DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < until)
            {
                try
                {
                    using (var c = new System.Net.Sockets.TcpClient())
                    {
                        // A successful connect proves the bridge is listening; the using block
                        // closes the probe connection at once.
                        c.Connect("127.0.0.1", ProxyPort);
                        return true;
                    }
                }
                catch { System.Threading.Thread.Sleep(150); }
            }
            return false;
        }

        // what public IP a plain request gets, through the local proxy or direct.
        string FetchIp(bool useProxy)
        {
            try
            {
                var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://ip-api.com/line?fields=query");
                // With useProxy false the request has no proxy at all, so it bypasses the system
                // proxy this client has just set.
                req.Proxy = useProxy ? new System.Net.WebProxy(ProxyEndpoint) : null;
                req.Timeout = 8000;
                using (var resp = req.GetResponse())
                using (var sr = new System.IO.StreamReader(resp.GetResponseStream()))
                    return sr.ReadToEnd().Trim();
            }
            catch { return ""; }
        }

        // fire-and-forget: once the proxy is up, show what exit IP this account
        // now egresses through. Off the UI thread so connect stays snappy.
        System.Threading.Tasks.Task CheckExitIpAsync()
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Both lookups run one after the other off the UI thread, each taking up to 8
                    // seconds.
                    string viaProxy = FetchIp(true);
                    string direct = FetchIp(false);
                    if (IsHandleCreated) BeginInvoke((Action)(() =>
                    {
                        // Three outcomes: no proxied IP shows a warning state; a known direct IP
                        // that differs shows both addresses; otherwise only the proxied IP is
                        // shown.
                        if (string.IsNullOrEmpty(viaProxy)) SetConnState(I18n.T("desk.connectedNoIp"), false);
                        else if (!string.IsNullOrEmpty(direct) && direct != viaProxy)
                            SetConnState(I18n.T("desk.connectedViaFull").Replace("{0}", viaProxy).Replace("{1}", direct), true);
                        else SetConnState(I18n.T("desk.connectedIp", viaProxy), true);
                    }));
                }
                catch { if (IsHandleCreated) BeginInvoke((Action)(() => SetConnState(I18n.T("desk.connectedIpFail"), false))); }
            });
        }

        // prefer the user's chosen line, else the server host on the fixed SOCKS5 port.
        static string ServerHost { get { try { return new Uri(ServerUrl).Host; } catch { return "vpn.tunnel.example"; } } }
        // fixed SOCKS5 gateway port used when no line is chosen.
        static int ServerSocksPort { get { return 18443; } }
        /// <summary>
        /// A chosen line's host takes priority; an empty _lineHost means the host taken from
        /// ServerUrl.
        /// </summary>
        string ActiveHost { get { return _lineHost.Length > 0 ? _lineHost : ServerHost; } }
        /// <summary>
        /// A line port of 0 means no line is active, which gives the fixed gateway port.
        /// </summary>
        int ActivePort { get { return _linePort > 0 ? _linePort : ServerSocksPort; } }

        void HideToTray()
        {
            // Hide only makes the window disappear; the form, its timer and the bridge keep
            // running.
            Hide();
            if (_tray != null)
                _tray.ShowBalloonTip(2000, I18n.T("desk.brand"), I18n.T("desk.trayTip"), ToolTipIcon.Info);
        }

        void BuildTray()
        {
            _trayMenu = new ContextMenuStrip();
            // Show alone would leave a minimised window minimised, so the state is reset and the
            // window is activated.
            _trayMenu.Items.Add(I18n.T("desk.showWindow"), null, (s, e) => { Show(); WindowState = FormWindowState.Normal; Activate(); });
            _trayMenu.Items.Add(I18n.T("desk.hideWindow"), null, (s, e) => Hide());
            _trayMenu.Items.Add(new ToolStripSeparator());
            _trayMenu.Items.Add(I18n.T("desk.exit"), null, (s, e) =>
            {
                // Disconnects before closing so the system proxy is reset; setting _reallyExit
                // then lets FormClosing go through.
                try { StopConnect(); } catch { }
                _reallyExit = true;
                Close();
            });
            // The tray icon is not part of Controls, so it survives RebuildForLanguage and is
            // disposed only in FormClosing.
            _tray = new NotifyIcon { Icon = AppIcon.Create(), Text = I18n.T("desk.brand"), Visible = true, ContextMenuStrip = _trayMenu };
            _tray.DoubleClick += (s, e) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
        }

        void BuildInvite()
        {
            var box = new GroupBox { Text = I18n.T("desk.myInvites"), Location = new Point(24, 488), Size = new Size(512, 96), ForeColor = Color.FromArgb(64, 72, 84) };
            var btnCreate = MakeButton(I18n.T("desk.createInvite"), 16, 26, 130);
            btnCreate.Click += (s, e) => DoCreateInvite();
            var btnList = MakeButton(I18n.T("desk.viewInvites"), 156, 26, 130);
            btnList.Click += (s, e) => DoListInvites();
            var btnCopy = MakeButton(I18n.T("desk.copyShare"), 296, 26, 130);
            // Copy-share creates a fresh invite; DoCreateInvite also copies that invite's share
            // text to the clipboard.
            btnCopy.Click += (s, e) => CopyLatestInvite();
            box.Controls.AddRange(new Control[] { btnCreate, btnList, btnCopy });
            Controls.Add(box);
        }

        void BuildNotices()
        {
            var box = new GroupBox { Text = I18n.T("desk.notices"), Location = new Point(24, 596), Size = new Size(512, 90), ForeColor = Color.FromArgb(64, 72, 84) };
            // _notice is reused across rebuilds, and AutoEllipsis cuts long text to fit the single
            // line.
            _notice.Location = new Point(16, 24); _notice.Size = new Size(460, 20); _notice.AutoEllipsis = true; _notice.Text = I18n.T("desk.noNews");
            var btnRefresh = MakeButton(I18n.T("desk.checkUpdate"), 16, 50, 130);
            btnRefresh.Click += (s, e) => DoCheckNotices();
            var btnSupport = MakeButton(I18n.T("desk.contactSupport"), 156, 50, 110);
            btnSupport.Click += (s, e) => OpenSupport();
            box.Controls.AddRange(new Control[] { _notice, btnRefresh, btnSupport });
            Controls.Add(box);
        }

        void BuildFooter()
        {
            // A borderless, read-only box in the form's background colour: it looks like a label
            // but lets the user select the text.
            _log.Location = new Point(26, 694); _log.Size = new Size(508, 22); _log.BorderStyle = BorderStyle.None; _log.BackColor = BackColor; _log.ForeColor = Color.FromArgb(140, 148, 160); _log.Font = new Font(Font.FontFamily, 8F); _log.ReadOnly = true; _log.TabStop = false;
            Controls.Add(_log);
            // Shows the server address until the first Log call replaces it.
            _log.Text = I18n.T("desk.serverLabel") + ServerUrl;
        }

        void AddField(GroupBox box, string label, TextBox input, int x, int y)
        {
            var l = new Label { Text = label, Location = new Point(x, y + 3), AutoSize = true };
            // The input sits 118 px right of the label, and the label sits 3 px lower so it lines
            // up with the text box.
            input.Location = new Point(x + 118, y);
            input.Size = new Size(340, 24);
            box.Controls.AddRange(new Control[] { l, input });
        }

        /// <summary>
        /// Shared style for the plain secondary buttons; all of them are 30 px tall.
        /// </summary>
        Button MakeButton(string text, int x, int y, int width = 96)
        {
            var b = new Button { Text = text, Location = new Point(x, y), Size = new Size(width, 30), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.FromArgb(38, 46, 58) };
            b.FlatAppearance.BorderColor = Color.FromArgb(206, 214, 226);
            return b;
        }

        void Tip(Control c, string text)
        {
            _tip.SetToolTip(c, text);
        }

        void SetStatus(string text, bool ok)
        {
            // Green for a good state and red otherwise, unlike SetConnState, which uses grey.
            _status.Text = text;
            _status.ForeColor = ok ? Color.FromArgb(24, 148, 96) : Color.FromArgb(196, 62, 62);
        }

        void Log(string text)
        {
            // Only the newest message is kept, prefixed with the local time.
            _log.Text = DateTime.Now.ToString("HH:mm:ss") + "  " + text;
        }

        static List<object> List(Dictionary<string, object> d, string key)
        {
            // A List<object> is returned as is, and any other enumerable is copied into a new
            // list. A string is excluded because it would enumerate as characters. A missing key,
            // null dictionary or non-list value gives null.
            if (d == null) return null;
            object o;
            if (!d.TryGetValue(key, out o)) return null;
            if (o is List<object>) return (List<object>)o;
            var seq = o as System.Collections.IEnumerable;
            if (seq == null || o is string) return null;
            var outList = new List<object>();
            foreach (var item in seq) outList.Add(item);
            return outList;
        }

        static int Int(Dictionary<string, object> d, string key)
        {
            if (d == null) return 0;
            object o;
            // A missing or null value gives 0. Doubles are truncated, so 442.9 becomes 442, and
            // text such as "442" is parsed; anything unparseable gives 0.
            if (!d.TryGetValue(key, out o) || o == null) return 0;
            if (o is int) return (int)o;
            if (o is long) return (int)(long)o;
            if (o is double) return (int)(double)o;
            int x;
            return int.TryParse(Convert.ToString(o), out x) ? x : 0;
        }

        static string Str(Dictionary<string, object> d, string key)
        {
            object o;
            // A missing key or null value gives an empty string, which callers use as the test for
            // an absent value; booleans come back as True or False.
            return d != null && d.TryGetValue(key, out o) && o != null ? Convert.ToString(o) : "";
        }

        static Dictionary<string, object> Obj(Dictionary<string, object> d, string key)
        {
            object o;
            // Null when the key is missing or the value is not a JSON object.
            return d != null && d.TryGetValue(key, out o) ? o as Dictionary<string, object> : null;
        }

        void ApplyAccount(Dictionary<string, object> account)
        {
            if (account == null) return;
            string username = Str(account, "username");
            string daysLeft = Str(account, "days_left");
            string bonus = Str(account, "bonus_days");
            // Parsed booleans turn into the text True; the lower-case form covers a value that
            // arrived as text.
            bool active = Str(account, "active") == "True" || Str(account, "active") == "true";
            string expiresAt = Str(account, "expires_at");
            long ts;
            string expiresText = expiresAt;
            // A numeric expires_at is read as Unix seconds and shown in local time; any other text
            // is shown unchanged.
            if (long.TryParse(expiresAt, out ts))
            {
                var dto = DateTimeOffset.FromUnixTimeSeconds(ts);
                expiresText = dto.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            }
            SetStatus(active ? I18n.T("desk.loggedInDays", daysLeft) : I18n.T("desk.expiredName", username), active);
            _expiry.Text = I18n.T("desk.validUntil", expiresText) + (bonus != "0" ? I18n.T("desk.withBonus", bonus) : "");
            if (_acctName != null) _acctName.Text = username;
            if (_acctDays != null) _acctDays.Text = I18n.T("desk.accountLine").Replace("{0}", daysLeft).Replace("{1}", bonus).Replace("{2}", expiresText);
            // Showing the account box also empties the input boxes, so a saved password does not
            // stay on screen.
            SetLoggedIn(true);
            if (_user != null) _user.Text = "";
            if (_pass != null) _pass.Text = "";
            if (_invite != null) _invite.Text = "";
            // Stores the name and the formatted expiry; the constructor later splits this record
            // at the bar.
            Store.SaveLast(username, expiresText);
        }

        void RefreshAccount()
        {
            try
            {
                // Notices are pulled silently after the account loads, but a new notice still
                // opens a message box.
                var d = _api.Get("/api/me");
                ApplyAccount(d);
                DoCheckNotices(true);
            }
            catch (ApiError ex)
            {
                // Only a rejected session clears the stored token; network or other server errors
                // keep it for the next try.
                if (ex.Code == "unauthenticated")
                {
                    Store.ClearToken();
                    _api.Token = "";
                    SetStatus(I18n.T("desk.sessionGone"), false);
                }
                else
                {
                    SetStatus(I18n.T("desk.netError") + ex.Message, false);
                }
            }
            catch (Exception ex)
            {
                SetStatus(I18n.T("desk.exError") + ex.Message, false);
            }
        }

        void DoLogin()
        {
            try
            {
                // The body is built by hand with JsonQuote so every character of the account and
                // password reaches the server exactly as typed.
                string body = "{\"username\":" + JsonQuote(_user.Text) + ",\"password\":" + JsonQuote(_pass.Text) + "}";
                string u = _user.Text.Trim(), pw = _pass.Text;
                var d = _api.Post("/api/login", body);
                _api.Token = Str(d, "token");
                // The token is saved before the account is applied, so a restart from this point
                // on restores the session.
                Store.SaveToken(_api.Token);
                Store.SaveCredentials(u, pw);
                _pass.Text = "";
                ApplyAccount(Obj(d, "account"));
                // Lines are reloaded because the plan, which is now known, decides which lines are
                // offered.
                LoadLines();
                Log(I18n.T("desk.loggedIn"));
                DoCheckNotices(true);
            }
            catch (ApiError ex)          { SetStatus(I18n.T("desk.loginFail") + ex.Message, false); }
            catch (Exception ex)         { SetStatus(I18n.T("desk.loginError") + ex.Message, false); }
        }

        void DoRegister()
        {
            try
            {
                // device_id comes from DeviceId, a hash of this machine and user.
                string body = "{\"username\":" + JsonQuote(_user.Text) + ",\"password\":" + JsonQuote(_pass.Text) + ",\"invite_code\":" + JsonQuote(_invite.Text) + ",\"device_id\":" + JsonQuote(DeviceId()) + "}";
                string u = _user.Text.Trim(), pw = _pass.Text;
                var d = _api.Post("/api/register", body);
                string tok = Str(d, "token");
                // A reply without a token leaves the previous token untouched.
                if (!string.IsNullOrEmpty(tok)) { _api.Token = tok; Store.SaveToken(tok); }
                Store.SaveCredentials(u, pw);
                ApplyAccount(Obj(d, "account"));
                LoadLines();
                SetStatus(I18n.T("desk.regOk", Str(d, "trial_days")), true);
                Log("registered, invite reward: " + Str(d, "reward_granted_to_inviter"));
                DoCheckNotices(true);
            }
            catch (ApiError ex)          { SetStatus(I18n.T("desk.regFail") + ex.Message, false); }
            catch (Exception ex)         { SetStatus(I18n.T("desk.regError") + ex.Message, false); }
        }

        void DoLogout()
        {
            // Disconnecting comes first so the system proxy is reset before the session is
            // dropped.
            StopConnect();
            Store.ClearCredentials();
            Store.ClearToken();
            _api.Token = "";
            SetLoggedIn(false);
            SetStatus(I18n.T("desk.needLoginShort"), false);
            _expiry.Text = "";
            _notice.Text = I18n.T("desk.noNews");
        }

        void DoCreateInvite()
        {
            try
            {
                var d = _api.Post("/api/invite", "{}");
                string code = Str(d, "code");
                // The share link is the server URL without a trailing slash, followed by
                // /me?invite= and the server-issued code.
                string link = ServerUrl.TrimEnd('/') + "/me?invite=" + code;
                string text = I18n.T("desk.shareText").Replace("{0}", link).Replace("{1}", code);
                Clipboard.SetText(text);
                Log("invite created: " + code);
                MessageBox.Show(this, I18n.T("desk.inviteCreatedShort", code), I18n.T("desk.inviteReady"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (ApiError ex)          { Log(I18n.T("desk.inviteFail") + ex.Message); }
            catch (Exception ex)         { Log(I18n.T("desk.inviteError") + ex.Message); }
        }

        void DoListInvites()
        {
            try
            {
                var d = _api.Get("/api/invites");
                // Only a List<object> value counts; anything else is treated as having no invites.
                object raw; var list = d.TryGetValue("invites", out raw) ? raw as List<object> : null;
                if (list == null || list.Count == 0) { MessageBox.Show(this, I18n.T("desk.noInvites"), I18n.T("desk.inviteRecords")); return; }
                var sb = new System.Text.StringBuilder();
                foreach (object o in list)
                {
                    var r = o as Dictionary<string, object>;
                    // The used flag is compared with True, the text form of a parsed boolean.
                    if (r != null) sb.AppendLine(Str(r, "code") + "  " + (Str(r, "used") == "True" ? I18n.T("desk.usedYes") : I18n.T("desk.usedNo")));
                }
                MessageBox.Show(this, sb.ToString(), I18n.T("desk.inviteRecords"));
            }
            catch (ApiError ex)          { Log(I18n.T("desk.queryFail") + ex.Message); }
        }

        void CopyLatestInvite()
        {
            DoCreateInvite();
        }

        /// <summary>
        /// silent only hides the empty-list message and errors; when notices exist, they are always
        /// shown in a message box and then marked read.
        /// </summary>
        void DoCheckNotices(bool silent = false)
        {
            try
            {
                var d = _api.Get("/api/notices");
                object raw; var list = d.TryGetValue("notices", out raw) ? raw as List<object> : null;
                if (list == null || list.Count == 0) { if (!silent) MessageBox.Show(this, I18n.T("desk.noNotices"), I18n.T("desk.support")); return; }
                var sb = new System.Text.StringBuilder();
                var ids = new System.Text.StringBuilder();
                foreach (object o in list)
                {
                    var n = o as Dictionary<string, object>;
                    if (n == null) continue;
                    // Notices targeted at * are tagged as general notices, and all others as
                    // support replies.
                    sb.AppendLine("[" + (Str(n, "target") == "*" ? I18n.T("desk.tagNotice") : I18n.T("desk.tagSupport")) + "] " + Str(n, "body"));
                    if (ids.Length > 0) ids.Append(",");
                    ids.Append(Str(n, "id"));
                }
                _notice.Text = I18n.T("desk.newMessages", list.Count);
                MessageBox.Show(this, sb.ToString(), I18n.T("desk.noticeTitle"));
                // Ids are joined with commas inside a JSON array without quotes, and the post is
                // sent only after the user closes the message box.
                _api.Post("/api/notices/read", "{\"ids\":[" + ids + "]}");
            }
            catch (ApiError ex)          { if (!silent) Log(I18n.T("desk.pullFail") + ex.Message); }
            catch (Exception ex)         { if (!silent) Log(I18n.T("desk.pullError") + ex.Message); }
        }

        void OpenSupport()
        {
            // Modal dialog; after a submitted ticket, notices are fetched silently so any reply
            // already waiting is shown.
            using (var f = new SupportForm(_api))
            {
                f.ShowDialog(this);
                if (f.TicketSubmitted) DoCheckNotices(true);
            }
        }

        string DeviceId()
        {
            // Built only from the machine name, user name and OS version text, so the id stays the
            // same between runs but changes if any of these changes.
            string basis = Environment.MachineName + "|" + Environment.UserName + "|" + Environment.OSVersion.VersionString;
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(basis));
                var sb = new System.Text.StringBuilder("win-");
                // The first 10 hash bytes as two hex digits each give 20 characters, so the id is
                // win- followed by 20 hex digits, 24 characters in all.
                for (int i = 0; i < 10; i++) sb.Append(bytes[i].ToString("x2"));
                return sb.ToString();
            }
        }

        // JSON-string escape: account/password must keep exact chars.
        internal static string JsonQuote(string s)
        {
            // Null is encoded as an empty JSON string.
            if (s == null) s = "";
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            // Wraps the result in quotes, so a"b becomes "a\"b".
            return sb.Append('"').ToString();
        }
    }
}
