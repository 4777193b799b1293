using Avalonia.Controls;
using ObmeNo.Conn;
using ObmeNo.ViewModels;
using QuareBex.Dir;
using QuareBex.Lib;
using QuareBex.Models;
using ReactiveUI;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reactive;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Timers;
using Path = System.IO.Path;

namespace QuareBex.ViewModels;

public class MainViewModel : ViewModelBase
{
    private static System.Timers.Timer _timeout;
    private static int timeOut = 0;
    private static int lastTick;

    public int ProgUpdate
    {
        get => _progUpdate;
        set => this.RaiseAndSetIfChanged(ref _progUpdate, value);
    }

    public string StatusProgress
    {
        get => _statusProgress;
        set => this.RaiseAndSetIfChanged(ref _statusProgress, value);
    }
    public string Message
    {
        get => _message;
        set => this.RaiseAndSetIfChanged(ref _message, value);
    }
    public bool IsProgressVisible
    {
        get => _isProgressVisible;
        set => this.RaiseAndSetIfChanged(ref _isProgressVisible, value);
    }

    public MainViewModel()
    {
        RunApp();
    }
    private int _progUpdate;
    private string _statusProgress;
    private string _message;
    private bool _isProgressVisible;

    public async Task RunApp()
    {
        UpdateApp updateApp = new UpdateApp();
        if (await updateApp.CheckUpdate())
        {
            Message = "Please don't close Taltedex Network 360 Guard window!";
            IsProgressVisible = true;
            DownloadLatest360Guard();
        }
        else
        {
            AppRun.IsStart = false; // app stop
        }
    }

    public async Task DownloadLatest360Guard()
    {
        string fileDownload = CurrentUpdate.Url;
        string fileSaveTo = DirectoryManager.Main360Guardx86() + CurrentUpdate.FileName;

        using (WebClient webClient = new WebClient())
        {
            try
            {
                Trace.WriteLine("Downloading update..");
                StatusProgress = "Downloading update..";

                webClient.DownloadFileCompleted += Completed;
                webClient.DownloadProgressChanged += ProgressChanged;
                webClient.DownloadFileAsync(new Uri(fileDownload), fileSaveTo);
            }
            catch (Exception ex)
            {
                StatusProgress = "Error downloading..";
                Trace.WriteLine("Error downloading: " + ex.Message);
            }
        }
    }

