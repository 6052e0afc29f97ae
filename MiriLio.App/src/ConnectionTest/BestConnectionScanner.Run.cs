namespace MiriLio.App.ConnectionTest;

public sealed partial class BestConnectionScanner
{
    /// <summary>
    /// One scan: targets from the server, a probe of every row through the physical interface,
    /// then the optional speed step. Started without an await, so every failure ends here as a
    /// phase. Runs on the caller's (UI) context: MeasureAllAsync relies on it.
    /// </summary>
    private async Task RunAsync(bool includeSpeed, CancellationToken ct)
    {
        IsBusy = true;
        IncludeSpeed = includeSpeed;
        ErrorKey = null;
        VpnInterrupted = false;
        Done = Total = SpeedIndex = SpeedTotal = 0;
        SpeedRow = null;
        Best = null;
        _rows = [];
        SetPhase(ScanPhase.Preparing);
        try
        {
            if (SessionStore.Shared.AccessToken is not { } token) { Fail("best_failed"); return; }
            // Null means the load has already failed the scan.
            var targets = await LoadTargetsAsync(token, ct);
            if (targets == null) return;
            _rows = BuildRows(targets);
            Total = _rows.Count;

            if (ConnectionTestService.FindPhysicalInterface() is not { } via) { Fail("best_failed"); return; }
            SetPhase(ScanPhase.Checking);
            // A probe that went through the tunnel measured the wrong path, so no result stands.
            if (await MeasureAllAsync(via, ct)) { Fail("best_failed"); return; }

            // Without a reachable row or a settled VPN the speed step is skipped.
            var candidates = ScanRanking.SpeedCandidates(_rows);
            if (includeSpeed && candidates.Count > 0 && CanRunSpeedStep())
            {
                // The block stays up between the exclusive test tunnels while the user was connected.
                var hold = new SessionHold { Snapshot = _vpn.CaptureSnapshot() };
                HoldKillSwitchIfConnected(ref hold);
                try
                {
                    await SpeedTestAllAsync(candidates, token, ct);
                }
                finally
                {
                    // The user's own session comes back before the hold is let go.
                    await _vpn.RestoreSnapshotAsync(hold.Snapshot);
                    if (hold.Holding) _vpn.HoldKillSwitch(false);
                }
            }

            Best = ScanRanking.PickBest(_rows);
            RememberBest();
            SetPhase(ScanPhase.Done);
        }
        catch (OperationCanceledException)
        {
            // Cancel, Back or an account change: nothing to report.
            SetPhase(ScanPhase.Idle);
        }
        catch
        {
            Fail("best_failed");
        }
        finally
        {
            IsBusy = false;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
