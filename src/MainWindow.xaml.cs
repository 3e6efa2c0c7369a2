/*
 * Polls every three seconds for a running process named TslGame. When none is found, it runs a
 * batch script and writes the script's standard output and error to the log box. Timer callbacks
 * run off the UI thread, so both log helpers marshal through Dispatcher.Invoke, and checkRunning
 * is the shared flag that keeps checks from overlapping. Two button handlers separately delete
 * dump files from the working directory and clear a log folder, reporting counts in a second text
 * box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace TslTools;

public partial class MainWindow : Window
{
    /// <summary>
    /// Kept in a field so the timer stays referenced, and keeps firing, for as long as the window
    /// exists.
    /// </summary>
    private Timer processCheckTimer;
    /// <summary>
    /// Zero when idle and one while a check is in progress; it is only read and written through
    /// Interlocked so concurrent callbacks agree on its value.
    /// </summary>
    private int checkRunning;
    private readonly string processName = "TslGame";
    private readonly string batFilePath = @"C:\Users\Administrator\Desktop\PUBG_11_OCTOBER_2017\TslGame\Binaries\Win64\LocalServer.bat";

    public MainWindow()
    {
        InitializeComponent();
        Log("Monitoring process initiated...");
        StartProcessCheck();
    }

    private void StartProcessCheck()
    {
        // A due time of 0 runs the first check at once, then every 3000 ms; callbacks run on pool
        // threads, and CheckProcess skips a tick while an earlier check is still running.
        processCheckTimer = new Timer(CheckProcess, null, 0, 3000);
    }

    private void CheckProcess(object state)
    {
        // Atomically sets the flag and returns the old value; an old value of 1 means another
        // callback still owns the check, so this tick leaves without resetting the flag.
        if (Interlocked.Exchange(ref checkRunning, 1) == 1)
        {
            return;
        }

        bool processExists = Process.GetProcessesByName(processName).Length > 0;

        if (!processExists)
        {
            Log("TslGame not found! Attempting to restart...");

            StartLocalServer();
        }

        // The reset happens only after StartLocalServer returns, so a tick that runs the script
        // keeps later ticks out until the script ends.
        Interlocked.Exchange(ref checkRunning, 0);
    }

    private void StartLocalServer()
    {
        if (File.Exists(batFilePath))
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = batFilePath,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            // This runs on the timer's thread pool callback and blocks until the script exits, so
            // a long-running script holds that thread and further ticks skip their check until
            // it is done.
            using (Process process = Process.Start(startInfo))
            {
                // Stderr is drained asynchronously while stdout is read on this thread, so neither
                // redirected pipe can fill up and stall the script while the other is being read.
                Task<string> errorTask = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // WaitForExit has already returned, so this mostly collects stderr text that was
                // read while stdout was being drained.
                string error = errorTask.Result;

                if (!string.IsNullOrEmpty(output))
                {
                    Log(output);
                }
                if (!string.IsNullOrEmpty(error))
                {
                    Log("启动失败，错误信息：" + error);
                }
            }
        }
        else
        {
            // Reached only when the script file is absent; every later tick repeats this message
            // while no TslGame process exists.
            Log("An error occurred during the attempt to start!");
        }
    }

    private void Log(string message)
    {
        // Invoke blocks the calling thread until the UI thread has appended the text, so messages
        // appear in the order they were logged.
        Dispatcher.Invoke(() =>
        {
            LogTextBox.AppendText(message + Environment.NewLine);
            LogTextBox.ScrollToEnd();
        });
    }

    private void btnCleanDmp_Click(object sender, RoutedEventArgs e)
    {
        // Only the top level of the process's current working directory is searched, which may
        // differ from the executable's folder.
        string[] files = Directory.GetFiles(Environment.CurrentDirectory, "*.dmp");

        int deletedCount = 0;
        foreach (var file in files)
        {
            try
            {
                File.Delete(file);
                deletedCount++;
            }
            catch (Exception ex)
            {
                // A failed delete shows a message box and moves on to the next file, so
                // deletedCount counts only successful deletes.
                MessageBox.Show($"删除文件 {file} 时发生错误：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        if (deletedCount > 0)
        {
            TrashLog($"{deletedCount} DMP file has been deleted");
        }
        else
        {
            TrashLog("No .dmp files detected, no need to clean.");
        }
    }

    private void btnCleanLogs_Click(object sender, RoutedEventArgs e)
    {
        string path = @"C:\Users\Administrator\AppData\Local\TslGame\Saved\Logs";

        // A missing folder produces the same message as an empty one.
        if (!Directory.Exists(path))
        {
            TrashLog("No files or folders found, no need to clean.");
            return;
        }

        string[] files = Directory.GetFiles(path);
        int deletedCount = 0;

        foreach (var file in files)
        {
            try
            {
                File.Delete(file);
                deletedCount++;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"删除文件 {file} 时发生错误：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        string[] directories = Directory.GetDirectories(path);

        foreach (var directory in directories)
        {
            try
            {
                // Each subdirectory is removed with its contents and counts as one item, added to
                // the files counted above; for example, 3 files and 2 folders report 5.
                Directory.Delete(directory, true);
                deletedCount++;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"删除文件夹 {directory} 时发生错误：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        if (deletedCount > 0)
        {
            TrashLog($"{deletedCount} file and folder have been deleted.");
        }
        else
        {
            TrashLog("No files or folders found, no need to clean.");
        }
    }

    private void TrashLog(string message)
    {
        Dispatcher.Invoke(() =>
        {
            TrashLogTextBox.AppendText(message + Environment.NewLine);
            TrashLogTextBox.ScrollToEnd();
        });
    }
}
