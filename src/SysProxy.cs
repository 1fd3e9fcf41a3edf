using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TalteVik.Client {
  /// <summary>
  /// The current user's system proxy as WinINet keeps it in HKCU. Also compiled into the bridge,
  /// which clears it when the client is gone.
  /// </summary>
  internal static class SysProxy {
    const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    const int SettingsChanged = 39, Refresh = 37;

    [DllImport("wininet.dll", SetLastError = true)]
    static extern bool InternetSetOption(IntPtr handle, int option, IntPtr buffer, int length);

    public static void Enable(string endpoint) {
      using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KeyPath)) {
        k.SetValue("ProxyServer", endpoint, RegistryValueKind.String);
        k.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
      }
      Notify();
    }

    public static void Disable() {
      using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KeyPath))
        k.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
      Notify();
    }

    /// <summary>ProxyServer while ProxyEnable is 1, else "".</summary>
    public static string ReadCurrent() {
      using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath)) {
        if (k == null || !1.Equals(k.GetValue("ProxyEnable"))) return "";
        return k.GetValue("ProxyServer") as string ?? "";
      }
    }

    // 通知正在运行的程序重新读取设置；没有 wininet.dll（如 Mono）时跳过，注册表的改动照样生效
    static void Notify() {
      try {
        InternetSetOption(IntPtr.Zero, SettingsChanged, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, Refresh, IntPtr.Zero, 0);
      } catch (DllNotFoundException) {
      } catch (EntryPointNotFoundException) { }
    }
  }
}
