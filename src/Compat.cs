using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace LitePad
{

    /// <summary>
    /// Members that the program's modern .NET code uses and that net48 under Mono lacks; each one does what
    /// the newer runtime does for these callers.
    /// </summary>
    internal static class Compat
    {
        extension(Application)
        {
            /// <summary>Mono's Windows Forms has no DPI awareness modes, so nothing is changed.</summary>
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }

        extension(ObjectDisposedException)
        {
            public static void ThrowIf(bool condition, object instance)
            {
                if (condition) throw new ObjectDisposedException(instance.GetType().FullName);
            }
        }

        static readonly ConditionalWeakTable<TextBox, string> placeholders = new();

        extension(TextBox box)
        {
            /// <summary>Mono's TextBox draws no placeholder; the value is only kept.</summary>
            public string PlaceholderText
            {
                get => placeholders.TryGetValue(box, out var text) ? text : "";
                set { placeholders.Remove(box); placeholders.Add(box, value); }
            }
        }

        public static void Convert(this Decoder decoder, byte[] bytes, char[] chars, bool flush,
            out int bytesUsed, out int charsUsed, out bool completed)
            => decoder.Convert(bytes, 0, bytes.Length, chars, 0, chars.Length, flush, out bytesUsed, out charsUsed, out completed);

        public static IEnumerable<T> Select<T>(this MatchCollection matches, Func<Match, T> selector)
            => matches.Cast<Match>().Select(selector);
    }

    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    internal static class NativeLibrary
    {
        /// <summary>
        /// The editor library here is the managed Scintilla stand-in, so loading means loading that assembly.
        /// </summary>
        public static nint Load(string path)
        {
            if (!File.Exists(path)) throw new DllNotFoundException(path);
            Assembly.LoadFrom(path);
            return 1;
        }
    }

    internal static class RandomAccess
    {
        /// <summary>
        /// Reads at an offset without owning the handle; the temporary stream leaves the handle open.
        /// </summary>
        public static int Read(SafeFileHandle handle, Span<byte> buffer, long fileOffset)
        {
            using var stream = new FileStream(new SafeFileHandle(handle.DangerousGetHandle(), false), FileAccess.Read, 1);
            stream.Position = fileOffset;
            var data = new byte[buffer.Length];
            int read = stream.Read(data, 0, data.Length);
            data.AsSpan(0, read).CopyTo(buffer);
            return read;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// net48's RuntimeHelpers lacks GetSubArray, which the compiler calls for a range on an array
    /// (data[..count]); the compiler takes this declaration, and array initializers still compile without
    /// the members it doesn't repeat.
    /// </summary>
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}
