/*
 * Declares Win32 imports from kernel32, advapi32 and wintrust, and wraps two of them in managed
 * helpers. KeyTime asks RegQueryInfoKey for nothing but the last-write FILETIME of an open key and
 * turns a zero status into a UTC time, or null otherwise. Trusted copies a WINTRUST_FILE_INFO into
 * unmanaged memory, points a WINTRUST_DATA at it, and reads a zero WinVerifyTrust result as a
 * valid signature. The process-memory imports are bare declarations; a handle returned by
 * OpenProcess has to be released with CloseHandle.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace BrivoLio;

internal static class Native
{
    // MEMORY_BASIC_INFORMATION: выравнивание IntPtr даёт верную раскладку и в 32, и в 64 битах
    [StructLayout(LayoutKind.Sequential)]
    public struct MemInfo
    {
        /// <summary>
        /// Fields follow MEMORY_BASIC_INFORMATION in order; a uint placed before an IntPtr gets
        /// padding on 64-bit, so RegionSize lands on its native offset.
        /// </summary>
        public IntPtr BaseAddress;
        public IntPtr AllocationBase;
        public uint AllocationProtect;
        /// <summary>
        /// Pointer-sized, like SIZE_T, so large regions don't overflow on 64-bit.
        /// </summary>
        public IntPtr RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    /// <summary>
    /// The length argument should be the marshalled size of MemInfo; the result is the byte count
    /// written, and zero means failure.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr VirtualQueryEx(IntPtr process, IntPtr address, out MemInfo info, IntPtr length);

    /// <summary>
    /// The read count can be smaller than size when only part of the range is readable.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool ReadProcessMemory(IntPtr process, IntPtr address, byte[] buffer, IntPtr size, out IntPtr read);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Every output except lastWrite is IntPtr.Zero, so the API skips it; the return value is the
    /// Win32 status itself, which is why SetLastError isn't requested.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegQueryInfoKey(SafeRegistryHandle key, IntPtr cls, IntPtr clsLength, IntPtr reserved,
        IntPtr subKeys, IntPtr maxSubKey, IntPtr maxClass, IntPtr values, IntPtr maxValueName, IntPtr maxValue,
        IntPtr security, out long lastWrite);

    // время последней записи ключа реестра, UTC
    public static DateTime? KeyTime(RegistryKey key) =>
        RegQueryInfoKey(key.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
            IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out long time) == 0
            ? DateTime.FromFileTimeUtc(time) : null;

    // WINTRUST_FILE_INFO
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFile
    {
        /// <summary>
        /// Must be filled with the marshalled size before the call.
        /// </summary>
        public int Size;
        /// <summary>
        /// Marshalled as a pointer to an unmanaged Unicode copy, which DestroyStructure releases
        /// later.
        /// </summary>
        public string Path;
        /// <summary>
        /// Left zero so the file is opened by Path.
        /// </summary>
        public IntPtr Handle;
        public IntPtr KnownSubject;
    }

    // WINTRUST_DATA
    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        /// <summary>
        /// The marshalled size differs between 32- and 64-bit, so it's computed and never
        /// hard-coded.
        /// </summary>
        public int Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public int UiChoice;
        public int RevocationChecks;
        /// <summary>
        /// Says which union member File holds; 1 picks the file-info form, matching the TrustFile
        /// pointer.
        /// </summary>
        public int UnionChoice;
        public IntPtr File;
        /// <summary>
        /// Zero keeps no verification state, so no second closing call to WinVerifyTrust is needed.
        /// </summary>
        public int StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public int ProvFlags;
        public int UiContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

    // подпись Authenticode цела и ведёт к доверенному корню; без окон и без походов в сеть
    public static bool Trusted(string path)
    {
        var file = new TrustFile { Size = Marshal.SizeOf(typeof(TrustFile)), Path = path };
        // The block has to outlive the WinVerifyTrust call, which reads through File.
        IntPtr pointer = Marshal.AllocHGlobal(file.Size);
        // false because the block is fresh and holds no earlier structure to free.
        Marshal.StructureToPtr(file, pointer, false);
        try
        {
            var data = new TrustData
            {
                Size = Marshal.SizeOf(typeof(TrustData)), UiChoice = 2, UnionChoice = 1, File = pointer,
                ProvFlags = 0x1000,
            };
            var verifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            // A nonzero result covers unsigned, tampered, untrusted or unreadable files, and all
            // of them give false.
            return WinVerifyTrust(IntPtr.Zero, ref verifyV2, ref data) == 0;
        }
        finally
        {
            // Frees the Path string copy made by StructureToPtr; it reads the pointer out of the
            // block, so it has to run before FreeHGlobal.
            Marshal.DestroyStructure(pointer, typeof(TrustFile));
            Marshal.FreeHGlobal(pointer);
        }
    }
}
