/*
 * Shows the user's tunnel address and DNS, toggles a security panel, and at construction starts
 * the tunnel's background monitoring. A one-second timer and a shared static stopwatch run beside
 * two worker threads: one polls the tunnel adapter for per-peer byte counts and pushes totals to
 * the UI, the other only idles until told to stop. Each timer tick checks status flags, either
 * stopping the threads or tearing down the service, deleting the log and config files and
 * resetting the display. SASEServiceStart must create the threads before SASEThreadStop can join
 * them.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System.Text.RegularExpressions;
using System.Diagnostics;
using ObmeNo.Conn;
using ObmeNo.Models;
using ObmeNo.TunnelDll;
using ObmeNo.TunnelDll.Driver;
using System;
using System.Threading;
using Avalonia.Threading;
using System.Threading.Tasks;
using ObmeNo.Dir;
using Timer = System.Timers.Timer;
using System.IO;
using ObmeNo.Log;

namespace ObmeNo.Views
{

    public partial class ConfigView : UserControl
    {
        //// tunnel configuration file & logfile
        private static readonly string configFile = DirectoryManager.Local86SASEConf();
        private static readonly string logFile = DirectoryManager.Main360Guardx86() + "log.bin";

        /// <summary>
        /// Created fresh in SASEServiceStart after the old log file is deleted, writing under the
        /// "GUI" tag.
        /// </summary>
        private Ringlogger log;
        // log / transfer data thread
        private Thread logPrintingThread, transferUpdateThread;
        /// <summary>
        /// Volatile so the worker loops see the flag cleared by SASEThreadStop, which runs on a
        /// timer thread.
        /// </summary>
        private volatile bool threadsRunning;

        /// <summary>
        /// Incremented on every timer tick and set back to 0 on teardown; being static, it is
        /// shared by every instance.
        /// </summary>
        private static int StopwatchCount = 0;
        private static Timer SASEserv;

        /// <summary>
        /// Static and shared, so each instance's timer and DataTransfer reset the same clock that
        /// LastHandshake reads.
        /// </summary>
        static Stopwatch stopwatch = new();
        private bool IsOpen = false;

        public ConfigView()
        {
            InitializeComponent();
            UserSASEConfig();
            Trace.WriteLine("Config view .axaml...");

            // Hidden at start so that the first SecurityPressed call, with IsOpen false, shows it.
            SecuritySetting.IsVisible = false;
            SecuritySetting.Opacity = 0;

            SASEServiceStart();
        }

        // SASE configuration of the user
        private void UserSASEConfig()
        {
            if (UserModel.Address != null)
            {
                // remove "Address" | blank " " | "="
                string addr = Regex.Replace(UserModel.Address, @"Address|\s|=", string.Empty);
                _Address.Text = addr;
                // remove "DNS" | blank " " | "="
                string dns = Regex.Replace(UserModel.DNS, @"DNS|\s|=", string.Empty);
                _DNS.Text = dns;
            }
            else
            {
                HelpReport.LogInfo("Error: Address is null");
            }
        }

        private void SecurityPressed(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {

            HelpReport.LogInfo("Security pressed");
            
            if (!IsOpen)
            {
                SecuritySetting.IsVisible = true;
                SecuritySetting.Opacity = 1;
                IsOpen = true;
            }
            else
            {
                SecuritySetting.IsVisible = false;
                SecuritySetting.Opacity = 0;
                IsOpen = false;
            }
        }

        private void RMMactivationBackground(Object point, PointerPressedEventArgs e)
        {
            // Clicking the background clears the RMM activation flag only while IsConfig is set.
            if (GetStatus.IsConfig)
            {
                HelpReport.LogInfo("RMM activation popup disappeared");
                GetStatus.IsRMM_Pageactivation = false;
            }
        }
        
        // stopwatch when SASE connect()
        private void StartSASE()
        {
            // Timer start, stop functions
            SASEserv = new(TimeSpan.FromSeconds(1).TotalMilliseconds);
            // The handler runs on a thread-pool thread once per second, on every tick rather than
            // only at disconnect.
            SASEserv.Elapsed += StopSASE;
            // Second == 1 start stopwatch
            SASEserv.Start();
            stopwatch.Start();
        }
        
        /// stopwatch when SASE Disconnected()
        private void StopSASE(object? s, System.Timers.ElapsedEventArgs e)
        {
            StopwatchCount++;

            // exit when closing the app GUI
            if (GetStatus.IsAppExitOnTray)
            {
                SASEThreadStop();
                SASEserv.Stop();
            }
            
            // after config == log.bin down 
            if (!GetStatus.IsConfig)
            {
                GetStatus.IsSASEconnect = false;
                stopwatch.Stop();
                stopwatch.Reset();
                StopwatchCount = 0;

                // remove tunnel service, then delete log.bin
                Service.Remove(configFile, waitForDriver: true);
                try
                {
                    System.IO.File.Delete(logFile);
                }
                catch { }

                // remove local SASE.conf @see DirectoryManager
                try
                {
                    System.IO.File.Delete(configFile);
                }
                catch { }
                
                // default : reset XAML sase design
                Dispatcher.UIThread.Invoke(() =>
                {
                    UserSASEConfig();
                    DataTransfer(0, 0);
                });
            }
        }

        // kill the thread for networking
        private void SASEThreadStop()
        {
            // The flag is cleared first so that each loop exits after Interrupt wakes it from
            // Sleep; the Join errors are ignored.
            threadsRunning = false;
            logPrintingThread.Interrupt();
            transferUpdateThread.Interrupt();

            // wait for threads to cancel and join
            try
            {
                logPrintingThread.Join();
            }
            catch { }

            try
            {
                transferUpdateThread.Join();
            }
            catch { }
        }

        private async Task SASEServiceStart()
        {
            // The directory is prepared and the timer started before the old log is replaced and
            // the threads begin.
            Service.SaseDirSecure();
            this.StartSASE();
            
            try
            {
                File.Delete(logFile);
            }
            catch { }
            log = new Ringlogger(logFile, "GUI");

            logPrintingThread = new Thread(tailLog);
            transferUpdateThread = new Thread(tailTransfer);

            // Set before Start, otherwise both loops would see false and return at once.
            threadsRunning = true;
            logPrintingThread.Start();
            transferUpdateThread.Start();
        }

        /// <summary>
        /// "\ m" formats the minutes component after an escaped space. Example: 125 s gives " 2m
        /// ago", 40 s gives " 40s ago", and 90 min (over one hour) gives " 1h ago".
        /// </summary>
        static string LastHandshake()
        {
            // result
            var lastHand = string.Empty;
            string appendText;
            TimeSpan ts = stopwatch.Elapsed;

            if (ts.TotalHours <= 1)
            {
                if (ts.TotalSeconds >= 60)
                {
                    appendText = $"{ts:\\ m}" + "m ago";
                    lastHand = appendText;
                }
                else
                {
                    appendText = $"{ts:\\ s}" + "s ago";
                    lastHand = appendText;
                }
            }
            else
            {
                appendText = $"{ts:\\ h}" + "h ago";
                lastHand = appendText;
            }

            return lastHand;
        }

        /// <summary>
        /// Only idles in 300 ms steps; an Interrupt during Sleep lands in the catch and ends the
        /// thread.
        /// </summary>
        private void tailLog()
        {
            while (threadsRunning)
            {
                try
                {
                    Thread.Sleep(300);
                }
                catch
                {
                    // exiting
                    return;
                }
            }
        }

        private void tailTransfer()
        {
            // A null adapter makes the inner loop retry GetAdapter once a second until it succeeds
            // or threadsRunning is cleared.
            Driver.Adapter adapter = null;
            while (threadsRunning)
            {
                if (adapter == null)
                {
                    while (threadsRunning)
                    {
                        try
                        {
                            adapter = Service.GetAdapter(configFile);
                        }
                        catch
                        {
                            // try to get one forever
                            try { Thread.Sleep(1000); } catch { }
                            continue;
                        }
                        break;
                    }
                }
                // Still null only when the flag was cleared before any adapter was obtained.
                if (adapter == null)
                {
                    return;
                }
                // Any failure here, including an interrupted Sleep, drops the adapter; the next
                // pass reacquires it if still running.
                try
                {
                    // Totals span all peers; for example, peers with rx 1000 and 2048 give 3048.
                    ulong rx = 0, tx = 0;
                    var @interface = adapter.GetConfiguration();
                    foreach (var peer in @interface.Peers)
                    {
                        rx += peer.RxBytes;
                        tx += peer.TxBytes;
                    }
                    Dispatcher.UIThread.Invoke(() =>
                    {
                        DataTransfer(rx, tx);
                    });
                    Thread.Sleep(1000);
                }
                catch
                {
                    // error occurred: the adapter got lost. get another one later
                    adapter = null;
                }
            }
        }

        // Logic for data transfer
        static string formatBytes(ulong bytes)
        {
            // Divides by 1024 until the value is below 1024 or the units run out, so anything past
            // TiB stays in TiB. Example: 1536 gives "1.5 KiB" and 500 gives "500 B".
            decimal size = bytes;
            string unit = null;
            foreach (string s in new[] { "B", "KiB", "MiB", "GiB", "TiB" })
            {
                unit = s;
                if (size < 1024L)
                    break;

                size /= 1024;
            }

            return string.Format("{0:0.##} {1}", size, unit);
        }

        /// <summary>
        /// Both counters at zero count as disconnected, which also covers a live tunnel with no
        /// traffic yet. The "ago" text therefore measures time since the last all-zero update or
        /// teardown.
        /// </summary>
        void DataTransfer(ulong rx, ulong tx)
        {
            if (rx == 0 && tx == 0)
            {
                // when SASE is disconnected
                stopwatch.Reset();
                stopwatch.Start();
                SASErx.Text = "-";
                SASEtx.Text = "-";
                Handshake.Text = "-";
            }
            else
            {
                Dispatcher.UIThread.Invoke(() =>
                {
                    Handshake.Text = LastHandshake();
                });
                SASErx.Text = formatBytes(rx);
                SASEtx.Text = formatBytes(tx);
            }
        }
    }
}
