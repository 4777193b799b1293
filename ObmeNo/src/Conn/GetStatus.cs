/*
 * Holds process-wide status flags and values as static properties that any code can read or set,
 * each starting at its default of false, null or 0.
 */
namespace ObmeNo.Conn;

public static class GetStatus
{
    public static bool IsAppExit { get; set; }
    public static bool IsAppExitOnTray { get; set; }
    public static string Protected { get; set; }
    public static bool IsConfig { get; set; }
    public static bool IsRMM_Pageactivation { get; set; }

    public static bool IsWindowHide { get; set; }
    public static bool IsWindowKilled { get; set; }

    public static int currentRemindUpdate { get; set; }

    public static bool IsSASEconnect { get; set; }
}
