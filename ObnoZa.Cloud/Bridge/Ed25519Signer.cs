using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using BcEd25519Signer = Org.BouncyCastle.Crypto.Signers.Ed25519Signer;

namespace ObnoZa.Cloud.Bridge;

/// <summary>
/// An Ed25519 key pair (RFC 8032). Signatures are detached: the 64-byte signature travels apart
/// from the signed bytes. The 32-byte seed is the whole private key, so a key store keeps only it.
/// </summary>
public sealed class Ed25519Signer
{
    private readonly Ed25519PrivateKeyParameters _key;

    private Ed25519Signer(Ed25519PrivateKeyParameters key)
    {
        _key = key;
        PublicKey = key.GeneratePublicKey().GetEncoded();
    }

    /// <summary>The 32-byte public key.</summary>
    public byte[] PublicKey { get; }

    public static Ed25519Signer Generate() => new(new Ed25519PrivateKeyParameters(new SecureRandom()));

    public static Ed25519Signer FromSeed(byte[] seed) => new(new Ed25519PrivateKeyParameters(seed));

    public byte[] ExportSeed() => _key.GetEncoded();

    /// <summary>Signs the bytes and returns the 64-byte signature in base64.</summary>
    public string SignDetachedBase64(byte[] data)
    {
        var signer = new BcEd25519Signer();
        signer.Init(true, _key);
        signer.BlockUpdate(data, 0, data.Length);
        return Convert.ToBase64String(signer.GenerateSignature());
    }
}
