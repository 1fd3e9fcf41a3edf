/*
 * Starts the WinForms client and holds the HTTP, JSON and local-storage helpers it uses. Main sets
 * visual styles and TLS protocols, then either runs a self-test and exits with its result or shows
 * MainForm. Api builds JSON requests against one base URL with an optional bearer token, and Read
 * turns a response into a parsed dictionary or an ApiError carrying a short code. Json is a small
 * recursive-descent parser yielding dictionaries, lists, strings, doubles, booleans and null.
 * Store keeps the token, saved credentials, last line and last account under local app data,
 * encrypting token and credentials with DPAPI for the current user.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Forms;

namespace TalteVik.Client {
  static class Program {
    [STAThread]
    static void Main(string[] args) {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      // ServicePointManager settings affect connections made afterwards, so this is set before
      // both the self-test and the form can send requests.
      ServicePointManager.SecurityProtocol =
        SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
      // Only an exact first argument "--selftest" switches mode; the whole array, flag included,
      // goes to SelfTest.Run, whose return value becomes the process exit code.
      if (args.Length > 0 && args[0] == "--selftest") {
        Environment.Exit(SelfTest.Run(args));
        return;
      }
      Application.Run(new MainForm());
    }
  }

  /// <summary>
  /// Code is a short category kept apart from the human-readable message: "network", a server-sent
  /// code, or "http_" plus the status number.
  /// </summary>
  sealed class ApiError : Exception {
    public string Code { get; private set; }
    public ApiError(string code, string message) : base(message) { Code = code; }
  }

  sealed class Api : IDisposable {
    readonly string _baseUrl;
    /// <summary>
    /// Empty means no Authorization header is sent; the setter maps null to "".
    /// </summary>
    string _token = "";
    public Api(string baseUrl) { _baseUrl = baseUrl.TrimEnd('/'); }
    public string Token {
      get { return _token; }
      set { _token = value ?? ""; }
    }

    /// <summary>
    /// Returns an unsent request; Post writes the body and Read fetches the response. Timeout
    /// limits waiting for the response and ReadWriteTimeout limits stream reads and writes, both 15
    /// seconds; redirects are not followed.
    /// </summary>
    public System.Net.HttpWebRequest New(string path, string method) {
      var r = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(_baseUrl + path);
      r.Method = method;
      r.ContentType = "application/json; charset=utf-8";
      r.UserAgent = "TalteVik-Windows/0.1";
      r.AllowAutoRedirect = false;
      r.Timeout = 15000;
      r.ReadWriteTimeout = 15000;
      // 用 https 时强制校验证书（防篡改）；http 联调走明文
      r.ServerCertificateValidationCallback = (s, c, ch, e) =>
        e == System.Net.Security.SslPolicyErrors.None;
      if (!string.IsNullOrEmpty(_token)) {
        r.Headers["Authorization"] = "Bearer " + _token;
      }
      return r;
    }

    /// <summary>
    /// A null body is sent as "{}". ContentLength has to be set before GetRequestStream opens the
    /// stream.
    /// </summary>
    public Dictionary<string, object> Post(string path, string json) {
      var r = New(path, "POST");
      var bytes = System.Text.Encoding.UTF8.GetBytes(json ?? "{}");
      r.ContentLength = bytes.Length;
      // A POST connects here, so a server that cannot be reached becomes "network" here, as in
      // Read.
      try {
        using (var s = r.GetRequestStream())
          s.Write(bytes, 0, bytes.Length);
      } catch (System.Net.WebException) {
        throw new ApiError("network", "连不上服务器");
      }
      return Read(r);
    }

    public Dictionary<string, object> Get(string path) {
      return Read(New(path, "GET"));
    }

    /// <summary>
    /// Non-success statuses arrive as a WebException carrying a Response; no Response at all
    /// (refused, DNS, timeout) means "network". Example: a 401 with body {"error":"bad"} and no
    /// "code" throws ApiError("http_401", "bad"). A success body that is not a JSON object throws
    /// FormatException, not ApiError.
    /// </summary>
    static Dictionary<string, object> Read(System.Net.HttpWebRequest req) {
      try {
        using (var resp = (System.Net.HttpWebResponse)req.GetResponse()) {
          using (var sr = new System.IO.StreamReader(
              resp.GetResponseStream(), System.Text.Encoding.UTF8)) {
            return Json.ParseObject(sr.ReadToEnd());
          }
        }
      } catch (System.Net.WebException e) {
        var resp = e.Response as System.Net.HttpWebResponse;
        if (resp == null) throw new ApiError("network", "连不上服务器");
        string body;
        using (var sr = new System.IO.StreamReader(
            resp.GetResponseStream(), System.Text.Encoding.UTF8))
          body = sr.ReadToEnd();
        // TryString returns null for non-JSON bodies or non-string fields, so an HTML error page
        // yields "http_<status>" and the generic message.
        string code = Json.TryString(body, "code") ?? ("http_" + (int)resp.StatusCode);
        string msg = Json.TryString(body, "error") ?? "请求失败";
        throw new ApiError(code, msg);
      }
    }

    public void Dispose() { }
  }

  /// <summary>最小 JSON 解析（只够服务器返回的结构用）。</summary>
  static class Json {
    /// <summary>
    /// Parsing starts at index 0 and text after the first complete value is not examined; the root
    /// must be an object.
    /// </summary>
    public static Dictionary<string, object> ParseObject(string text) {
      int i = 0;
      var v = ParseValue(text, ref i) as Dictionary<string, object>;
      if (v == null) throw new FormatException("响应不是 JSON 对象");
      return v;
    }

    public static List<object> ParseArray(string text) {
      int i = 0;
      var v = ParseValue(text, ref i) as List<object>;
      if (v == null) throw new FormatException("响应不是 JSON 数组");
      return v;
    }

    /// <summary>
    /// Never throws: malformed text, a non-object root, a missing key or a non-string value (such
    /// as a numeric code) all give null.
    /// </summary>
    public static string TryString(string text, string key) {
      try {
        var d = ParseObject(text);
        object o;
        if (d.TryGetValue(key, out o) && o is string) return (string)o;
      } catch { }
      return null;
    }

    /// <summary>
    /// Dispatches on the first non-space character. Literals are recognised by their first letter
    /// and skipped by length, 4 for true and null, 5 for false. Numbers are gathered from digit,
    /// sign, dot and exponent characters and parsed with the invariant culture, so every number is
    /// a double: 15 becomes 15.0.
    /// </summary>
    static object ParseValue(string s, ref int i) {
      Skip(s, ref i);
      if (i >= s.Length) throw new FormatException("JSON 结尾意外");
      char c = s[i];
      if (c == '{') return ParseDict(s, ref i);
      if (c == '[') return ParseList(s, ref i);
      if (c == '"') return ParseString(s, ref i);
      if (c == 't') { i += 4; return true; }
      if (c == 'f') { i += 5; return false; }
      if (c == 'n') { i += 4; return null; }
      var sb = new System.Text.StringBuilder();
      while (i < s.Length && "-+.eE0123456789".IndexOf(s[i]) >= 0)
        sb.Append(s[i++]);
      double d;
      if (double.TryParse(sb.ToString(),
          System.Globalization.NumberStyles.Float,
          System.Globalization.CultureInfo.InvariantCulture, out d)) return d;
      throw new FormatException("无法解析数字");
    }

    static void Skip(string s, ref int i) {
      while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
    }

    /// <summary>
    /// Entered with i on '{'. After each value only ',' or '}' may follow; a repeated key keeps the
    /// last value.
    /// </summary>
    static Dictionary<string, object> ParseDict(string s, ref int i) {
      var d = new Dictionary<string, object>();
      i++; Skip(s, ref i);
      if (i < s.Length && s[i] == '}') { i++; return d; }
      while (i < s.Length) {
        Skip(s, ref i);
        string key = ParseString(s, ref i);
        Skip(s, ref i);
        if (i >= s.Length || s[i] != ':') throw new FormatException("缺少冒号");
        i++;
        d[key] = ParseValue(s, ref i);
        Skip(s, ref i);
        if (i < s.Length && s[i] == ',') { i++; continue; }
        if (i < s.Length && s[i] == '}') { i++; return d; }
        throw new FormatException("对象格式错误");
      }
      throw new FormatException("对象未闭合");
    }

    /// <summary>
    /// Entered with i on '['; same comma-or-close rule as ParseDict, with elements in document
    /// order.
    /// </summary>
    static List<object> ParseList(string s, ref int i) {
      var l = new List<object>();
      i++; Skip(s, ref i);
      if (i < s.Length && s[i] == ']') { i++; return l; }
      while (i < s.Length) {
        l.Add(ParseValue(s, ref i));
        Skip(s, ref i);
        if (i < s.Length && s[i] == ',') { i++; continue; }
        if (i < s.Length && s[i] == ']') { i++; return l; }
        throw new FormatException("数组格式错误");
      }
      throw new FormatException("数组未闭合");
    }

    static string ParseString(string s, ref int i) {
      Skip(s, ref i);
      if (i >= s.Length || s[i] != '"') throw new FormatException("缺少引号");
      i++;
      var sb = new System.Text.StringBuilder();
      while (i < s.Length) {
        char c = s[i++];
        if (c == '"') return sb.ToString();
        if (c == '\\') {
          // A backslash as the last character exits the loop into the unterminated-string error.
          if (i >= s.Length) break;
          char e = s[i++];
          switch (e) {
            case 'n': sb.Append('\n'); break;
            case 't': sb.Append('\t'); break;
            case 'r': sb.Append('\r'); break;
            case 'b': sb.Append('\b'); break;
            case 'f': sb.Append('\f'); break;
            case 'u':
              if (i + 4 > s.Length) throw new FormatException("字符串未闭合");
              sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16));
              i += 4;
              break;
            default: sb.Append(e); break;
          }
        } else sb.Append(c);
      }
      throw new FormatException("字符串未闭合");
    }
  }

  static class Store {
    /// <summary>
    /// Extra entropy mixed into DPAPI; Unprotect needs the same bytes, so changing them makes saved
    /// token and credentials unreadable and the loaders return empty.
    /// </summary>
    static readonly byte[] Entropy =
      System.Text.Encoding.UTF8.GetBytes("TalteVik.Win.Protect.v1");

    /// <summary>
    /// Created on every access so later writes never hit a missing folder.
    /// </summary>
    static string Dir {
      get {
        string d = System.IO.Path.Combine(
          Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
          "TalteVik");
        System.IO.Directory.CreateDirectory(d);
        return d;
      }
    }
    static string TokenFile { get { return System.IO.Path.Combine(Dir, "window.txt"); } }
    static string LastFile { get { return System.IO.Path.Combine(Dir, "state.txt"); } }

    /// <summary>
    /// Null or empty is ignored and does not remove an existing file; ClearToken does that. Unlike
    /// the other savers, errors from encryption or writing reach the caller.
    /// </summary>
    public static void SaveToken(string token) {
      if (string.IsNullOrEmpty(token)) return;
      var data = System.Text.Encoding.UTF8.GetBytes(token);
      var cipher = System.Security.Cryptography.ProtectedData.Protect(
        data, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
      System.IO.File.WriteAllBytes(TokenFile, cipher);
    }

    /// <summary>
    /// A missing file, a corrupt file or one encrypted for another Windows user all yield "", the
    /// same as being logged out.
    /// </summary>
    public static string LoadToken() {
      try {
        if (!System.IO.File.Exists(TokenFile)) return "";
        byte[] cipher = System.IO.File.ReadAllBytes(TokenFile);
        var data = System.Security.Cryptography.ProtectedData.Unprotect(
          cipher, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        return System.Text.Encoding.UTF8.GetString(data);
      } catch { return ""; }
    }

    // —— 记住上次选的线路 ——
    public static void SaveLine(string lineId) {
      try { System.IO.File.WriteAllText(
        System.IO.Path.Combine(Dir, "line.txt"), lineId ?? ""); } catch { }
    }
    /// <summary>
    /// Surrounding whitespace is trimmed; a missing file or read error gives "".
    /// </summary>
    public static string LoadLine() {
      try {
        string p = System.IO.Path.Combine(Dir, "line.txt");
        return System.IO.File.Exists(p) ? System.IO.File.ReadAllText(p).Trim() : "";
      } catch { return ""; }
    }

    public static void ClearToken() {
      try { if (System.IO.File.Exists(TokenFile)) System.IO.File.Delete(TokenFile); } catch { }
    }

    /// <summary>
    /// Stored as "username|expiresAt" in one line; LoadLast returns that raw text, so callers split
    /// it themselves.
    /// </summary>
    public static void SaveLast(string username, string expiresAt) {
      try {
        System.IO.File.WriteAllText(LastFile,
          (username ?? "") + "|" + (expiresAt ?? ""),
          System.Text.Encoding.UTF8);
      } catch { }
    }

    // —— 记住账号密码（仅当前 Windows 用户可解，DPAPI 加密；可随时清除）——
    static string CredFile { get { return System.IO.Path.Combine(Dir, "cred.bin"); } }

    /// <summary>
    /// User and password are joined by a newline; LoadCredentials splits at the first newline, so
    /// everything after it, including further newlines, is the password.
    /// </summary>
    public static void SaveCredentials(string user, string pass) {
      try {
        var data = System.Text.Encoding.UTF8.GetBytes(user + "\n" + pass);
        var cipher = System.Security.Cryptography.ProtectedData.Protect(
          data, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        System.IO.File.WriteAllBytes(CredFile, cipher);
      } catch { }
    }

    /// <summary>
    /// A missing file, failed decryption or text without a newline all return ("", "").
    /// </summary>
    public static Tuple<string, string> LoadCredentials() {
      try {
        if (!System.IO.File.Exists(CredFile)) return Tuple.Create("", "");
        byte[] cipher = System.IO.File.ReadAllBytes(CredFile);
        var data = System.Security.Cryptography.ProtectedData.Unprotect(
          cipher, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        string s = System.Text.Encoding.UTF8.GetString(data);
        int idx = s.IndexOf('\n');
        if (idx < 0) return Tuple.Create("", "");
        return Tuple.Create(s.Substring(0, idx), s.Substring(idx + 1));
      } catch { return Tuple.Create("", ""); }
    }

    public static void ClearCredentials() {
      try { if (System.IO.File.Exists(CredFile)) System.IO.File.Delete(CredFile); } catch { }
    }

    public static string LoadLast() {
      try {
        return System.IO.File.Exists(LastFile)
          ? System.IO.File.ReadAllText(
              LastFile,
              System.Text.Encoding.UTF8)
          : "";
      } catch { return ""; }
    }
  }
}
