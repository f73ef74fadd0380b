using System.Runtime.InteropServices;
using System.Text;

namespace ModernPlayer;

/// <summary>
/// A secret the host is willing to keep, sealed to this Windows profile
/// with DPAPI.
///
/// CRYPTPROTECT_UI_FORBIDDEN makes a call that would need to prompt
/// fail instead, so the player comes up whether or not the vault opens.
/// </summary>
internal static class HostVault
{
    private const int NoUi = 0x1;   // CRYPTPROTECT_UI_FORBIDDEN

    /// <summary>
    /// Prefix of the sealed blob's entropy. Together with the bound
    /// value it keeps a blob sealed for one binding from opening as
    /// another.
    /// </summary>
    private const string Label = "modernplayer/vault/v1|";

    /// <summary>
    /// This matches DATA_BLOB: a 32-bit size followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob
    {
        public int    Size;
        public IntPtr Data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref Blob input, string description, ref Blob entropy, IntPtr reserved,
        IntPtr prompt, int flags, ref Blob output);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref Blob input, IntPtr description, ref Blob entropy, IntPtr reserved,
        IntPtr prompt, int flags, ref Blob output);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// This returns null on any failure and never throws. Output memory comes from crypt32 and is
    /// released with LocalFree.
    /// </summary>
    private static byte[]? Run(byte[] data, byte[] entropy, bool seal)
    {
        // At least one byte is allocated, so empty input or entropy still has a valid pointer
        // while Size stays 0.
        var input  = new Blob { Size = data.Length,
                                Data = Marshal.AllocHGlobal(Math.Max(1, data.Length)) };
        var salt   = new Blob { Size = entropy.Length,
                                Data = Marshal.AllocHGlobal(Math.Max(1, entropy.Length)) };
        var output = default(Blob);
        try
        {
            Marshal.Copy(data, 0, input.Data, data.Length);
            Marshal.Copy(entropy, 0, salt.Data, entropy.Length);

            bool ok = seal
                ? CryptProtectData(ref input, "Modern Player", ref salt, IntPtr.Zero,
                                   IntPtr.Zero, NoUi, ref output)
                : CryptUnprotectData(ref input, IntPtr.Zero, ref salt, IntPtr.Zero,
                                     IntPtr.Zero, NoUi, ref output);
            // Unsealing fails under another profile, with a different bind, or on a corrupt blob.
            if (!ok || output.Data == IntPtr.Zero) return null;

            var bytes = new byte[output.Size];
            Marshal.Copy(output.Data, bytes, 0, output.Size);
            return bytes;
        }
        catch
        {
            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(input.Data);
            Marshal.FreeHGlobal(salt.Data);
            if (output.Data != IntPtr.Zero) LocalFree(output.Data);
        }
    }

    /// <summary>
    /// Open must be given the same bind. An empty bind still carries the Label prefix.
    /// </summary>
    internal static string? Seal(string plain, string bind)
    {
        var blob = Run(Encoding.UTF8.GetBytes(plain), Encoding.UTF8.GetBytes(Label + bind), seal: true);
        return blob is null ? null : Convert.ToBase64String(blob);
    }

    /// <summary>
    /// Text that is not base64 returns null, the same as a bind mismatch.
    /// </summary>
    internal static string? Open(string sealedText, string bind)
    {
        try
        {
            var blob = Convert.FromBase64String(sealedText);
            var raw  = Run(blob, Encoding.UTF8.GetBytes(Label + bind), seal: false);
            return raw is null ? null : Encoding.UTF8.GetString(raw);
        }
        catch
        {
            return null;
        }
    }
}
