using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiriLio.App.ConnectionTest;

/// <summary>
/// Plaintext produced by the connection test server after AES-GCM decryption:
/// the nodes with their per-transport probe endpoints. The options enable
/// case-insensitive property names, so the C# PascalCase names double as the
/// wire keys.
/// </summary>
public sealed class ConnectionTestTargets
{
	public int V { get; set; }
	public List<TargetNode> Nodes { get; set; } = new();
	public string? GeneratedAt { get; set; }

	/// <summary>
	/// Options are cached in a static field so serializer metadata is not rebuilt on every parse.
	/// </summary>
	private static readonly JsonSerializerOptions Options = new()
	{
		PropertyNameCaseInsensitive = true,
	};

	/// <summary>
	/// A JSON literal null yields an empty instance instead of null. Malformed JSON still throws
	/// JsonException, and V is not checked here.
	/// </summary>
	public static ConnectionTestTargets Parse(byte[] utf8Json) =>
		JsonSerializer.Deserialize<ConnectionTestTargets>(utf8Json, Options)
		?? new ConnectionTestTargets();
}

/// <summary>One VPN node with its per-transport probe endpoints.</summary>
public sealed class TargetNode
{
	public string NodeId { get; set; } = "";
	public string? Name { get; set; }
	public string Address { get; set; } = "";
	public string? CountryCode { get; set; }
	public string? City { get; set; }
	/// <summary>
	/// When the key is absent from the JSON, this stays an empty list.
	/// </summary>
	public List<TargetMethod> Methods { get; set; } = new();

	public override string ToString() => $"TargetNode({NodeId})";
}

public sealed class TargetMethod
{
	public string Transport { get; set; } = "";
	public string? Host { get; set; }
	public int Port { get; set; }
	public bool Tls { get; set; }
	public string? Sni { get; set; }

	public override string ToString() => $"TargetMethod({Transport})";
}
