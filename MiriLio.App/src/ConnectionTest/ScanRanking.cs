namespace MiriLio.App.ConnectionTest;

/// <summary>
/// A node may expose several transports, each its own session row, so the
/// session identity is the (node, transport) pair rather than either alone.
/// </summary>
public sealed record ScanRow
{
	public required string NodeId { get; init; }
	public required string NodeName { get; init; }
	public string CountryCode { get; init; } = "";
	public string? City { get; init; }
	public required string Transport { get; init; }
	public int Order { get; init; }

	public ProbeStatus? Status { get; init; }
	public double? TcpMs { get; init; }
	public double? TlsMs { get; init; }

	public SpeedState Speed { get; init; }
	public double? DownMbps { get; init; }
	public double? UpMbps { get; init; }

	public double? TunnelPingMs { get; init; }

	internal string Host { get; init; } = "";
	internal int Port { get; init; }
	internal bool Tls { get; init; }
	internal string? Sni { get; init; }

	/// <summary>
	/// Identity of a (node, transport) pair, for example "n1|tcp".
	/// </summary>
	public string Key => NodeId + "|" + Transport;

	/// <summary>Text after the first ", " of the node name; falls back to the full name.</summary>
	public string ShortName
	{
		get
		{
			var comma = NodeName.IndexOf(", ", StringComparison.Ordinal);
			// For "Germany, Berlin" this returns "Berlin". A leading or trailing ", " falls back
			// to the full name.
			return comma is > 0 && comma + 2 < NodeName.Length
				? NodeName.Substring(comma + 2)
				: NodeName;
		}
	}

	public override string ToString() => $"ScanRow({NodeId}, {Transport}, {Status})";
}

/// <summary>Persisted outcome of the last full scan.</summary>
public sealed class LastScanResult
{
	public string NodeId { get; set; } = "";
	public string NodeName { get; set; } = "";
	public string CountryCode { get; set; } = "";
	public string Transport { get; set; } = "";
	public double TcpMs { get; set; }
	public double? DownMbps { get; set; }
	public DateTimeOffset At { get; set; }
}

/// <summary>Ordering and labelling of scan rows.</summary>
public static class ScanRanking
{
	public const double SpeedTieFraction = 0.15;

	/// <summary>
	/// Ok rows first, then Blocked, then other failures, and unprobed (null) rows last.
	/// </summary>
	private static int StatusRank(ProbeStatus? status) => status switch
	{
		ProbeStatus.Ok => 0,
		ProbeStatus.Blocked => 1,
		null => 3,
		_ => 2,
	};

	public static List<ScanRow> Sort(IEnumerable<ScanRow> rows) =>
		rows.OrderBy(r => StatusRank(r.Status))
			.ThenBy(r => r.Status == ProbeStatus.Ok ? r.TcpMs ?? double.MaxValue : 0d)
			.ThenBy(r => r.Status == ProbeStatus.Ok ? r.TlsMs ?? double.MaxValue : 0d)
			.ThenBy(r => r.Order)
			.ToList();

	/// <summary>
	/// Returns fewer than count rows when fewer are Ok.
	/// </summary>
	public static List<ScanRow> SpeedCandidates(IEnumerable<ScanRow> rows, int count = 3) =>
		Sort(rows).Where(r => r.Status == ProbeStatus.Ok).Take(count).ToList();

	/// <summary>Among reachable rows with a measured download speed, the lowest
	/// TCP latency wins within 15% of the fastest; otherwise the first reachable row.</summary>
	public static ScanRow? PickBest(IEnumerable<ScanRow> rows)
	{
		var reachable = Sort(rows).Where(r => r.Status == ProbeStatus.Ok).ToList();
		if (reachable.Count == 0)
			return null;

		// DownMbps > 0 is false for null, so unmeasured and zero-speed rows drop out.
		var measured = reachable.Where(r => r.Speed == SpeedState.Done && r.DownMbps > 0d).ToList();
		if (measured.Count == 0)
			return reachable[0];

		var fastest = measured.Max(r => r.DownMbps!.Value);
		return measured
			.Where(r => r.DownMbps!.Value >= fastest * (1 - SpeedTieFraction))
			.OrderBy(r => r.TcpMs ?? double.MaxValue)
			.ThenByDescending(r => r.DownMbps)
			.First();
	}

	/// <summary>
	/// Upper bounds are exclusive: exactly 100 ms is Medium.
	/// </summary>
	public static PingBand Band(double ms) =>
		ms < 100d ? PingBand.Good
		: ms < 250d ? PingBand.Medium
		: PingBand.Bad;

	public static string QualityKey(double ms) =>
		ms < 80d ? "best_q_excellent"
		: ms < 150d ? "best_q_good"
		: ms < 300d ? "best_q_fair"
		: "best_q_poor";

	/// <summary>
	/// Statuses without their own key share the timeout label.
	/// </summary>
	public static string ReasonKey(ProbeStatus status) => status switch
	{
		ProbeStatus.Refused => "best_reason_refused",
		ProbeStatus.Blocked => "best_reason_blocked",
		ProbeStatus.Dns => "best_reason_dns",
		_ => "best_reason_timeout",
	};
}
