using ObmeNo.Conn;
using QuareBex.Dir;
using QuareBex.Models;
using System;
using System.IO;
using System.Threading.Tasks;

namespace QuareBex.Lib;

public class UpdateApp
{
    public async Task<bool> CheckUpdate()
    {
        var result = false;
        if (File.Exists(DbLite.AppLocalDataDB))
        {
            var updateStatus = DbLite.GetAppUpdate(DbLite.GetDatabaseInstance());
            if (updateStatus != null)
            { 
                if(updateStatus.IsAppUpdate == true)
                {
                    CurrentUpdate.PosX = updateStatus.PosX;
                    CurrentUpdate.PosY = updateStatus.PosY;
                    CurrentUpdate.Url = updateStatus.Url;
                    CurrentUpdate.FileName = Path.GetFileName(updateStatus.Url);

                    await MoveUninstaller();
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        return result;
    }

    private async Task MoveUninstaller()
    {
        var fileUninstaller = "TaltedexUninstaller.exe";
        var filePath = DirectoryManager.Local86AppPath() + fileUninstaller;
        var fileTaltedexUninstaller = DirectoryManager.Main360Guardx86() + fileUninstaller;
        var fileDestinationTaltedexUninstaller = DirectoryManager.Local86AppPath() + fileUninstaller;
        if (File.Exists(fileTaltedexUninstaller) && File.Exists(filePath))
        {
            File.Delete(filePath);
            await Task.Delay(200);
            File.Move(fileTaltedexUninstaller, fileDestinationTaltedexUninstaller);
        }
    }
}
