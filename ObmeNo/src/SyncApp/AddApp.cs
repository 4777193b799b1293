using System.Threading.Tasks;
using ObmeNo.Conn;
using ObmeNo.Dir;
using ObmeNo.Log;
using System.IO;

namespace ObmeNo.SyncApp
{
    public class AddApp
    {
        public async Task MoveFileTo()
        {
            string fileMove = $@"{DirectoryManager.Main360Guardx86()}remove-threat.exe";
            string destPath = $@"{DirectoryManager.Local86AppPath()}XDR\active-response\bin\remove-threat.exe";

            if (File.Exists(fileMove) == true)
            {
                if (File.Exists(destPath) == false)
                {
                    File.Move(fileMove, destPath);
                    HelpReport.LogInfo($"[Update v{AppInfo.AppVersion.Taltedex360}] file [{fileMove}] move to [{destPath}]");
                }
            }
        }
    }
}
