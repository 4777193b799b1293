/*
 * Process-wide static ID, Key and Status strings, each null until assigned.
 */
namespace ObmeNo.SyncApp.Api;

public static class AgentData
{
    public static string ID { get; set; }
    public static string Key { get; set; }
    public static string Status { get; set; }
}
