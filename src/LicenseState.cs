namespace MultiRoomPlayer;

/// <summary>
/// Lizenz- und Testzeitraum-Zustand.
/// </summary>
public enum LicenseState
{
    Trial,
    TrialExpired,
    Licensed,
}
