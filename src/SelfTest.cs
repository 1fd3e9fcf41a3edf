using System;
using System.Collections.Generic;
using System.IO;

namespace TalteVik.Client {
  /// <summary>`TalteVik.exe --selftest`: checks the server and the bridge without a window.</summary>
  static class SelfTest {
    /// <summary>One line a check on standard output; returns 0 when both pass, else 1.</summary>
    public static int Run(string[] args) {
      bool ok = true;
      try {
        var d = new Api(MainForm.ServerUrl).Get("/api/lines");
        object raw;
        var lines = d.TryGetValue("lines", out raw) ? raw as List<object> : null;
        if (lines == null) throw new FormatException("no lines list");
        Console.WriteLine("server ok: " + MainForm.ServerUrl + ", " + lines.Count + " lines");
      } catch (Exception e) {
        ok = false;
        Console.WriteLine("server FAIL: " + MainForm.ServerUrl + ": " + e.Message);
      }
      string bridge = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qingti-proxy.exe");
      if (File.Exists(bridge)) {
        Console.WriteLine("bridge ok: " + bridge);
      } else {
        ok = false;
        Console.WriteLine("bridge FAIL: missing " + bridge);
      }
      return ok ? 0 : 1;
    }
  }
}
