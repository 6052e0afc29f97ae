using System.Collections.Generic;
using System.Linq;

namespace MiriLio.App.Api;

/// <summary>How locations are named in the lists, the status line and the service's log.</summary>
public static class NodeNaming
{
    /// <summary>The flag of a two-letter country code, or "" when there is none.</summary>
    public static string FlagEmoji(string countryCode)
    {
        var cc = countryCode.Trim().ToUpperInvariant();
        if (cc.Length != 2 || !cc.All(c => c is >= 'A' and <= 'Z')) return "";
        return char.ConvertFromUtf32(0x1F1E6 + cc[0] - 'A') + char.ConvertFromUtf32(0x1F1E6 + cc[1] - 'A');
    }

    /// <summary>
    /// The node's place (its display name, else its city, else its country code). Where other
    /// loaded nodes share that place, the node's position among them is added ("Toronto 2"), so
    /// every location in the list reads differently.
    /// </summary>
    public static string DisplayName(VpnNode node, List<VpnNode> all)
    {
        var name = Place(node);
        var same = all.Where(n => Place(n) == name).ToList();
        return same.Count > 1 ? $"{name} {same.IndexOf(node) + 1}" : name;
    }

    private static string Place(VpnNode n) =>
        !string.IsNullOrWhiteSpace(n.DisplayName) ? n.DisplayName.Trim()
        : !string.IsNullOrWhiteSpace(n.City) ? n.City.Trim()
        : n.CountryCode;
}
