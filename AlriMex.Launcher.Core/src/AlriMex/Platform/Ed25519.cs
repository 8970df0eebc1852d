using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace AlriMex.Platform;

/// <summary>
/// .NET has no Ed25519 of its own, so the signature math is handed to BouncyCastle. Only
/// verification lives here: the launcher checks releases and never signs one.
/// </summary>
public static class Ed25519
{
    /// <summary>
    /// A key or signature of the wrong length gives false rather than an exception, so callers
    /// treat anything they cannot verify as untrusted.
    /// </summary>
    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        if (publicKey.Length != Ed25519PublicKeyParameters.KeySize || signature.Length != Ed25519PrivateKeyParameters.SignatureSize)
            return false;
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey));
        verifier.BlockUpdate(message, 0, message.Length);
        return verifier.VerifySignature(signature);
    }
}
