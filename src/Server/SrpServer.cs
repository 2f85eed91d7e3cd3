using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Math;

namespace MultiRoomPlayer.Server;

/// <summary>
/// SRP-6a server side with RFC 5054 3072-bit group, SHA-512 (the exact variant
/// the HomeKit Pair-Setup protocol uses).
/// </summary>
internal sealed class SrpServer
{
    private static readonly BigInteger N = Srp6StandardGroups.rfc5054_3072.N;
    private static readonly BigInteger G = Srp6StandardGroups.rfc5054_3072.G;
    /// <summary>
    /// Byte length of N, 384 for the 3072-bit group; Pad left-fills values to this length.
    /// </summary>
    private static readonly int PadLen = (N.BitLength + 7) / 8;
    private readonly string _user;
    private readonly BigInteger _v, _b, _B;

    public byte[] Salt { get; } = RandomNumberGenerator.GetBytes(16);
    public byte[] PublicB { get; }
    public byte[] SessionKey { get; private set; } = Array.Empty<byte>();

    public SrpServer(string user, string password)
    {
        _user = user;
        var xIn = H(Salt, H(Encoding.UTF8.GetBytes(user + ":" + password)));
        var x = new BigInteger(1, xIn);
        _v = G.ModPow(x, N);
        _b = new BigInteger(1, RandomNumberGenerator.GetBytes(32));
        // The multiplier k hashes N unpadded but g padded to PadLen bytes.
        var k = new BigInteger(1, H(N.ToByteArrayUnsigned(), Pad(G)));
        _B = k.Multiply(_v).Add(G.ModPow(_b, N)).Mod(N);
        PublicB = Pad(_B);
    }

    private static byte[] H(params byte[][] parts)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
        foreach (var p in parts) hash.AppendData(p);
        return hash.GetHashAndReset();
    }

    private static byte[] Pad(BigInteger x)
    {
        var b = x.ToByteArrayUnsigned();
        // Values already PadLen bytes or longer come back unchanged; only shorter ones gain
        // leading zeros.
        if (b.Length >= PadLen) return b;
        var padded = new byte[PadLen];
        Buffer.BlockCopy(b, 0, padded, PadLen - b.Length, b.Length);
        return padded;
    }

    /// <summary>Returns M2 only if the client's M1 validates under some accepted encoding set.</summary>
    public byte[]? Verify(byte[] clientA, byte[] clientProof)
    {
        var A = new BigInteger(1, clientA);
        // A that is zero modulo N would force S to zero regardless of the password, so such values
        // are refused before any proof is computed.
        if (A.Mod(N).SignValue == 0) return null;

        var u = new BigInteger(1, H(Pad(A), Pad(_B)));
        var S = A.Multiply(_v.ModPow(u, N)).Mod(N).ModPow(_b, N);
        var hN = H(N.ToByteArrayUnsigned());
        var hg = H(G.ToByteArrayUnsigned());
        for (int i = 0; i < hN.Length; i++) hN[i] ^= hg[i];
        var hnXorG = hN;
        var hUser = H(Encoding.UTF8.GetBytes(_user));

        // Implementations disagree on whether padding is included for the shared
        // secret and for the public values that go into M1. Try each distinct
        // encoding, so the resulting key and M2 stay matched to whichever form was valid.
        foreach (var sEnc in DistinctForms(S.ToByteArrayUnsigned(), Pad(S)))
        {
            var K = H(sEnc);
            // The raw bytes sent by the client are tried as well, so a client that sent A with
            // leading zeros still matches when M1 hashed exactly those bytes.
            foreach (var aEnc in DistinctForms(A.ToByteArrayUnsigned(), Pad(A), clientA))
            foreach (var bEnc in DistinctForms(_B.ToByteArrayUnsigned(), PublicB))
            {
                var expected = H(hnXorG, hUser, Salt, aEnc, bEnc, K);
                if (CryptographicOperations.FixedTimeEquals(expected, clientProof))
                {
                    // SessionKey is set only on a matching proof and stays empty otherwise, so it
                    // pairs with the M2 returned here.
                    SessionKey = K;
                    // M2 reuses the A encoding and K that made M1 match, so the client can check
                    // it with its own choices.
                    return H(aEnc, expected, K);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Keeps the first of any byte-identical candidates in order, so each encoding combination is
    /// hashed only once.
    /// </summary>
    internal static List<byte[]> DistinctForms(params byte[][] forms)
    {
        var list = new List<byte[]>();
        foreach (var f in forms)
            if (!list.Any(x => x.AsSpan().SequenceEqual(f))) list.Add(f);
        return list;
    }
}
