/*
 * Holds shared static flags and strings with no logic; the flags start false and the strings start
 * null until assigned.
 */
namespace ObmeNo.Conn;

public static class GetRMM
{
    public static bool RmmActivationRun { get; set; }
    public static bool RmmActivationStop { get; set; }
    public static string Token { get; set; }
    public static string clientID { get; set; }
    public static string siteID { get; set; }
    public static string rdp { get; set; }
    public static string agentType { get; set; }
}
