/*
 * Gives a window rounded corners and keeps it inside the monitor's work area when maximized.
 * Attach wires up the window events. Once the handle exists, it applies the corners and installs a
 * message hook. State changes reapply the corners, and on older systems each resize rebuilds a
 * clipping region. On builds treated as Windows 11 the corners come from a DWM attribute;
 * elsewhere a GDI rounded-rectangle region clips the window.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ELTARO.Services
{
  /// <summary>
  /// 窗口效果：Windows 11 原生圆角 + 最大化不遮挡任务栏。
  /// </summary>
  public static class WindowEffects
  {
    private const int DwmwaWindowCornerPreference = 33;
    private const int DwmwcpDoNotRound = 1;
    private const int DwmwcpRound = 2;
    private const int WmGetMinMaxInfo = 0x0024;
    private const int MonitorDefaultToNearest = 2;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateRoundRectRgn(
        int left, int top, int right, int bottom, int width, int height);

    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(IntPtr hwnd, IntPtr hRgn, bool redraw);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

    /// <summary>在窗口句柄创建后应用圆角与最大化工作区。</summary>
    public static void Attach(Window window)
    {
      if (window == null) return;

      // The handle does not exist until SourceInitialized, so the hook and the first Apply must
      // wait for that event.
      window.SourceInitialized += (s, e) =>
      {
        Apply(window);
        HookMaximize(window);
      };
      // Maximizing must drop the rounding, and restoring the window must bring it back.
      window.StateChanged += (s, e) => Apply(window);
      window.SizeChanged += (s, e) =>
      {
        // A DWM corner preference follows resizes on its own, but a region is fixed in pixels and
        // must be rebuilt for each new size.
        if (!IsWin11()) ApplyRegion(window);
      };
    }

    // ---- 最大化时排除任务栏 ----
    private static void HookMaximize(Window window)
    {
      IntPtr hwnd = new WindowInteropHelper(window).Handle;
      if (hwnd == IntPtr.Zero) return;
      var source = HwndSource.FromHwnd(hwnd);
      if (source == null) return;
      // Setting handled keeps WPF from passing the message on, so the edited limits stand.
      source.AddHook((IntPtr h, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
      {
        if (msg == WmGetMinMaxInfo)
        {
          ApplyWorkArea(h, lParam);
          handled = true;
        }
        return IntPtr.Zero;
      });
    }

    private static void ApplyWorkArea(IntPtr hwnd, IntPtr lParam)
    {
      try
      {
        // Reads the structure the system passed in, edits it, and writes it back to the same
        // memory.
        var mmi = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));
        IntPtr hMon = MonitorFromWindow(hwnd, MonitorDefaultToNearest);
        if (hMon == IntPtr.Zero) return;

        var mi = new MONITORINFO();
        // GetMonitorInfo needs cbSize set before the call.
        mi.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
        if (!GetMonitorInfo(hMon, ref mi)) return;

        // The max position is relative to the monitor's top-left corner. Example: a monitor at
        // 0,0–1920,1080 with a 40-pixel taskbar at the bottom has a work area of 0,0–1920,1040,
        // giving x=0, y=0, w=1920 and h=1040.
        int x = mi.rcWork.Left - mi.rcMonitor.Left;
        int y = mi.rcWork.Top - mi.rcMonitor.Top;
        int w = mi.rcWork.Right - mi.rcWork.Left;
        int h = mi.rcWork.Bottom - mi.rcWork.Top;

        mmi.ptMaxPosition.X = x;
        mmi.ptMaxPosition.Y = y;
        mmi.ptMaxSize.X = w;
        mmi.ptMaxSize.Y = h;
        // The track size is capped too, so dragging cannot grow the window past the work area.
        mmi.ptMaxTrackSize.X = w;
        mmi.ptMaxTrackSize.Y = h;

        Marshal.StructureToPtr(mmi, lParam, true);
      }
      catch
      {
        // 容错：取不到工作区时保持原样
      }
    }

    // ---- 圆角 ----
    private static void Apply(Window window)
    {
      if (window == null) return;
      IntPtr hwnd = new WindowInteropHelper(window).Handle;
      if (hwnd == IntPtr.Zero) return;

      if (IsWin11())
      {
        // Maximized windows get square corners so that they meet the screen edges.
        int pref = window.WindowState == WindowState.Maximized
            ? DwmwcpDoNotRound : DwmwcpRound;
        // A missing DLL or entry point is ignored silently. Any other exception is only written to
        // debug output.
        try
        {
          DwmSetWindowAttribute(hwnd, DwmwaWindowCornerPreference, ref pref, sizeof(int));
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }
        catch (Exception ex)
        {
          Debug.WriteLine(ex);
        }
      }
      else
      {
        ApplyRegion(window);
      }
    }

    private static bool IsWin11()
    {
      var v = Environment.OSVersion.Version;
      // Builds from 22000 onward are treated as Windows 11.
      return v.Major >= 10 && v.Build >= 22000;
    }

    private static void ApplyRegion(Window window)
    {
      IntPtr hwnd = new WindowInteropHelper(window).Handle;
      if (hwnd == IntPtr.Zero) return;

      if (window.WindowState == WindowState.Maximized)
      {
        // A zero region removes the clipping, so the maximized window shows square corners.
        SetWindowRgn(hwnd, IntPtr.Zero, true);
        return;
      }

      double w = window.ActualWidth;
      double h = window.ActualHeight;
      if (w <= 0 || h <= 0) return;

      // The region is in physical pixels, so the DIP size and the 14-DIP radius are scaled by the
      // DPI. Example: 800×600 DIP at 150% gives 1200×900 pixels and a 21-pixel radius.
      var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(window);
      int pw = (int)Math.Round(w * dpi.DpiScaleX);
      int ph = (int)Math.Round(h * dpi.DpiScaleY);
      const int radiusDip = 14;
      int r = (int)Math.Round(radiusDip * dpi.DpiScaleX);

      // The extra pixel on the right and bottom covers the edge that the GDI call leaves out.
      IntPtr rgn = CreateRoundRectRgn(0, 0, pw + 1, ph + 1, r, r);
      if (rgn == IntPtr.Zero) return;
      // After a successful call the system owns the region. It is deleted here only if setting it
      // failed.
      if (SetWindowRgn(hwnd, rgn, true) == 0)
        DeleteObject(rgn);
    }

    // ---- Win32 结构 ----
    private struct POINT { public int X; public int Y; }

    private struct RECT { public int Left; public int Top; public int Right; public int Bottom; }

    /// <summary>
    /// Field order must match the Win32 layout, because the struct is marshalled directly.
    /// </summary>
    private struct MONITORINFO
    {
      public int cbSize;
      public RECT rcMonitor;
      public RECT rcWork;
      public int dwFlags;
    }

    private struct MINMAXINFO
    {
      /// <summary>
      /// The layout mirrors the native structure that the maximize message points to. Only the max
      /// fields are changed.
      /// </summary>
      public POINT ptReserved;
      public POINT ptMaxSize;
      public POINT ptMaxPosition;
      public POINT ptMinTrackSize;
      public POINT ptMaxTrackSize;
    }
  }
}
