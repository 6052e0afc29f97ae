namespace MiriLio.App;

/// <summary>
/// The connection methods the endpoint can hand out - the pick-a-method list.
/// Auto hides the whole chain behind one choice; the rest are direct (free)
/// or the global-network methods that need an entitlement.
/// </summary>
public static class Protocols
{
    public const string Auto = "auto";
    public const string Reality = "reality";
    /// <summary>
    /// Not in All, so IsSelectable rejects it; it only shows up through DisplayName.
    /// </summary>
    public const string Premium = "velberen_premium";
    /// Legacy thin-client rows and builds cache this name. Keep it hidden in
    /// the picker but displayable so an already-chosen compatibility method
    /// keeps its stored value and still gets the premium label.
    public const string LegacyPremium = "cloudflare_legacy_selection";

    /// The methods a person can pick. `Label` is the protocol name.
    /// The global-network methods (Cyber Cloud/Blue/Sky/Steel/Gold/Carrier)
    /// require an entitlement.
    public static readonly IReadOnlyList<Method> All = new List<Method>
    {
        new("Auto",  Auto,                    Loc.N("Finds a working method for you"),    false),
        new("Cyber Red", Reality, Loc.N("Direct"), false),
        new("Cyber Red IR", "reality-ir", Loc.N("Direct, alternate route"), false),
        new("Cyber Crimson", "reality-alt", Loc.N("Direct, alternate port"), false),
        new("Cyber SS", "shadowsocks", Loc.N("Direct"), false),
        new("Cyber Jade", "trojan", Loc.N("Direct"), false),
        new("Cyber Cloud", "cloudflare", Loc.N("Global network"), true),
        new("Cyber Blue", "azure-relay", Loc.N("Global network"), true),
        new("Cyber Sky", "azure-afd", Loc.N("Global network"), true),
        new("Cyber Steel", "azure-appgw", Loc.N("Global network"), true),
        new("Cyber Gold", "velberen_ai_ir", Loc.N("Inside-Iran route"), true),
        new("Cyber Carrier", "velberen_tunnel", Loc.N("Carrier network"), true),
    };

    /// <summary>Whether the key is one of the methods a person can pick.</summary>
    public static bool IsSelectable(string key) => All.Any(m => m.Key == key);

    /// <summary>Display label for a stored protocol; the premium keys read as "VelbeRen AI".</summary>
    public static string DisplayName(string protocol)
    {
        // Checked before the list so the localized text wins over the list's plain "Auto" label.
        if (protocol == Auto) return Loc.T("Auto");
        var method = All.FirstOrDefault(m => m.Key == protocol);
        if (method is not null) return method.Label;
        // Stored keys outside All: the premium keys get the premium label, "azure" reads like
        // azure-relay, and anything else falls back to Auto.
        return protocol switch
        {
            Premium or LegacyPremium or "cloudflare_premium" => "VelbeRen AI",
            "azure" => "Cyber Blue",
            _ => Loc.T("Auto"),
        };
    }

    /// <summary>The method a scan actually ran under, by its transport key.
    /// Names stay English, like DisplayName's; an unknown transport is shown
    /// as it is.</summary>
    public static string ScanDisplayName(string transport)
    {
        // Unlike DisplayName, "auto" gets the list's unlocalized label and an unknown key comes
        // back unchanged.
        var method = All.FirstOrDefault(m => m.Key == transport);
        if (method != null) return method.Label;
        if (transport == "azure") return "Cyber Blue";
        return transport;
    }

    /// <summary>A connection method the pick-a-method sheet lists.
    /// `Key` is the stored method key (reality, reality-ir, reality-alt,
    /// shadowsocks, trojan, cloudflare, azure-relay, azure-afd, azure-appgw,
    /// velberen_ai_ir, velberen_tunnel); Auto is the "any working way" entry.</summary>
    public sealed record Method(string Label, string Key, string Detail, bool RequiresEntitlement);
}
