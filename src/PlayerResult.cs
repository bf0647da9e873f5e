/*
 * Carries what the player window reports on close; Index starts at -1.
 */
namespace PlayerIV;

public class PlayerResult
{
    public long PositionMs;
    public long DurationMs;
    public bool Completed;
    public int Index = -1;
}
