using System;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CrimsonObsidian
{
    /// <summary>
    /// Field order matches the native layout of a left/top/right/bottom rectangle, so it marshals
    /// by value from GetMonitorRect.
    /// </summary>
    internal struct DisplayRect { internal int Left; internal int Top; internal int Right; internal int Bottom; }

    [ComImport]
    [Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDisplayMappingWallpaper
    {
        void SetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorId, [MarshalAs(UnmanagedType.LPWStr)] string wallpaper);
        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorId);
        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetMonitorDevicePathAt(uint index);
        uint GetMonitorDevicePathCount();
        DisplayRect GetMonitorRect([MarshalAs(UnmanagedType.LPWStr)] string monitorId);
    }

    internal delegate void WallpaperDetailApplyAction(
        WallpaperSetDetailItem item,
        Action<WallpaperActionResult> completed
    );

    internal delegate void WallpaperPreviousAction(Action<WallpaperActionResult> completed);

    internal delegate void WallpaperSetAction(
        string setId,
        Action<WallpaperActionResult> completed
    );
}
