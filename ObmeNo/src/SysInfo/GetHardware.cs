using ObmeNo.Log;
using System;
using System.Management;
namespace ObmeNo.SysInfo;

/// <summary>
/// Get Hardware information
/// </summary>
public static class GetHardware
{
    public static string ProcessorID { get; set; }
    /// <summary>
    /// Gets the processor ID, or "NotWindows" when it cannot be read.
    /// </summary>
    public static string Processor()
    {
        string processorId = string.Empty;
        try
        {
            ManagementClass managClass = new ManagementClass("win32_processor");
            ManagementObjectCollection managCollec = managClass.GetInstances();
            foreach (var mo in managCollec)
            {
                processorId = mo.Properties["processorID"].Value.ToString();
                ProcessorID = processorId;
                HelpReport.LogInfo($"Processor ID: {processorId}");
                break;
            }
        }
        catch (Exception)
        {

            processorId = "NotWindows";
        }
      
        return processorId;
    }
}
