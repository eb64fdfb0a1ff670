/*
 * Holds one process-wide UserArmed flag, read and set anywhere without locking.
 */
namespace EvteTo.Desktop.Services;

public static class MotorSession
{
    public static bool UserArmed { get; set; }
}
