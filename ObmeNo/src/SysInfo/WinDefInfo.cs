using Microsoft.Win32;
using System;
using System.Diagnostics;

namespace ObmeNo.SysInfo;

public static class WinDefInfo
{
    [System.Runtime.InteropServices.DllImport("shell32.dll", EntryPoint = "ShellExecute", SetLastError = true)]
    private static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, int nShowCmd);
    public static bool GetRegistry()
    {
        bool IsWinDefEnabled = false;
        try
        {
            string regPath = @"SOFTWARE\Microsoft\Windows Defender\Real-Time Protection";
            string valueName = "DisableRealtimeMonitoring";

            using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

            if (hklm != null)
            {
                using RegistryKey rtp = hklm.OpenSubKey(regPath);
                object value = rtp.GetValue(valueName);

                if (value != null && value is int)
                {
                    int intValue = (int)value;
                    if (intValue == 1)
                    {
                        IsWinDefEnabled = false;
                    }
                    else
                    {
                        IsWinDefEnabled = true;
                    }
                }
                else
                {
                    IsWinDefEnabled = true;
                }
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Error: " + ex.Message);
        }
        return IsWinDefEnabled;
    }

    public static void Open()
    {
        try
        {
            IntPtr result = ShellExecute(IntPtr.Zero, "open", "ms-settings:windowsdefender", "", "", 1);
            

            if (result.ToInt32() > 32)
            {
                Trace.WriteLine("Windows Security open success.");
            }
            else
            {
                Trace.WriteLine("Failed Open Windows Security. Code error: " + result.ToInt32().ToString());
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Error: " + ex.Message);
        }
    }
}
