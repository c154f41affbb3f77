/*
 * Verifies base64 ECDSA signatures over UTF-8 text, using a public key that is imported from a
 * base64 SubjectPublicKeyInfo constant once, on first use. Tagged checks prepend a fixed prefix,
 * so a signature made over a tagged message does not also verify the bare tag.
 */
using System.Security.Cryptography;
using System.Text;

namespace App.Security;

/// Checks detached ECDSA signatures against the embedded public key.
public static class SignatureVerifier
{
    private const string TagPrefix = "PHT1|";

    private const string PublicKeyBase64 = EncodedConstants.EncodedValue;

    private static readonly Lazy<ECDsa> PublicKey = new(LoadPublicKey);

    public static bool VerifyTagged(string tag, string signatureBase64)
        => !string.IsNullOrEmpty(tag) && VerifySignature(TagPrefix + tag, signatureBase64);

    public static bool VerifySignature(string message, string signatureBase64)
    {
        if (string.IsNullOrEmpty(signatureBase64))
            return false;
        try
        {
            var signature = Convert.FromBase64String(signatureBase64);
            // The hash is SHA-256 and the signature must be DER-encoded. Malformed base64, or a
            // failure while loading the key, ends in the catch and yields false.
            return PublicKey.Value.VerifyData(Encoding.UTF8.GetBytes(message), signature,
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch
        {
            return false;
        }
    }

    private static ECDsa LoadPublicKey()
    {
        var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyBase64), out _);
        return key;
    }
}
