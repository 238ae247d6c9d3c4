using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace TelviRio;

/// <summary>WireGuard's key pairs: X25519, each key 32 bytes in base64.</summary>
internal static class Curve25519
{
    internal static (string priv, string pub) NewKeyPair()
    {
        var k = new X25519PrivateKeyParameters(new SecureRandom());
        return (Convert.ToBase64String(k.GetEncoded()), Convert.ToBase64String(k.GeneratePublicKey().GetEncoded()));
    }

    internal static string PublicKeyOf(string priv) =>
        Convert.ToBase64String(new X25519PrivateKeyParameters(Convert.FromBase64String(priv)).GeneratePublicKey().GetEncoded());
}
