/*
 * Gives the program the members of newer .NET that it calls, by their newer names, through C#
 * extension blocks built on older framework calls: math helpers, file and path operations, hex and
 * hashing, little-endian reads, stream reads and writes, and string tests with a char argument.
 * Nothing here keeps state; each member forwards or combines existing calls. A
 * RuntimeHelpers.GetSubArray in the compiler's namespace lets range indexing such as x[..n]
 * compile on arrays.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace SelnoLor
{

    /// <summary>The members of newer .NET that the program calls and .NET Framework 4.8 lacks, so the
    /// callers read as they would on a current runtime.</summary>
    internal static class Compat
    {
        extension(Math)
        {
            // There is no check that lo <= hi: Clamp(5, 3, 1) finds 5 not below 3, then 5 above 1,
            // and returns 1.
            public static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;
            public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
            // Change of base: Log2(8) is ln 8 / ln 2, about 3, and it need not come out as an
            // exact integer.
            public static double Log2(double v) => Math.Log(v) / Math.Log(2);
        }

        extension(nint)
        {
            public static nint Zero => IntPtr.Zero;
        }

        extension(File)
        {
            public static void Move(string from, string to, bool overwrite)
            {
                // Two separate steps: if the move then fails, the old destination has already been
                // deleted.
                if (overwrite && File.Exists(to)) File.Delete(to);
                File.Move(from, to);
            }
        }

        extension(Path)
        {
            public static string GetRelativePath(string relativeTo, string path)
            {
                // The root ends in exactly one separator, so the prefix test matches whole folder
                // names only: with relativeTo C:\a, the path C:\ab\x does not start with "C:\a\",
                // while C:\a\one\b.txt gives "one\b.txt".
                string root = Path.GetFullPath(relativeTo).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(path);
                if (full.StartsWith(root, StringComparison.Ordinal)) return full.Substring(root.Length);
                // The folder itself gives ".".
                if (full + Path.DirectorySeparatorChar == root) return ".";
                // Paths outside the root go through MakeRelativeUri, which writes ../ segments
                // with forward slashes and escapes: from C:\a\b to C:\a\c this gives "../c",
                // returned as "..\c".
                Uri rel = new Uri(root).MakeRelativeUri(new Uri(full));
                return Uri.UnescapeDataString(rel.ToString()).Replace('/', Path.DirectorySeparatorChar);
            }
        }

        extension(Environment)
        {
            // A managed .exe is started by Mono itself, so the entry assembly is the program's own file.
            public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
        }

        extension(Convert)
        {
            // BitConverter writes "0A-FF"; dropping the dashes leaves "0AFF", in upper case.
            public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
        }

        extension(SHA256)
        {
            public static byte[] HashData(byte[] data) { using SHA256 h = SHA256.Create(); return h.ComputeHash(data); }
        }

        extension(Encoding)
        {
            // Code page 28591 is ISO-8859-1: one byte per character for 0 to 255, which suits
            // four-letter box types.
            public static Encoding Latin1 => Encoding.GetEncoding(28591);
        }

        extension(BinaryPrimitives)
        {
            public static float ReadSingleLittleEndian(ReadOnlySpan<byte> b)
            {
                int bits = BinaryPrimitives.ReadInt32LittleEndian(b);
                // GetBytes and ToSingle both use the machine's byte order, so the round trip keeps
                // the bits that were read as little-endian.
                return BitConverter.ToSingle(BitConverter.GetBytes(bits), 0);
            }
        }

        extension(Array)
        {
            public static void Fill<T>(T[] a, T v) { for (int i = 0; i < a.Length; i++) a[i] = v; }
        }

        extension(ProcessStartInfo psi)
        {
            // Mono has the property although the framework's reference does not; elsewhere the
            // runtime's own stdin encoding stays.
            public Encoding? StandardInputEncoding
            {
                // The property is looked up again on each access; where it is absent, get yields
                // null and set does nothing.
                get => typeof(ProcessStartInfo).GetProperty("StandardInputEncoding")?.GetValue(psi) as Encoding;
                set => typeof(ProcessStartInfo).GetProperty("StandardInputEncoding")?.SetValue(psi, value);
            }
        }

        extension(Stream s)
        {
            public void Write(byte[] b) => s.Write(b, 0, b.Length);

            // Read may return fewer bytes than asked for, so the loop continues until count is
            // met. A read of 0 before that throws, and bytes read so far stay in b.
            public void ReadExactly(byte[] b, int offset, int count)
            {
                while (count > 0)
                {
                    int n = s.Read(b, offset, count);
                    if (n == 0) throw new EndOfStreamException();
                    offset += n; count -= n;
                }
            }

            public Task<int> ReadAsync(byte[] b, CancellationToken ct) => s.ReadAsync(b, 0, b.Length, ct);

            public Task WriteAsync(ReadOnlyMemory<byte> m, CancellationToken ct) =>
                MemoryMarshal.TryGetArray(m, out ArraySegment<byte> a) ? s.WriteAsync(a.Array, a.Offset, a.Count, ct) : s.WriteAsync(m.ToArray(), 0, m.Length, ct);

        }

        extension(HttpContent c)
        {
            // The token is accepted but not handed on to the read.
            public Task<Stream> ReadAsStreamAsync(CancellationToken ct) => c.ReadAsStreamAsync();
        }

        extension(TcpListener l)
        {
            // The caller stops the listener when the token is cancelled, which ends the wait.
            public Task<TcpClient> AcceptTcpClientAsync(CancellationToken ct) => l.AcceptTcpClientAsync();
        }

        extension(string s)
        {
            public bool Contains(char c) => s.IndexOf(c) >= 0;
            public bool StartsWith(char c) => s.Length > 0 && s[0] == c;
            public bool EndsWith(char c) => s.Length > 0 && s[s.Length - 1] == c;
            public string[] Split(char c, StringSplitOptions o) => s.Split(new[] { c }, o);
        }

        /// <summary>
        /// Lets a foreach deconstruct dictionary entries into (key, value), as in MainForm.Answer.
        /// </summary>
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> kv, out TKey key, out TValue value)
        {
            key = kv.Key;
            value = kv.Value;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>What the compiler calls for a range on an array (x[..n]).</summary>
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            (int offset, int length) = range.GetOffsetAndLength(array.Length);
            T[] a = new T[length];
            Array.Copy(array, offset, a, 0, length);
            return a;
        }
    }
}
