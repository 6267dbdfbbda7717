using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Calnevo.Hydro.Setup
{
    public partial class MainWindow : Window
    {
        private const string SampleFolder = @"C:\Program Files (x86)\SimHub";

        private bool german = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";

        /// <summary>
        /// A preview window (removeAfterPreview true) reads nothing from the machine; its content
        /// comes from the preview methods. The install window lists the installations found.
        /// </summary>
        public MainWindow(bool removeAfterPreview)
        {
            InitializeComponent();
            if (!removeAfterPreview)
            {
                foreach (var folder in SimHubLocator.FindInstallations())
                {
                    FolderBox.Items.Add(folder);
                }

                FolderBox.SelectedIndex = FolderBox.Items.Count > 0 ? 0 : -1;
            }

            ApplyTexts();
        }

        /// <summary>
        /// True gives German texts, false English ones.
        /// </summary>
        public void SetLanguageForPreview(bool useGerman)
        {
            german = useGerman;
            ApplyTexts();
        }

        /// <summary>
        /// The window starts in the ready state, so only the sample folder is filled in.
        /// </summary>
        public void SetPreviewState()
        {
            FolderBox.Text = SampleFolder;
        }

        public void SetSuccessPreviewState()
        {
            FolderBox.Text = SampleFolder;
            ShowSuccess(Text("Hydro wurde erfolgreich in SimHub integriert.", "Hydro was successfully integrated into SimHub."));
        }

        public void SaveScreenshot(string path)
        {
            var bitmap = new RenderTargetBitmap((int)Root.ActualWidth, (int)Root.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(Root);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(path))
            {
                encoder.Save(stream);
            }
        }

        /// <summary>
        /// Installs in this process when the folder is writable, else through this program started
        /// elevated with --elevated-install. Any failure, a cancelled elevation included, is shown.
        /// </summary>
        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            var folder = FolderBox.Text.Trim();
            try
            {
                ShowSuccess(InstallerEngine.CanWriteTo(folder) ? InstallerEngine.Install(folder).Message : InstallElevated(folder));
            }
            catch (Exception exception)
            {
                StatusText.Foreground = Brushes.Firebrick;
                StatusText.Text = exception.Message;
            }
        }

        /// <summary>
        /// Reads the result file as App writes it: OK or ERROR on the first line, the message after it.
        /// </summary>
        private static string InstallElevated(string folder)
        {
            var resultPath = Path.Combine(Path.GetTempPath(), "CalnevoHydro-" + Guid.NewGuid().ToString("N") + ".txt");
            // A trailing backslash would escape the closing quote, so it is doubled.
            var quotedFolder = "\"" + (folder.EndsWith("\\") ? folder + "\\" : folder) + "\"";
            var startInfo = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, "--elevated-install " + quotedFolder + " \"" + resultPath + "\"")
            {
                Verb = "runas",
                UseShellExecute = true
            };
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
            }

            var lines = File.ReadAllLines(resultPath);
            File.Delete(resultPath);
            var message = string.Join(Environment.NewLine, lines.Skip(1));
            if (lines.FirstOrDefault() != "OK")
            {
                throw new InvalidOperationException(message);
            }

            return message;
        }

        private void ShowSuccess(string message)
        {
            InstallButton.IsEnabled = false;
            StatusText.Foreground = Brushes.ForestGreen;
            StatusText.Text = message;
        }

        private void ApplyTexts()
        {
            Title = Text("Calnevo Hydro – Einrichtung", "Calnevo Hydro – Setup");
            HeadingText.Text = Text("Hydro in SimHub installieren", "Install Hydro into SimHub");
            FolderLabel.Text = Text("SimHub-Ordner:", "SimHub folder:");
            InstallButton.Content = Text("Installieren", "Install");
            StatusText.Text = Text("Bitte SimHub schließen, den Ordner wählen und auf Installieren klicken.", "Close SimHub, choose its folder and click Install.");
        }

        private string Text(string germanText, string englishText)
        {
            return german ? germanText : englishText;
        }
    }
}
