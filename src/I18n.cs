/*
 * Resolves the desktop UI language and serves translated strings by key. Init reads the saved
 * preference from the current user's registry, turns "auto" into zh or en from the UI culture or
 * the user's locale name, and builds a lookup table of built-in pairs overlaid with desk.* keys
 * from locales/<lang>.json beside the executable. SetLanguage runs the same steps after saving the
 * new choice. Until Init runs, _map is empty, so T returns keys unchanged and Current is null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace TalteVik.Client {
  /// <summary>桌面端 i18n：语言包 locales/*.json，仅 desk.* 键。</summary>
  internal static class I18n {
    /// <summary>
    /// Sentinel kept in _lang and the registry; Resolve turns it into zh or en at runtime, so a
    /// saved "auto" follows later system changes.
    /// </summary>
    public const string Auto = "auto";
    const string RegPath = @"Software\TalteVik";
    /// <summary>
    /// LoadPref only yields zh, en or auto, but SetLanguage stores any non-empty string as given,
    /// and Resolve treats such a value like auto.
    /// </summary>
    static string _lang = Auto;   // 用户选择：auto / zh / en
    /// <summary>
    /// A fresh dictionary is built on every LoadMap call rather than the old one being cleared.
    /// </summary>
    static Dictionary<string, string> _map = new Dictionary<string, string>();

    /// <summary>
    /// Null until Init or SetLanguage runs, so IsEnglish is false before then.
    /// </summary>
    public static string Current { get; private set; }          // 实际生效：zh / en
    public static string Preference { get { return _lang; } }
    public static bool IsEnglish { get { return Current == "en"; } }

    /// <summary>
    /// Order matters: Resolve needs the loaded preference, and LoadMap needs the resolved language.
    /// </summary>
    public static void Init() {
      _lang = LoadPref();
      Current = Resolve(_lang);
      LoadMap(Current);
    }

    /// <summary>
    /// Null or empty means auto. The preference is saved before resolving, so the registry keeps
    /// "auto" rather than the resolved language, and a later Init follows the system again.
    /// </summary>
    public static void SetLanguage(string pref) {
      _lang = string.IsNullOrEmpty(pref) ? Auto : pref;
      SavePref(_lang);
      Current = Resolve(_lang);
      LoadMap(Current);
    }

    /// <summary>
    /// UI culture is checked first; the LocaleName value under the user's International settings is
    /// the fallback, so an English UI with a region format such as "zh-TW" still resolves to zh. A
    /// missing value gives null and false, and any exception also gives false, which Resolve turns
    /// into en.
    /// </summary>
    static bool SystemIsChinese() {
      try {
        string two = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        if (string.Equals(two, "zh", StringComparison.OrdinalIgnoreCase)) return true;
        object v = Registry.GetValue(
          @"HKEY_CURRENT_USER\Control Panel\International", "LocaleName", null);
        string name = v as string;
        return name != null && name.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
      } catch { return false; }
    }

    /// <summary>
    /// Example: "zh" returns zh; "auto" on an en-US UI with LocaleName "zh-CN" returns zh; "auto"
    /// with neither Chinese returns en.
    /// </summary>
    static string Resolve(string pref) {
      if (pref == "zh" || pref == "en") return pref;
      return SystemIsChinese() ? "zh" : "en";
    }

    /// <summary>
    /// A missing key, a non-string value, any other text or a registry error all fall back to Auto.
    /// </summary>
    static string LoadPref() {
      try {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegPath)) {
          if (k != null) {
            string v = k.GetValue("Lang") as string;
            if (v == "zh" || v == "en" || v == Auto) return v;
          }
        }
      } catch { }
      return Auto;
    }

    /// <summary>
    /// CreateSubKey opens the key if it already exists; failures are swallowed, so the choice still
    /// applies for this session but is not remembered.
    /// </summary>
    static void SavePref(string pref) {
      try {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath)) {
          if (k != null) k.SetValue("Lang", pref, RegistryValueKind.String);
        }
      } catch { }
    }

    /// <summary>
    /// Built-in pairs go in first, so any key missing from the file, or a missing or unreadable
    /// file, still has a string; file entries then overwrite by key. Example: if en.json held
    /// desk.login = "Log in", T("desk.login") would return that instead of "Sign in".
    /// </summary>
    static void LoadMap(string lang) {
      _map = new Dictionary<string, string>();
      Fill(_map, lang == "en" ? BuiltinEn : BuiltinZh);
      try {
        // Uses the assembly's location, so locales is looked up beside the binary, not in the
        // working directory.
        string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string path = Path.Combine(Path.Combine(exeDir, "locales"), lang + ".json");
        if (File.Exists(path)) {
          // ParseObject fails as a whole before any entry is copied, so a malformed file leaves
          // only the built-in strings.
          var dict = Json.ParseObject(File.ReadAllText(path, Encoding.UTF8));
          foreach (var kv in dict) {
            // Null values are skipped so they don't blank a built-in string; numbers and booleans
            // are turned into text by Convert.ToString.
            if (kv.Value == null) continue;
            // 只取桌面端的键
            if (kv.Key.StartsWith("desk.")) _map[kv.Key] = Convert.ToString(kv.Value);
          }
        }
      } catch { }
    }

    /// <summary>
    /// Each inner array is [key, value]; a later duplicate key overwrites the earlier one.
    /// </summary>
    static void Fill(Dictionary<string, string> d, string[][] pairs) {
      foreach (var p in pairs) d[p[0]] = p[1];
    }

    /// <summary>
    /// A missing key returns the key itself, so a gap shows up as text in the UI instead of
    /// throwing.
    /// </summary>
    public static string T(string key) {
      string v;
      return _map.TryGetValue(key, out v) ? v : key;
    }

    /// <summary>
    /// arg0 fills {0} in the translated template; a template without {0} comes back unchanged.
    /// </summary>
    public static string T(string key, object arg0) {
      return string.Format(T(key), arg0);
    }

    // —— 内置兜底（语言包加载失败时）——
    static readonly string[][] BuiltinZh = {
      new[] { "desk.title", "轻梯 · 账号中心" },
      new[] { "desk.brand", "轻梯" },
      new[] { "desk.subtitle", "免费注册 · 不记录访问日志 · 邀请可加时长" },
      new[] { "desk.loginBox", "登录 / 注册" },
      new[] { "desk.account", "账号" }, new[] { "desk.password", "口令" },
      new[] { "desk.inviteCode", "邀请码（填了送 15 天，不填只能试用 3 天）" },
      new[] { "desk.inviteTip", "填邀请码得 15 天；不填只能试用 3 天" },
      new[] { "desk.login", "登录" }, new[] { "desk.register", "免费注册" },
      new[] { "desk.myAccount", "我的账号" }, new[] { "desk.connect", "连接加速" },
      new[] { "desk.disconnect", "断开连接" }, new[] { "desk.notConnected", "未连接" },
      new[] { "desk.connected", "已连接 · 系统代理已开启" },
      new[] { "desk.switchAccount", "退出登录 / 切换账号" },
      new[] { "desk.hideToTray", "隐藏到托盘" },
      new[] { "desk.myInvites", "我的邀请（双方各得 15 天，邀请越多奖励越多）" },
      new[] { "desk.createInvite", "生成邀请码" }, new[] { "desk.viewInvites", "查看邀请记录" },
      new[] { "desk.copyShare", "复制分享文案" }, new[] { "desk.notices", "公告 / 客服消息" },
      new[] { "desk.noNews", "暂无新消息" }, new[] { "desk.needLogin", "请先注册或登录" },
      new[] { "desk.trayTip", "已隐藏到托盘，代理继续运行。右键托盘图标可打开或退出。" },
      new[] { "desk.showWindow", "显示窗口" }, new[] { "desk.hideWindow", "隐藏窗口" },
      new[] { "desk.exit", "退出轻梯" },
      new[] { "desk.language", "语言" }, new[] { "desk.langAuto", "跟随系统" },
      new[] { "desk.langZh", "中文" }, new[] { "desk.langEn", "English" },
      new[] { "desk.expired", "账号已到期，请续期后再连接。" },
      new[] { "desk.sessionExpired", "登录已失效，请重新登录。" },
      new[] { "desk.serverBusy", "服务器暂时无法签发连接，请稍后重试。" },
      new[] { "desk.noCredentials", "无法获取连接凭据：" },
      new[] { "desk.bridgeMissing", "找不到 qingti-proxy.exe，请与主程序放在同一目录。\n\n如果在压缩包里运行，请先解压再运行。" },
      new[] { "desk.bridgeFail", "本地代理启动失败。\n\n请确认账号有效期未过期、并且能正常打开网页。" },
      new[] { "desk.bridgeDied", "本地代理进程意外退出，已自动断开并恢复网络。\n\n点「连接加速」可以重连。" },
      new[] { "desk.connectFail", "连接失败：" }, new[] { "desk.proxyDead", "代理进程已退出" },
      new[] { "desk.cannotReach", "代理已启动，但连不出去。\n\n常见原因：\n· 账号已过期或凭据失效 → 点「退出登录」重新登录\n· 服务器线路暂时不通 → 稍后再试\n\n系统代理已保持关闭，你的网络不受影响。" },
      new[] { "desk.cannotReachTitle", "连不上" },
      new[] { "desk.inviteReady", "邀请已就绪" }, new[] { "desk.noInvites", "还没有邀请记录。" },
      new[] { "desk.inviteRecords", "邀请记录" }, new[] { "desk.noNotices", "暂无新消息。" },
      new[] { "desk.support", "公告 / 客服" }, new[] { "desk.contactSupport", "联系客服" },
      new[] { "desk.emptyQuestion", "请先填写问题内容。" },
      new[] { "desk.ticketOk", "已提交，工单号 #{id}。客服回复后会推送消息。" },
      new[] { "desk.submitFail", "提交失败：" },
      new[] { "desk.line", "线路：" },
      new[] { "desk.scopeTip", "✅ 走代理：Chrome/Edge/Firefox、Telegram、Discord、Steam 商店、Spotify\n❌ 不走代理：游戏本体、命令行(curl/git)、微信/QQ 内置浏览器、系统更新\n电脑版是系统代理，不是全局 VPN。手机版才是全局。" },
    };

    /// <summary>
    /// Uses the same keys as BuiltinZh, so the built-in layer resolves every key in either
    /// language; langZh and langEn hold the same text in both tables, so each language name always
    /// shows in its own script.
    /// </summary>
    static readonly string[][] BuiltinEn = {
      new[] { "desk.title", "Qingti · Account Center" },
      new[] { "desk.brand", "Qingti" },
      new[] { "desk.subtitle", "Free signup · No access logs · Invite to add days" },
      new[] { "desk.loginBox", "Sign in / Sign up" },
      new[] { "desk.account", "Username" }, new[] { "desk.password", "Password" },
      new[] { "desk.inviteCode", "Invite code (15 days with code, 3 days without)" },
      new[] { "desk.inviteTip", "Use an invite code for 15 days; 3 days without one" },
      new[] { "desk.login", "Sign in" }, new[] { "desk.register", "Sign up free" },
      new[] { "desk.myAccount", "My account" }, new[] { "desk.connect", "Connect" },
      new[] { "desk.disconnect", "Disconnect" }, new[] { "desk.notConnected", "Not connected" },
      new[] { "desk.connected", "Connected · System proxy on" },
      new[] { "desk.switchAccount", "Sign out / Switch account" },
      new[] { "desk.hideToTray", "Hide to tray" },
      new[] { "desk.myInvites", "My invites (15 days each for both sides)" },
      new[] { "desk.createInvite", "Create invite code" }, new[] { "desk.viewInvites", "View invites" },
      new[] { "desk.copyShare", "Copy share text" },
      new[] { "desk.notices", "Announcements / Support" },
      new[] { "desk.noNews", "No new messages" }, new[] { "desk.needLogin", "Please sign up or sign in" },
      new[] { "desk.trayTip", "Minimized to tray, proxy keeps running. Right-click the tray icon to open or exit." },
      new[] { "desk.showWindow", "Show window" }, new[] { "desk.hideWindow", "Hide window" },
      new[] { "desk.exit", "Exit Qingti" },
      new[] { "desk.language", "Language" }, new[] { "desk.langAuto", "Follow system" },
      new[] { "desk.langZh", "中文" }, new[] { "desk.langEn", "English" },
      new[] { "desk.expired", "Your account has expired. Please renew to connect." },
      new[] { "desk.sessionExpired", "Session expired. Please sign in again." },
      new[] { "desk.serverBusy", "Server cannot issue a connection right now. Try again later." },
      new[] { "desk.noCredentials", "Cannot get connection credentials: " },
      new[] { "desk.bridgeMissing", "qingti-proxy.exe not found. Keep it in the same folder as the main program.\n\nIf you are running from a zip, extract it first." },
      new[] { "desk.bridgeFail", "Local proxy failed to start.\n\nCheck that your account is still valid and that websites open normally." },
      new[] { "desk.bridgeDied", "The local proxy exited unexpectedly. Disconnected and restored your network.\n\nClick Connect to retry." },
      new[] { "desk.connectFail", "Connection failed: " }, new[] { "desk.proxyDead", "Proxy process exited" },
      new[] { "desk.cannotReach", "Proxy started but cannot reach the internet.\n\nCommon causes:\n· Account expired or credentials invalid → Sign out and sign in again\n· Server route temporarily unavailable → Try later\n\nYour system proxy has been left off, so your network is unaffected." },
      new[] { "desk.cannotReachTitle", "Cannot connect" },
      new[] { "desk.inviteReady", "Invite ready" }, new[] { "desk.noInvites", "No invites yet." },
      new[] { "desk.inviteRecords", "Invite records" }, new[] { "desk.noNotices", "No messages." },
      new[] { "desk.support", "Announcements / Support" }, new[] { "desk.contactSupport", "Contact support" },
      new[] { "desk.emptyQuestion", "Please describe your issue first." },
      new[] { "desk.ticketOk", "Submitted, ticket #{id}. You will be notified when support replies." },
      new[] { "desk.submitFail", "Submit failed: " },
      new[] { "desk.line", "Line:" },
      new[] { "desk.scopeTip", "✅ Proxied: Chrome/Edge/Firefox, Telegram, Discord, Steam store, Spotify\n❌ Not proxied: games, command line (curl/git), WeChat/QQ in-app browser, system updates\nDesktop uses the system proxy, not a full VPN. The Android app is full-tunnel." },
    };
  }
}
