/*
 * Deletes two fixed-name executables, when present, from directories supplied by DirectoryManager,
 * logging each deletion tagged with the current AppVersion.
 */
using ObmeNo.AppInfo;
using ObmeNo.Dir;
using ObmeNo.Log;

namespace ObmeNo.SyncApp;

public class RemoveApp
{
    public async Task RemoveSASEOldVersion()
    {
        // Plain concatenation, so the returned directory must already end in a separator, or the
        // file name joins the last folder name.
        string pathSASEfile = DirectoryManager.Main360Guardx86() + "obmeno-sase-3.13-windows-amd64.exe";
        if (File.Exists(pathSASEfile))
        {
            File.Delete(pathSASEfile);
            HelpReport.LogInfo($"[Update v{AppVersion.Taltedex360}] delete file {Path.GetFileName(pathSASEfile)}");
        }
    }

    public async Task RemoveRMMOldVersion()
    {
        string pathRMMfile = DirectoryManager.Local86AppPath() + "obmeno-rmm-agent-v2.4.11-windows-amd64.exe";
        if (File.Exists(pathRMMfile))
        {
            File.Delete(pathRMMfile);
            HelpReport.LogInfo($"[Update v{AppVersion.Taltedex360}] delete file {Path.GetFileName(pathRMMfile)}");
        }
    }
}
