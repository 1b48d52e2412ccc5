using System.Net;

namespace IxteVia;

/// <summary>
/// The Gemini key, saved encrypted for this Windows account, with the GEMINI_API_KEY variable
/// as a fallback.
/// </summary>
public static class GeminiKey
{
    // Windows' own per-user encryption (DPAPI). The file means nothing anywhere but this account
    // on this PC; moving it, or copying a whole folder to another machine, leaves the key unreadable.
    [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob input, string description, nint entropy, nint reserved, nint prompt, int flags, ref Blob output);

    [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy, nint reserved, nint prompt, int flags, ref Blob output);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    private static string File => Path.Combine(AppInfo.Data, "gemini-key.bin");

    /// <summary>Where the effective key comes from. A key saved in ZenrilioAI's own settings wins
    /// over the Windows variable; null means nothing is set.</summary>
    public static string? Source
    {
        get
        {
            // Keep this order in step with Current: saved file, then this process's variable, then
            // the user's stored variable.
            if (Saved() is not null) return "zenrilio";
            string? process = Environment.GetEnvironmentVariable("GEMINI_API_KEY");
            if (!string.IsNullOrEmpty(process)) return "windows";
            // The user-level variable is read from the registry, so a key set after the app
            // started is still found without a restart.
            string? user = Environment.GetEnvironmentVariable("GEMINI_API_KEY", EnvironmentVariableTarget.User);
            return string.IsNullOrEmpty(user) ? null : "windows";
        }
    }

    /// <summary>The key in effect. ZenrilioAI's own key wins; the Windows variable is only a fallback.</summary>
    public static string? Current
    {
        get
        {
            string? saved = Saved();
            if (saved is not null) return saved;
            string? process = Environment.GetEnvironmentVariable("GEMINI_API_KEY");
            if (!string.IsNullOrEmpty(process)) return process;
            string? user = Environment.GetEnvironmentVariable("GEMINI_API_KEY", EnvironmentVariableTarget.User);
            return string.IsNullOrEmpty(user) ? null : user;
        }
    }

    /// <summary>Encrypt and save.</summary>
    public static void Save(string key)
    {
        Directory.CreateDirectory(AppInfo.Data);
        // Trimmed here and in CheckAsync, so pasted whitespace never ends up in the header or the
        // file.
        System.IO.File.WriteAllBytes(File, Protect(System.Text.Encoding.UTF8.GetBytes(key.Trim()), encrypt: true));
    }

    /// <summary>Forget it.</summary>
    public static void Remove() { if (System.IO.File.Exists(File)) System.IO.File.Delete(File); }

    private static string? Saved()
    {
        try
        {
            if (!System.IO.File.Exists(File)) return null;
            string key = System.Text.Encoding.UTF8.GetString(Protect(System.IO.File.ReadAllBytes(File), encrypt: false));
            // An empty decrypted key counts as nothing saved, so the environment variable can
            // still take effect.
            return key.Length == 0 ? null : key;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return null; // a file moved from another machine can't be opened; say nothing set
        }
    }

    /// <summary>
    /// Whether a key will be accepted; null means it is, otherwise the message to show.
    /// </summary>
    /// <remarks>
    /// Uses the model list rather than a generation request. A key that has reached its limit
    /// (<see cref="HttpStatusCode"/> 429, too many requests) is not reported here as a key being refused.
    /// </remarks>
    public static async Task<string?> CheckAsync(string key, CancellationToken cancel = default)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // Listing one model checks the key without a generation request, so no generation quota is
        // spent.
        using var request = new HttpRequestMessage(HttpMethod.Get, AppInfo.Reached("https://generativelanguage.googleapis.com/v1beta/models?pageSize=1"));
        request.Headers.Add("x-goog-api-key", key.Trim());
        HttpResponseMessage reply;
        // A timeout surfaces as TaskCanceledException, so a caller's cancellation also gets the
        // offline message.
        try { reply = await http.SendAsync(request, cancel); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        { return "ZenrilioAI couldn't reach Google to check the key. Is this PC online?"; }

        // Any status not listed, such as a server error, is shown with its code rather than blamed
        // on the key.
        using (reply)
            return reply.StatusCode switch
            {
                HttpStatusCode.OK => null,
                HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                    => "Google didn't accept that key. Check it was copied whole (it starts with AIza), or create a new one.",
                (HttpStatusCode)429
                    => "Google says this key has reached its limit for now. Try again later, or use another key.",
                _ => $"Google answered {(int)reply.StatusCode} ({reply.ReasonPhrase}). Try again in a minute.",
            };
    }

    private struct Blob
    {
        public int Size;
        public nint Data;
    }

    internal static byte[] Protect(byte[] data, bool encrypt)
    {
        // AllocHGlobal with zero bytes may hand back no block, so at least one byte is reserved;
        // Size still says zero, and an empty key round-trips to an empty array.
        var input = new Blob { Size = data.Length, Data = System.Runtime.InteropServices.Marshal.AllocHGlobal(Math.Max(1, data.Length)) };
        var output = new Blob();
        try
        {
            System.Runtime.InteropServices.Marshal.Copy(data, 0, input.Data, data.Length);
            bool ok = encrypt
                ? CryptProtectData(ref input, "ZenrilioAI Gemini key", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x01 /* UI_FORBIDDEN */, ref output)
                : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x01, ref output);
            // Read the Win32 error before any other call can overwrite it; SetLastError on the
            // import is what makes it available.
            if (!ok) throw new InvalidOperationException($"Windows couldn't {(encrypt ? "encrypt" : "decrypt")} the key (error {System.Runtime.InteropServices.Marshal.GetLastWin32Error()}).");
            var result = new byte[output.Size];
            System.Runtime.InteropServices.Marshal.Copy(output.Data, result, 0, output.Size);
            return result;
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal(input.Data);
            // DPAPI allocates the output buffer and the caller frees it with LocalFree, not
            // FreeHGlobal; it stays zero when the call fails before allocating.
            if (output.Data != IntPtr.Zero) LocalFree(output.Data);
        }
    }
}
