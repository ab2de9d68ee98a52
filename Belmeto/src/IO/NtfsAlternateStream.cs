/*
 * Stores text in a named side stream of a file and picks the mechanism on each call. On Windows
 * the "file:stream" path is opened directly through CreateFileW. Elsewhere the path is split into
 * a file and an attribute name for libc's extended attribute calls. NtfsStreamSuffix builds the
 * ":name" part that callers append to a file path.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Belmeto.IO.Ntfs
{
    /// <summary>
    /// The ":name" part of an alternate stream path. For example, "meta" appended to "a.docx"
    /// gives "a.docx:meta".
    /// </summary>
    public class NtfsStreamSuffix
    {
        private readonly string _name;

        public NtfsStreamSuffix(string name)
        {
            // Empty names and names with a colon are refused, so the suffix always holds exactly
            // one colon, the leading one.
            if (string.IsNullOrEmpty(name) || name.Contains(":"))
                throw new ArgumentException("Invalid stream name: " + name, nameof(name));
            _name = name;
        }

        /// <summary>
        /// Lets a plain string stand where a suffix is expected; the constructor's checks still run
        /// and throw on a bad name.
        /// </summary>
        public static implicit operator NtfsStreamSuffix(string name) => new NtfsStreamSuffix(name);

        public override string ToString() => ":" + _name;
    }

    /// <summary>
    /// Reads and writes a named stream of a file, given as "file:stream". On NTFS it is the file's
    /// alternate data stream. Where there are none (Linux under Mono), the stream is kept in the
    /// file's extended attribute "user.stream", which stays with the file when it is renamed.
    /// </summary>
    public static class NtfsAlternateStream
    {
        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        public static void WriteAllText(string path, string contents, Encoding encoding)
        {
            // Writing defaults to UTF-8 without a byte order mark and treats null contents as
            // empty, which writes a zero-length stream.
            var data = (encoding ?? new UTF8Encoding(false)).GetBytes(contents ?? string.Empty);
            if (IsWindows)
            {
                using (var stream = OpenWindowsStream(path, FileAccess.Write, FileMode.Create))
                    stream.Write(data, 0, data.Length);
                return;
            }
            Split(path, out var file, out var name);
            // Flags 0 lets setxattr create the attribute or replace an existing one; a non-zero
            // result is reported with the native error text.
            if (setxattr(file, name, data, (IntPtr)data.Length, 0) != 0)
                throw new IOException($"Cannot write stream {path}: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
        }

        public static string ReadAllText(string path, Encoding encoding)
        {
            encoding = encoding ?? Encoding.UTF8;
            if (IsWindows)
            {
                using (var reader = new StreamReader(OpenWindowsStream(path, FileAccess.Read, FileMode.Open), encoding))
                    return reader.ReadToEnd();
            }
            Split(path, out var file, out var name);
            // A first call with no buffer asks only for the value's size. A negative result means
            // the attribute is missing or unreadable, and Math.Max keeps the array length valid
            // until that is checked.
            var size = (long)getxattr(file, name, null, IntPtr.Zero);
            var data = new byte[Math.Max(size, 0)];
            if (size < 0 || (long)getxattr(file, name, data, (IntPtr)data.Length) < 0)
                throw new FileNotFoundException("Stream not found", path);
            return encoding.GetString(data);
        }

        public static bool Exists(string path)
        {
            if (IsWindows)
                return GetFileAttributesW(path) != -1;
            Split(path, out var file, out var name);
            return (long)getxattr(file, name, null, IntPtr.Zero) >= 0;
        }

        private static void Split(string path, out string file, out string attributeName)
        {
            // The last colon separates the stream, so "/data/a.docx:meta" gives file
            // "/data/a.docx" and attribute "user.meta"; a leading or trailing colon is rejected.
            int i = path.LastIndexOf(':');
            if (i <= 0 || i == path.Length - 1)
                throw new ArgumentException("No stream name in " + path, nameof(path));
            file = path.Substring(0, i);
            attributeName = "user." + path.Substring(i + 1);
        }

        private static FileStream OpenWindowsStream(string path, FileAccess access, FileMode mode)
        {
            // Only FileAccess.Read opens for reading; any other access, including ReadWrite, is
            // opened with the write value. Other handles may read the stream meanwhile.
            var handle = CreateFileW(path, access == FileAccess.Read ? 0x80000000 : 0x40000000, FileShare.Read, IntPtr.Zero, mode, 0, IntPtr.Zero);
            if (handle.IsInvalid)
                throw new IOException("Cannot open stream " + path, Marshal.GetHRForLastWin32Error());
            // The FileStream takes over the handle and closes it when disposed.
            return new FileStream(handle, access);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int setxattr(string path, string name, byte[] value, IntPtr size, int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr getxattr(string path, string name, byte[] value, IntPtr size);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFileW(string name, uint access, FileShare share, IntPtr security, FileMode mode, uint flags, IntPtr template);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetFileAttributesW(string name);
    }
}