    public async Task DownloadLatest360GuardXX()
    {
        string fileDownload = CurrentUpdate.Url;
        string fileSaveTo = DirectoryManager.Main360Guardx86() + CurrentUpdate.FileName;

        using (WebClient webClient = new WebClient())
        {
            try
            {
                Trace.WriteLine("Downloading update..");
                StatusProgress = "Downloading update..";

                var cancellationTokenSource = new System.Threading.CancellationTokenSource();
                var cancellationToken = cancellationTokenSource.Token;

                // Start the download task
                Task downloadTask = webClient.DownloadFileTaskAsync(new Uri(fileDownload), fileSaveTo);

                // Create the timeout task
                Task timeoutTask = Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);

                // Wait for either the download or the timeout
                Task completedTask = await Task.WhenAny(downloadTask, timeoutTask);
                webClient.DownloadFileCompleted += Completed;
                webClient.DownloadProgressChanged += ProgressChanged;

                if (completedTask != downloadTask)
                {
                    cancellationTokenSource.Cancel();
                    StatusProgress = "Download timed out.";
                    throw new TimeoutException("Download timed out.");
                }
            }
            catch (TimeoutException tex)
            {
                StatusProgress = "Download timed out.";
                Trace.WriteLine("Download timed out: " + tex.Message);
            }
            catch (Exception ex)
            {
                StatusProgress = "Error downloading..";
                Trace.WriteLine("Error downloading: " + ex.Message);
            }
        }
    }

    private void DownloadTimeout()
    {
        _timeout = new System.Timers.Timer(1000);
        _timeout.Elapsed += checkTimeout;
        _timeout.Start();
        timeOut++;
    }

    private void checkTimeout(Object? s, ElapsedEventArgs e)
    {
        timeOut++;
    }

    private async void ProgressChanged(object? sender, DownloadProgressChangedEventArgs e)
    {
        ProgUpdate = e.ProgressPercentage;
    }

    private async void Completed(object? sender, AsyncCompletedEventArgs e)
    {
        string pathFile = DirectoryManager.Main360Guardx86() + CurrentUpdate.FileName;
        bool checkZIP = await IsZipFileCorrupted(pathFile);
        if (!checkZIP)
        {
            Trace.WriteLine("Download completed! Unzipping..");
            StatusProgress = "Download completed! Please wait..";
            await Task.Delay(2000);
            StatusProgress = "Unzipping packages & installing..";
            await Unzipping();
        }
        else
        {
            StatusProgress = "Download Failed: The file appears to be corrupted. Please check your connection and try again.";
            Open360Guard();
            await Task.Delay(TimeSpan.FromSeconds(2));
            AppRun.IsStart = false;
        }
    }
    public async Task<bool> IsZipFileCorrupted(string path)
    {
        var isCorrupt = false;
        try
        {
            using (var zip = ZipFile.OpenRead(path))
            {
                foreach (var entry in zip.Entries)
                {
                    using (entry.Open())
                    {
                    }
                }
            }

            Trace.WriteLine("Zip file not corrupt!");
            isCorrupt = false;
        }
        catch (InvalidDataException)
        {
            Trace.WriteLine("Zip file corrupt!");
            isCorrupt = true;
            // The ZIP file is corrupted.
        }
        catch (IOException)
        {
            Trace.WriteLine("Zip file corrupt!");
            isCorrupt = true;
        }
        return isCorrupt;
    }

    public async Task Unzipping()
    {
        var progIndicator = new Progress<int>(async percent =>
        {
            ProgUpdate = percent;
            if(percent == 1)
            {
                Unzip360GuardAppOverwrite();
            }
        });

        await Task.Run(() => UpdateProcessing(progIndicator));
        ProgUpdate = 100;
        IsProgressVisible = false;
        StatusProgress = string.Empty;
        Message = "Update completed! Please wait..";
        await Task.Delay(100);
        Open360Guard();
        await Task.Delay(5000);
        AppRun.IsStart = false;
    }

    public async Task Open360Guard()
    {
        await Task.Run(() =>
        {
            string ExeName = $@"cd {DirectoryManager.Main360Guardx86()} && ObmeNo360Guard.exe";
            Process? proc = Process.Start(new ProcessStartInfo()
            {
                FileName = "cmd.exe",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = "/c " + ExeName
            });

            string result = proc!.StandardOutput.ReadToEnd();
            string stdErr = proc.StandardError.ReadToEnd();
            proc.WaitForExit();
        });
    }

    private async Task Unzip360GuardAppOverwrite()
    {
        await Task.Run(() =>
        {
            string filePath = DirectoryManager.Main360Guardx86();
            string fileNamePath = filePath + CurrentUpdate.FileName;
            Trace.WriteLine(fileNamePath);

            string tempDirectory = Path.Combine(filePath, "tempUnzip");
            string targetDirectory = filePath;

            try
            {
                // Extract the new update to the temporary directory
                ZipFile.ExtractToDirectory(fileNamePath, tempDirectory);

                // Copy new files and overwrite old ones, and move directories
                foreach (string dirPath in Directory.GetDirectories(tempDirectory))
                {
                    DirectoryInfo sourceDir = new DirectoryInfo(dirPath);
                    if (!Directory.Exists(Path.Combine(targetDirectory, sourceDir.Name)))
                    {
                        Directory.Move(sourceDir.FullName, Path.Combine(targetDirectory, sourceDir.Name));
                    }
                    else
                    {
                        foreach (string sourcePath in Directory.GetFiles(sourceDir.FullName))
                        {
                            FileInfo sourceFile = new FileInfo(sourcePath);
                            if (File.Exists(Path.Combine(targetDirectory, sourceDir.Name, sourceFile.Name)))
                            {
                                File.Delete(Path.Combine(targetDirectory, sourceDir.Name, sourceFile.Name));
                                File.Move(sourceFile.FullName, Path.Combine(targetDirectory, sourceDir.Name, sourceFile.Name));
                            }
                            else
                            {
                                File.Move(sourceFile.FullName, Path.Combine(targetDirectory, sourceDir.Name, sourceFile.Name));
                            }
                        }
                    }
                }

                // Copy new files directly to the target directory and overwrite old ones
                foreach (string sourcePath in Directory.GetFiles(tempDirectory))
                {
                    FileInfo sourceFile = new FileInfo(sourcePath);
                    if (File.Exists(Path.Combine(targetDirectory, sourceFile.Name)))
                    {
                        File.Delete(Path.Combine(targetDirectory, sourceFile.Name));
                        File.Move(sourceFile.FullName, Path.Combine(targetDirectory, sourceFile.Name));
                    }
                    else
                    {
                        File.Move(sourceFile.FullName, Path.Combine(targetDirectory, sourceFile.Name));
                    }
                }

                // Clean up temporary directory
                Directory.Delete(tempDirectory, true);
                File.Delete(fileNamePath);
            }
            catch
            {
                Trace.WriteLine("Error Unzipping..");
            }

        });
    }


    public void UpdateProcessing(IProgress<int> prog)
    {
        for (int i = 0; i != 100; i++)
        {
            System.Threading.Thread.Sleep(100);
            if (prog != null) prog.Report(i);
        }
    }
}
