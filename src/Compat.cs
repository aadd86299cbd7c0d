/*
 * Adds the newer framework members that the rest of the program calls, as C# extension blocks plus
 * two small types, so call sites such as Math.Clamp, Environment.TickCount64 or
 * textBox.PlaceholderText compile unchanged. Each member is self-contained, and none keeps state
 * between calls.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace System
{
    /// <summary>.NET Core members the program uses, supplied for .NET Framework 4.8 and Mono.</summary>
    internal static class Compat
    {
        extension(Math)
        {
            // The low bound is tested first, so when min exceeds max the result is min and no
            // exception is thrown. For example, Clamp(5, 1, 3) returns 3.
            public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
            public static long Clamp(long value, long min, long max) => value < min ? min : value > max ? max : value;
            public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
        }

        extension(Environment)
        {
            // Converts the high-resolution timer to milliseconds, multiplying before dividing to
            // keep sub-second precision. With a frequency of 10,000,000, a timestamp of 25,000,000
            // gives 2500.
            public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
            // The Process object is disposed after its Id is read, so each read queries the
            // current process again.
            public static int ProcessId { get { using var p = Process.GetCurrentProcess(); return p.Id; } }
            // Under Mono the process image is the runtime, so the entry assembly names the program.
            public static string? ProcessPath => Reflection.Assembly.GetEntryAssembly()?.Location;
        }

        extension(IO.File)
        {
            public static void Move(string source, string destination, bool overwrite)
            {
                // Overwrite is done as a delete followed by a move. Without overwrite, an existing
                // destination makes File.Move throw.
                if (overwrite && IO.File.Exists(destination))
                    IO.File.Delete(destination);
                IO.File.Move(source, destination);
            }
        }

        extension(IO.Path)
        {
            // Both separators count on every platform, and a null or empty path gives false.
            public static bool EndsInDirectorySeparator(string? path) =>
                !string.IsNullOrEmpty(path) && path![path.Length - 1] is '\\' or '/';
        }

        extension(Convert)
        {
            // BitConverter gives uppercase pairs joined by dashes, so {0x0A, 0xFF} becomes "0A-FF"
            // and then "0AFF".
            public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
        }

        extension(SHA256)
        {
            // Hashes from the stream's current position to its end on a pool thread. The caller
            // keeps the stream and must dispose it.
            public static Threading.Tasks.Task<byte[]> HashDataAsync(IO.Stream stream) =>
                Threading.Tasks.Task.Run(() => { using var sha = SHA256.Create(); return sha.ComputeHash(stream); });
        }

        extension(char)
        {
            // Unlike char.IsDigit, this accepts only '0' to '9' and not other Unicode decimal
            // digits.
            public static bool IsAsciiDigit(char c) => c is >= '0' and <= '9';
        }

        extension(string s)
        {
            // An empty string gives false instead of indexing past the end.
            public bool StartsWith(char c) => s.Length > 0 && s[0] == c;
            public bool Contains(string value, StringComparison comparison) => s.IndexOf(value, comparison) >= 0;
        }

        extension(Windows.Forms.Application)
        {
            // Dark colour mode exists only in newer Windows Forms; the theme paints the windows itself.
            public static void SetColorMode(Windows.Forms.SystemColorMode mode) { }
        }

        extension(Windows.Forms.TextBox box)
        {
            public string PlaceholderText
            {
                // The getter always returns an empty string. Only the setter has an effect,
                // handing the text to CueBanner.Set.
                get => "";
                set => RemoteDesktop.Core.Ui.CueBanner.Set(box, value);
            }
        }
    }

    internal static class MathF
    {
        public static float Max(float a, float b) => Math.Max(a, b);
    }
}

namespace System.Windows.Forms
{
    /// <summary>
    /// Lets SetColorMode calls name a mode. The value is never acted on.
    /// </summary>
    internal enum SystemColorMode { Classic, System, Dark }
}
