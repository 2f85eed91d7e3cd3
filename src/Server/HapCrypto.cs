/*
 * Thin byte-array wrappers over .NET and BouncyCastle primitives: HKDF-SHA512 key derivation,
 * ChaCha20-Poly1305 sealing with text nonces, Ed25519 signing and X25519 key agreement. No state
 * is kept; callers supply every key and nonce. Open, Verify and Agree signal a failed check with
 * null or false.
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Math.EC.Rfc7748;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace MultiRoomPlayer.Server;

/// <summary>Crypto primitives needed by HAP (HKDF-SHA512, ChaCha20-Poly1305, Curve25519, Ed25519).</summary>
internal static class HapCrypto
{
    /// <summary>
    /// Always yields 32 bytes; salt and info are ASCII-encoded, so non-ASCII characters become '?'.
    /// </summary>
    public static byte[] Hkdf(byte[] secret, string salt, string info) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA512, secret, 32,
            Encoding.ASCII.GetBytes(salt), Encoding.ASCII.GetBytes(info));

    /// <summary>
    /// The 12-byte nonce is four zero bytes followed by the first eight ASCII characters of text;
    /// shorter text throws.
    /// </summary>
    private static byte[] Nonce(string text)
    {
        var n = new byte[12];
        Encoding.ASCII.GetBytes(text, 0, 8, n, 4);
        return n;
    }

    public static byte[] Seal(byte[] key, string nonce, byte[] plain)
    {
        // Ciphertext keeps the plaintext length and the 16-byte tag follows it, so 10 plaintext
        // bytes give 26 output bytes.
        var output = new byte[plain.Length + 16];
        using var chacha = new ChaCha20Poly1305(key);
        chacha.Encrypt(Nonce(nonce), plain, output.AsSpan(0, plain.Length), output.AsSpan(plain.Length));
        return output;
    }

    public static byte[]? Open(byte[] key, string nonce, byte[] data)
    {
        // Input shorter than one tag cannot be valid; exactly 16 bytes decrypts to an empty array.
        if (data.Length < 16) return null;
        var plain = new byte[data.Length - 16];
        try
        {
            using var chacha = new ChaCha20Poly1305(key);
            chacha.Decrypt(Nonce(nonce), data.AsSpan(0, plain.Length), data.AsSpan(plain.Length), plain);
            return plain;
        }
        catch (CryptographicException) { return null; }
    }

    public static byte[] PublicKey(byte[] secret)
    {
        var pub = new byte[32];
        Ed25519.GeneratePublicKey(secret, 0, pub, 0);
        return pub;
    }

    public static byte[] Sign(byte[] secret, byte[] message)
    {
        var sig = new byte[64];
        Ed25519.Sign(secret, 0, message, 0, message.Length, sig, 0);
        return sig;
    }

    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        // Mis-sized keys or signatures are rejected before the Ed25519 check.
        return publicKey.Length == 32 && signature.Length == 64 && Ed25519.Verify(signature, 0, publicKey, 0, message, 0, message.Length);
    }

    /// <summary>Generate a Curve25519 keypair for session ECDH.</summary>
    public static (byte[] secret, byte[] pub) NewCurveKey()
    {
        var secret = RandomNumberGenerator.GetBytes(32);
        var pub = new byte[32];
        X25519.ScalarMultBase(secret, 0, pub, 0);
        return (secret, pub);
    }

    public static byte[]? Agree(byte[] secret, byte[] peerPublic)
    {
        if (peerPublic.Length != 32) return null;
        var shared = new byte[32];
        // A false result from CalculateAgreement is returned as null.
        return X25519.CalculateAgreement(secret, 0, peerPublic, 0, shared, 0) ? shared : null;
    }
}
