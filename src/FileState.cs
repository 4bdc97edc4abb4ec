/*
 * Takes a snapshot of a file's size, last-write time, volume serial number and file index through
 * the Win32 GetFileInformationByHandle call. Callers compare snapshots with record equality to
 * notice edits or replacement. Open grants read access while still letting other processes write,
 * rename or delete the file. A missing file or directory yields the default state, with Exists
 * false.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LitePad;

internal readonly record struct FileState(bool Exists, long Length, long WriteTicks, uint Volume, ulong Identity)
{
    [StructLayout(LayoutKind.Sequential)]
    private struct Info
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
        public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out Info info);
    public static FileStream Open(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
            65536, FileOptions.Asynchronous);
    public static FileState Read(FileStream file)
    {
        if (!GetFileInformationByHandle(file.SafeFileHandle, out var info))
            throw new IOException("파일 상태를 읽지 못했습니다.", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
        // Each FILETIME half is cast to uint before combining. Without that, a low half with its
        // top bit set would sign-extend and corrupt the upper 32 bits.
        var ticks = ((long)(uint)info.Written.dwHighDateTime << 32 | (uint)info.Written.dwLowDateTime);
        return new(true, (long)((ulong)info.SizeHigh << 32 | info.SizeLow),
            DateTime.FromFileTimeUtc(ticks).Ticks, info.Volume,
            (ulong)info.IndexHigh << 32 | info.IndexLow);
    }
    public static FileState Read(string path)
    {
        try { using var file = Open(path); return Read(file); }
        catch (FileNotFoundException) { return new(); }
        catch (DirectoryNotFoundException) { return new(); }
    }
}
