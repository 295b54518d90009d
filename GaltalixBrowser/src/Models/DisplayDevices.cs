/*
 * Lists the display adapters attached to the desktop by asking user32 for adapter 0, 1, 2 and
 * onward until it reports none. For each one it keeps the device name, the description and whether
 * it is the primary one.
 */
using System.Runtime.InteropServices;

namespace GaltalixBrowser.Models
{
    /// <summary>
    /// The "screens" object bound for galtalix-webapp's script: lists the displays attached to the
    /// desktop through user32.
    /// </summary>
    public class DisplayDevices
    {
        public record Display(string DeviceName, string Description, bool Primary);

        private const int DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 0x1;
        private const int DISPLAY_DEVICE_PRIMARY_DEVICE = 0x4;

        /// <summary>
        /// Mirrors the native DISPLAY_DEVICEW layout; cb must hold its size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DISPLAY_DEVICE
        {
            public int cb;
            /// <summary>
            /// The SizeConst values match the native fixed character arrays. A wrong size would
            /// shift StateFlags and every field after it, and make cb wrong.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplayDevicesW(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

        public List<Display> GetDisplayDevices()
        {
            var displays = new List<Display>();
            var device = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
            // A null device name enumerates adapters. The same struct is reused for every index,
            // and the loop stops at the first index the call rejects.
            for (uint deviceNumber = 0; EnumDisplayDevicesW(null, deviceNumber, ref device, 0); deviceNumber++)
            {
                // Adapters without the attached flag are skipped, so the list can be shorter than
                // the number of indices tried.
                if ((device.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) != 0)
                {
                    displays.Add(new Display(device.DeviceName, device.DeviceString, (device.StateFlags & DISPLAY_DEVICE_PRIMARY_DEVICE) != 0));
                }
            }
            return displays;
        }
    }
}
