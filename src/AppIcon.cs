using System.Drawing;
using System.Drawing.Drawing2D;

namespace TalteVik.Client {
  /// <summary>The window and tray icon, drawn in code: a blue square in the brand colour with a white mark.</summary>
  internal static class AppIcon {
    public static Icon Create() {
      using (var bmp = new Bitmap(32, 32))
      using (Graphics g = Graphics.FromImage(bmp)) {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.FromArgb(26, 122, 255));
        // 白色的梯子：两根竖杆、三级横档
        using (var pen = new Pen(Color.White, 3f)) {
          g.DrawLine(pen, 10, 5, 10, 27);
          g.DrawLine(pen, 22, 5, 22, 27);
          for (int y = 10; y <= 22; y += 6) g.DrawLine(pen, 10, y, 22, y);
        }
        return Icon.FromHandle(bmp.GetHicon());
      }
    }
  }
}
