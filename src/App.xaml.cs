/*
 * Chooses a startup mode from the command-line switches before any interactive window appears. One
 * switch writes the SimHub installations found by SimHubLocator to a file. Another runs
 * InstallerEngine.Install and writes the outcome to a result file. Four switches render a preview
 * state of MainWindow, save it as a screenshot and exit. Without a matching switch, the normal
 * window opens.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace Calnevo.Hydro.Setup
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // A null argument array is treated as empty so the IndexOf lookups below still work.
            var args = e.Args ?? Array.Empty<string>();
            // The switches are checked in a fixed order, and the first one found returns, so any
            // later switch is ignored. The value comes from the next argument; a switch given as
            // the last argument has no value and falls through, e.g. ["--locate"] gives index 0
            // and 0+1<1 is false.
            var locateIndex = Array.IndexOf(args, "--locate");
            if (locateIndex >= 0 && locateIndex + 1 < args.Length)
            {
                // Each installation path becomes one line of the output file.
                File.WriteAllLines(args[locateIndex + 1], SimHubLocator.FindInstallations());
                Shutdown(0);
                return;
            }

            var elevatedIndex = Array.IndexOf(args, "--elevated-install");
            // Needs two values after the switch: the target folder and the result file. For
            // ["--elevated-install","D:\\SimHub","r.txt"], index 0 and 0+2<3 holds.
            if (elevatedIndex >= 0 && elevatedIndex + 2 < args.Length)
            {
                var targetFolder = args[elevatedIndex + 1];
                var resultPath = args[elevatedIndex + 2];
                try
                {
                    var result = InstallerEngine.Install(targetFolder);
                    // The result file starts with a status line, OK or ERROR, followed by the
                    // message. The exit code (0 or 1) matches the status.
                    File.WriteAllText(resultPath, "OK\n" + result.Message);
                    Shutdown(0);
                }
                catch (Exception exception)
                {
                    File.WriteAllText(resultPath, "ERROR\n" + exception.Message);
                    Shutdown(1);
                }
                return;
            }

            var englishSuccessScreenshotIndex = Array.IndexOf(args, "--screenshot-success-en");
            if (englishSuccessScreenshotIndex >= 0 && englishSuccessScreenshotIndex + 1 < args.Length)
            {
                var window = new MainWindow(removeAfterPreview: true);
                MainWindow = window;
                // The -en switches pass false here and the other screenshot switches pass true.
                window.SetLanguageForPreview(false);
                window.SetSuccessPreviewState();
                window.Show();
                // Capture waits until ApplicationIdle so the dispatcher has finished layout and
                // rendering of the shown window before SaveScreenshot runs.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    window.SaveScreenshot(args[englishSuccessScreenshotIndex + 1]);
                    window.Close();
                    Shutdown(0);
                }), DispatcherPriority.ApplicationIdle);
                return;
            }

            var successScreenshotIndex = Array.IndexOf(args, "--screenshot-success");
            if (successScreenshotIndex >= 0 && successScreenshotIndex + 1 < args.Length)
            {
                var window = new MainWindow(removeAfterPreview: true);
                MainWindow = window;
                window.SetLanguageForPreview(true);
                window.SetSuccessPreviewState();
                window.Show();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    window.SaveScreenshot(args[successScreenshotIndex + 1]);
                    window.Close();
                    Shutdown(0);
                }), DispatcherPriority.ApplicationIdle);
                return;
            }

            // Array.IndexOf matches whole arguments only, so "--screenshot" does not catch
            // "--screenshot-en" even though it is checked first.
            var screenshotIndex = Array.IndexOf(args, "--screenshot");
            if (screenshotIndex >= 0 && screenshotIndex + 1 < args.Length)
            {
                var window = new MainWindow(removeAfterPreview: true);
                MainWindow = window;
                window.SetLanguageForPreview(true);
                window.SetPreviewState();
                window.Show();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    window.SaveScreenshot(args[screenshotIndex + 1]);
                    window.Close();
                    Shutdown(0);
                }), DispatcherPriority.ApplicationIdle);
                return;
            }

            var englishScreenshotIndex = Array.IndexOf(args, "--screenshot-en");
            if (englishScreenshotIndex >= 0 && englishScreenshotIndex + 1 < args.Length)
            {
                var window = new MainWindow(removeAfterPreview: true);
                MainWindow = window;
                window.SetLanguageForPreview(false);
                window.SetPreviewState();
                window.Show();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    window.SaveScreenshot(args[englishScreenshotIndex + 1]);
                    window.Close();
                    Shutdown(0);
                }), DispatcherPriority.ApplicationIdle);
                return;
            }

            // Reached only when no switch matched or a switch lacked its value.
            var startupWindow = new MainWindow(removeAfterPreview: false);
            MainWindow = startupWindow;
            startupWindow.Show();
        }
    }
}
