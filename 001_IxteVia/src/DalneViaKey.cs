using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxteVia;

/// <summary>What a licence key says: who it was issued to, when, and which DalneVia apps it covers.</summary>
internal sealed class DalneViaKeyInfo(string name, string email, DateTime issuedUtc, IReadOnlyList<string> products)
{
    public string Name { get; } = name;
    public string Email { get; } = email;
    public DateTime IssuedUtc { get; } = issuedUtc;

    /// <summary>True for a key issued for this product, and for a DalneVia Suite key ("suite1"),
    /// which covers every app of the suite.</summary>
    public bool Covers(string product) =>
        products.Contains(product, StringComparer.OrdinalIgnoreCase) || products.Contains("suite1", StringComparer.OrdinalIgnoreCase);
}

/// <summary>DalneVia's licence keys, checked on this PC with nothing sent anywhere. A key is
/// "DAI1-", then what it says (base64url JSON: name, email, issued, products), a dot, and DalneVia's
/// signature of that (base64url, ECDSA P-256 with SHA-256, r‖s).</summary>
internal static class DalneViaKey
{
    private const string Prefix = "DAI1-";

    /// <summary>The SPKI public key DalneVia signs keys with. None is built into this copy, so no key
    /// reads as valid and the program runs on its trial.</summary>
    public const string PublicKey = "";

    /// <summary>The key's details when it is whole, signed by DalneVia and covers
    /// <paramref name="product"/>; otherwise null and the reason to show. Spaces and line breaks
    /// in the key don't count, so a key pasted across lines reads the same.</summary>
    public static (DalneViaKeyInfo? Info, string? Error) Read(string? key, string product)
    {
        var text = new string((key ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (text.Length == 0) return (null, "Paste your key first. It starts with DAI1-.");
        if (!text.StartsWith(Prefix, StringComparison.Ordinal))
            return (null, "That isn't a ZenrilioAI key: a key starts with DAI1-. Copy it from your email again.");
        byte[] said, signature;
        DalneViaKeyInfo info;
        try
        {
            var parts = text[Prefix.Length..].Split('.');
            if (parts.Length != 2) throw new FormatException();
            said = FromBase64Url(parts[0]);
            signature = FromBase64Url(parts[1]);
            using var json = JsonDocument.Parse(said);
            var root = json.RootElement;
            info = new DalneViaKeyInfo(root.GetProperty("name").GetString()!, root.GetProperty("email").GetString()!,
                root.GetProperty("issued").GetDateTime().ToUniversalTime(),
                root.GetProperty("products").EnumerateArray().Select(p => p.GetString()!).ToList());
        }
        catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return (null, "That key is incomplete or damaged. Copy all of it from your email, from DAI1- to the end.");
        }
        if (PublicKey.Length == 0)
            return (null, "Keys can't be checked in this copy yet: it needs DalneVia's public key built in.");
        if (!Signed(said, signature))
            return (null, "That key isn't signed by DalneVia, so it can't be used. Copy it from your email again.");
        if (!info.Covers(product))
            return (null, "That key is for another DalneVia app, not ZenrilioAI.");
        return (info, null);
    }

    /// <summary>
    /// net48 has no ImportSubjectPublicKeyInfo: BouncyCastle reads the key and checks the r‖s
    /// signature, as ContentUpdates does. A signature of the wrong length is no signature.
    /// </summary>
    private static bool Signed(byte[] said, byte[] signature)
    {
        var key = Org.BouncyCastle.Security.PublicKeyFactory.CreateKey(Convert.FromBase64String(PublicKey));
        var verifier = Org.BouncyCastle.Security.SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        verifier.Init(false, key);
        verifier.BlockUpdate(said, 0, said.Length);
        try { return verifier.VerifySignature(signature); }
        catch (ArgumentException) { return false; }
    }

    private static byte[] FromBase64Url(string text)
    {
        var base64 = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }
}

/// <summary>This PC, as the licence and the free taste count it.</summary>
internal static class PcFingerprint
{
    /// <summary>64 lowercase hex characters: the SHA-256 of Windows' id for this installation
    /// (MachineGuid), or of the computer's name where there is none. The same on every run.</summary>
    public static string Current { get; } =
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(MachineId())));

    private static string MachineId()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is string { Length: > 0 } id) return id;
        }
        catch (Exception) { }
        return Environment.MachineName;
    }
}
