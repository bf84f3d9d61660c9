using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace FenneRa.PrintUtility;

/// <summary>
/// The USB printer interfaces Windows knows (GUID_DEVINTERFACE_USBPRINT), each with the device path
/// Transports writes to and the vendor and product ids KnownVendors reads.
/// </summary>
public static class UsbPrint
{
    /// <summary>VendorId and ProductId are lower-case hex, as KnownVendors compares them.</summary>
    public sealed record Device(string Path, string Name, string VendorId, string ProductId);

    /// <summary>
    /// Not readonly because it is passed by ref to the SetupAPI calls.
    /// </summary>
    private static Guid UsbPrintInterface = new("28d78fad-5a12-11d1-ae5b-0000f803a8c2");
    /// <summary>
    /// Only devices present now, and the GUID names a device interface class, not a setup class.
    /// </summary>
    private const int DigcfPresent = 0x2, DigcfDeviceInterface = 0x10;
    private const int SpdrpDeviceDesc = 0x0, SpdrpFriendlyName = 0xC;

    /// <summary>
    /// Mirrors SP_DEVICE_INTERFACE_DATA; Size must hold the struct size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct InterfaceData { public int Size; public Guid Class; public int Flags; public IntPtr Reserved; }

    /// <summary>
    /// Mirrors SP_DEVINFO_DATA; Size must be set the same way.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DevInfoData { public int Size; public Guid Class; public int DevInst; public IntPtr Reserved; }

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevsW(ref Guid cls, IntPtr enumerator, IntPtr parent, int flags);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInterfaces(IntPtr set, IntPtr info, ref Guid cls, int index, ref InterfaceData data);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiGetDeviceInterfaceDetailW(IntPtr set, ref InterfaceData data, IntPtr detail, int size, out int needed, ref DevInfoData info);
    /// <summary>
    /// Unicode marshalling makes the StringBuilder a wide-char buffer, so its size is given in
    /// bytes.
    /// </summary>
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr set, ref DevInfoData info, int property, out int type, StringBuilder buffer, int size, out int needed);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);

    public static List<Device> Enumerate()
    {
        var found = new List<Device>();
        var set = SetupDiGetClassDevsW(ref UsbPrintInterface, IntPtr.Zero, IntPtr.Zero, DigcfPresent | DigcfDeviceInterface);
        // INVALID_HANDLE_VALUE means the list could not be built at all, which is reported rather
        // than treated as no printers.
        if (set == new IntPtr(-1)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var iface = new InterfaceData { Size = Marshal.SizeOf<InterfaceData>() };
            // Ends when the enumeration returns false, which also happens after the last
            // interface.
            for (int i = 0; SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref UsbPrintInterface, i, ref iface); i++)
            {
                var info = new DevInfoData { Size = Marshal.SizeOf<DevInfoData>() };
                // This first call passes no buffer and only asks for the size, so its false result
                // is ignored.
                SetupDiGetDeviceInterfaceDetailW(set, ref iface, IntPtr.Zero, 0, out int needed, ref info);
                var detail = Marshal.AllocHGlobal(needed);
                try
                {
                    // SP_DEVICE_INTERFACE_DETAIL_DATA_W: cbSize is 8 on 64-bit Windows, 6 on 32-bit,
                    // and the path follows the 4-byte size field.
                    Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                    // continue still runs the finally, so the buffer is freed for a skipped device
                    // too.
                    if (!SetupDiGetDeviceInterfaceDetailW(set, ref iface, detail, needed, out _, ref info)) continue;
                    // The device path starts right after the 4-byte cbSize field.
                    var path = Marshal.PtrToStringUni(detail + 4)!;
                    // The friendly name is preferred, then the device description, then a fixed
                    // label.
                    var name = Property(set, ref info, SpdrpFriendlyName) ?? Property(set, ref info, SpdrpDeviceDesc) ?? "USB printer";
                    // A path without vid_ or pid_ gives "" for that id.
                    found.Add(new Device(path, name, Id(path, "vid"), Id(path, "pid")));
                }
                finally { Marshal.FreeHGlobal(detail); }
            }
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
        return found;
    }

    private static string? Property(IntPtr set, ref DevInfoData info, int property)
    {
        var buffer = new StringBuilder(256);
        // Capacity counts chars and the API wants bytes, hence times 2; an empty result gives null
        // so the next fallback applies.
        return SetupDiGetDeviceRegistryPropertyW(set, ref info, property, out _, buffer, buffer.Capacity * 2, out _) && buffer.Length > 0
            ? buffer.ToString() : null;
    }

    /// <summary>"vid_04b8" in "\\?\usb#vid_04b8&amp;pid_0202#…" gives "04b8".</summary>
    private static string Id(string path, string key)
        => Regex.Match(path, key + "_([0-9a-f]{4})", RegexOptions.IgnoreCase) is { Success: true } m ? m.Groups[1].Value.ToLowerInvariant() : "";
}
