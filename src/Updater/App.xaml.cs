/*
 * Given "--apply-update <pid> <path>", it waits for that process to end, copies its own executable
 * over the path, starts the copy and shuts down. With any other arguments it falls through to
 * normal startup, which opens MainWindow.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;

namespace Updater
{
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            if (e.Args.Length == 3 && e.Args[0] == "--apply-update")
            {
                try
                {
                    int parentId = int.Parse(e.Args[1]);
                    // An ArgumentException means that process has already exited.
                    try { Process.GetProcessById(parentId).WaitForExit(); }
                    catch (ArgumentException) { }
                    string source = Process.GetCurrentProcess().MainModule.FileName;
                    string target = Path.GetFullPath(e.Args[2]);
                    for (int attempt = 0; ; attempt++)
                    {
                        // The first copy fails if the target is still locked, and up to 20 retries
                        // follow at 250 ms, about five seconds. The 21st IOException reaches the
                        // message box.
                        try { File.Copy(source, target, true); break; }
                        catch (IOException) when (attempt < 20) { Thread.Sleep(250); }
                    }
                    Process.Start(target);
                }
                catch (Exception ex)
                {
                    // Lang 0 selects the Russian text, and any other value selects English.
                    MessageBox.Show((Updater.Properties.Settings.Default.Lang == 0 ? "Не удалось установить обновление: " : "Update installation failed: ") + ex.Message);
                }
                this.Shutdown();
                return;
            }
            base.OnStartup(e);
        }
    }
}
