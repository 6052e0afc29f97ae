namespace MiriLio.Service;

/// <summary>A filter in the provider-owned sublayer.</summary>
/// <param name="Name">Display name of the filter.</param>
/// <param name="Layer">The layer this filter is added to.</param>
/// <param name="Action">The terminating action.</param>
/// <param name="Weight">The filter weight.</param>
/// <param name="Conditions">Match conditions, ANDed; empty means match-all.</param>
internal sealed record WfpFilter(
    string Name,
    WfpLayer Layer,
    WfpAction Action,
    byte Weight,
    IReadOnlyList<WfpCondition> Conditions);
