// Stand-in for the Windows shell's desktop-wallpaper COM server (a device host, not rebuilt here):
// it reports this display's screens (Screen.AllScreens) and keeps the wallpapers it is given in memory.
using System.Collections.Generic;
using System.Windows.Forms;

namespace CrimsonObsidian
{
    internal sealed class DesktopWallpaper : IDesktopWallpaper
    {
        private readonly Dictionary<string, string> wallpapers = new Dictionary<string, string>();

        public void SetWallpaper(string monitorId, string wallpaper) { wallpapers[monitorId] = wallpaper; }

        public string GetWallpaper(string monitorId)
        {
            string wallpaper;
            return wallpapers.TryGetValue(monitorId, out wallpaper) ? wallpaper : "";
        }

        public string GetMonitorDevicePathAt(uint index) { return Screen.AllScreens[index].DeviceName; }

        public uint GetMonitorDevicePathCount() { return (uint)Screen.AllScreens.Length; }

        public DisplayRect GetMonitorRect(string monitorId)
        {
            foreach (Screen screen in Screen.AllScreens)
                if (screen.DeviceName == monitorId)
                    return new DisplayRect { Left = screen.Bounds.Left, Top = screen.Bounds.Top, Right = screen.Bounds.Right, Bottom = screen.Bounds.Bottom };
            return new DisplayRect();
        }
    }
}
