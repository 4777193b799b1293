/*
 * Holds process-wide values in public static members; the version strings and the ID are only
 * initial values, since any caller can overwrite them.
 */
namespace ObmeNo.AppInfo;

public static class AppVersion
{
    public static int AppID = 8630004;
    public static string Taltedex360 = "5.28";
    public static string XDRagent = "4.6.0";
    public static string RMMagent = "2.6.2";
    public static string SASEagent = "0.10";

    public static int PID { get; set; }

    /// <summary>
    /// Stays false until some caller sets it.
    /// </summary>
    public static bool IsAppUpdate { get; set; }
    public static string LatestTaltedex360 { get; set; }
    public static string Latest360WinUrl { get; set; }
}
