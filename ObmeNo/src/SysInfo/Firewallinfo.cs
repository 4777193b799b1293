namespace ObmeNo.SysInfo;
using Microsoft.Win32;
using System;
using System.Diagnostics;

public static class Firewallinfo
{
    public static bool GetRegistry()
    {
        bool IsFirewallEnabled = false;
        try
        {
            string firewallPolicyKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy";

            int Enable = (int)Registry.GetValue($@"{firewallPolicyKey}\StandardProfile", "EnableFirewall", -1);
            int Notifications = (int)Registry.GetValue($@"{firewallPolicyKey}\StandardProfile", "DisableNotifications", -1);

            if (Enable != -1)
            {
                if (Enable == 1)
                {
                    IsFirewallEnabled = true;
                }

                if (Enable == 0)
                {
                    IsFirewallEnabled = false;
                }
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Error: " + ex.Message);
        }
       
        return IsFirewallEnabled;
    }
    public static void Open()
    {
        Process.Start("control", "firewall.cpl");
    }
}
