using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace MiriLio.App.ConnectionTest;

/// <summary>
/// Client side of the encrypted connection test channel. The client holds an
/// ephemeral ECDH P-256 key. The server replies with its own ephemeral key, a
/// random nonce and the ciphertext. The shared secret is turned into a key with
/// HKDF-SHA256, and that key opens the AES-256-GCM payload.
/// </summary>
public static class ConnectionTestCrypto
{
	public const int Version = 1;

	private static readonly byte[] Salt = Encoding.ASCII.GetBytes("talviria-connection-test-v1");
	private static readonly byte[] Info = Encoding.ASCII.GetBytes("targets");
	private const int TagBytes = 16;

	public static ECDiffieHellman CreateClientKey() =>
		ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

	public static string PublicKeyBase64(ECDiffieHellman clientKey) =>
		Convert.ToBase64String(clientKey.ExportSubjectPublicKeyInfo());

	/// <exception cref="CryptographicException">Envelope tampered or wrong key.</exception>
	public static byte[] Decrypt(ECDiffieHellman clientPrivate, EncryptedEnvelope envelope)
	{
		// Any envelope version other than 1 is rejected before the key or any base64 field is
		// parsed.
		if (envelope.V != Version)
			throw new CryptographicException($"Unsupported envelope version {envelope.V}.");

		using var serverKey = ECDiffieHellman.Create();
		serverKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(envelope.ServerKey), out _);
		var nonce = Convert.FromBase64String(envelope.Nonce);
		var data = Convert.FromBase64String(envelope.Data);
		// AES-GCM needs a 12-byte nonce, and the data must hold at least the 16-byte tag. A tag
		// with no ciphertext passes and decrypts to an empty array.
		if (nonce.Length != 12 || data.Length < TagBytes)
			throw new CryptographicException("Malformed envelope.");

		// This is the raw shared x-coordinate with no hashing; HKDF in Open supplies the key
		// derivation.
		var secret = clientPrivate.DeriveRawSecretAgreement(serverKey.PublicKey);
		try
		{
			return Open(secret, nonce, data);
		}
		catch (CryptographicException)
		{
			// Retry with the shared secret in reversed byte order.
			Array.Reverse(secret);
			// If this second attempt also fails, its CryptographicException reaches the caller.
			return Open(secret, nonce, data);
		}
		finally
		{
			// Runs after either attempt, so the secret is wiped on success and on failure, even
			// after the in-place reverse.
			CryptographicOperations.ZeroMemory(secret);
		}
	}

	public static string DecryptToString(ECDiffieHellman clientPrivate, EncryptedEnvelope envelope) =>
		Encoding.UTF8.GetString(Decrypt(clientPrivate, envelope));

	private static byte[] Open(byte[] secret, byte[] nonce, byte[] data)
	{
		// The 32-byte output selects AES-256. Salt and info must match the server's derivation, or
		// every tag check fails.
		var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, outputLength: 32, salt: Salt, info: Info);
		try
		{
			// Data is ciphertext followed by the tag. For example, 116 bytes gives 100 bytes of
			// ciphertext and a tag at offset 100.
			var cipher = data.Length - TagBytes;
			var plaintext = new byte[cipher];
			using var aes = new AesGcm(key, TagBytes);
			// A tag mismatch throws a CryptographicException, which is what triggers the retry in
			// Decrypt.
			aes.Decrypt(nonce, data.AsSpan(0, cipher), data.AsSpan(cipher), plaintext);
			return plaintext;
		}
		finally
		{
			CryptographicOperations.ZeroMemory(key);
		}
	}
}

/// <summary>Encrypted payload of the channel: the server's ephemeral public key,
/// the nonce and the ciphertext with its tag, all base64.</summary>
public sealed class EncryptedEnvelope
{
	public int V { get; set; }
	public string ServerKey { get; set; } = "";
	public string Nonce { get; set; } = "";
	public string Data { get; set; } = "";
}
