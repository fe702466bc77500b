/*
 * Verifies a license key and returns its data only once the signature matches. White space is
 * stripped, the prefix is checked, and the rest is split at its dot into payload and signature,
 * both base64url. The signature is checked as RSA PKCS#1 over SHA-256 of the raw payload bytes,
 * with a key read from SubjectPublicKeyInfo DER. Only after that is the payload parsed as JSON.
 * Each stage turns its expected exceptions into null and a clause starting with "it" in failure,
 * which is empty on success.
 */
using System.Formats.Asn1;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxlaTec.Core.Licensing;

/// <summary>
/// A license key: <c>BBR1-</c>, the license data as base64url JSON, a dot, and the base64url
/// RSA SHA-256 (PKCS#1) signature of that JSON by Pribedex Marketing's private key.
/// </summary>
public static class LicenseKey
{
    /// <summary>
    /// Compared ordinally, so the prefix typed in lower case is refused.
    /// </summary>
    private const string Prefix = "BBR1-";

    /// <summary>Keys arrive pasted from mail or chat, broken over lines: white space is dropped.</summary>
    public static string Normalize(string key) => new((key ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>The license data when the key is signed by the holder of <paramref name="publicKey"/>
    /// (a SubjectPublicKeyInfo), otherwise null with the reason in <paramref name="failure"/>.</summary>
    public static LicenseData? Verify(string key, byte[] publicKey, out string failure)
    {
        var text = Normalize(key);
        if (!text.StartsWith(Prefix, StringComparison.Ordinal))
        {
            failure = "it does not start with " + Prefix + ".";
            return null;
        }

        // Base64url never contains '.', so a whole key gives exactly two parts; no dot or several
        // dots mean a damaged key.
        var parts = text.Substring(Prefix.Length).Split('.');
        byte[] payload, signature;
        try
        {
            // Thrown only to reach the same damaged-key message that bad base64 gets.
            if (parts.Length != 2) throw new FormatException();
            payload = FromBase64Url(parts[0]);
            signature = FromBase64Url(parts[1]);
        }
        catch (FormatException)
        {
            failure = "it is incomplete or damaged. Paste the whole key again.";
            return null;
        }

        try
        {
            // Malformed DER throws AsnContentException and a non-RSA key throws
            // CryptographicException; both end in the could-not-be-checked message.
            using var rsa = RsaFromSpki(publicKey);
            // The signature covers the exact payload bytes, so the JSON below is read only once it
            // is known to be unchanged.
            if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                failure = "its signature does not match: it was changed, or it was not issued by Pribedex Marketing.";
                return null;
            }
        }
        catch (Exception ex) when (ex is CryptographicException or AsnContentException)
        {
            failure = "it could not be checked (" + ex.Message + ").";
            return null;
        }

        try
        {
            // A missing required property throws KeyNotFoundException, a value of the wrong JSON
            // kind InvalidOperationException, and a badly written date FormatException; only
            // Mobile and Email may be absent, and they become empty.
            using var doc = JsonDocument.Parse(payload);
            var r = doc.RootElement;
            failure = "";
            return new LicenseData
            {
                Id = r.GetProperty("Id").GetString() ?? "",
                CustomerName = r.GetProperty("CustomerName").GetString() ?? "",
                Mobile = r.TryGetProperty("Mobile", out var mobile) ? mobile.GetString() ?? "" : "",
                Email = r.TryGetProperty("Email", out var email) ? email.GetString() ?? "" : "",
                MachineId = r.GetProperty("MachineId").GetString() ?? "",
                MaxConcurrentUsers = r.GetProperty("MaxConcurrentUsers").GetInt32(),
                IssuedOn = Date(r.GetProperty("IssuedOn")),
                ExpiresOn = Date(r.GetProperty("ExpiresOn")),
            };
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            failure = "its contents could not be read.";
            return null;
        }
    }

    private static DateOnly Date(JsonElement e) =>
        DateOnly.TryParseExact(e.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : throw new FormatException();

    private static byte[] FromBase64Url(string s)
    {
        var b64 = s.Replace('-', '+').Replace('_', '/');
        // Maps the URL alphabet back and pads to a multiple of four: 22 characters give 22 % 4 =
        // 2, so (4 - 2) % 4 = 2 '=' are added, while 24 characters get none.
        return Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
    }

    /// <summary>Reads the RSA key out of the DER of a SubjectPublicKeyInfo.</summary>
    private static RSA RsaFromSpki(byte[] spki)
    {
        // A SubjectPublicKeyInfo is a SEQUENCE of an AlgorithmIdentifier SEQUENCE, whose first
        // item is the OID, and a BIT STRING holding the RSAPublicKey SEQUENCE of modulus then
        // exponent.
        var info = new AsnReader(spki, AsnEncodingRules.DER).ReadSequence();
        if (info.ReadSequence().ReadObjectIdentifier() != "1.2.840.113549.1.1.1")
            throw new CryptographicException("the public key is not an RSA key");
        var key = new AsnReader(info.ReadBitString(out _), AsnEncodingRules.DER).ReadSequence();
        var rsa = RSA.Create();
        // DER integers are signed, so a modulus with its top bit set starts with one 0x00 byte;
        // only that first byte is dropped, leaving 256 bytes for a 2048-bit key.
        rsa.ImportParameters(new RSAParameters
        {
            Modulus = key.ReadIntegerBytes().ToArray().SkipWhile((b, i) => b == 0 && i == 0).ToArray(),
            Exponent = key.ReadIntegerBytes().ToArray(),
        });
        return rsa;
    }
}
