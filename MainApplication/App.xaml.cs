/*
 * Shows a splash screen while a background thread checks an FTP directory for a newer module
 * version. When the server's version text is newer than the local copy, or no local copy exists,
 * it downloads every listed file into a local Module folder. It then unpacks Files.zip there and
 * launches Torneria.exe. The constructor and the worker share only m_Completed: the constructor
 * pumps Windows Forms messages until the worker sets it, and the worker's finally block sets it on
 * every exit path.
 */
using System;
using System.Linq;
using System.Windows;

using System.Diagnostics;
using System.IO;
using EnterpriseDT.Net.Ftp;
using Torneria;
using System.Threading;

namespace MainApplication
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Written by the worker thread and polled by the constructor's loop; once true, the splash
        /// screen is closed.
        /// </summary>
        private bool m_Completed = false;
        public App()
        {
            Torneria.SplashScreen splashScreen = new Torneria.SplashScreen();
            splashScreen.Show();

            Thread backgroundThread = new Thread(CheckVersion);
            backgroundThread.Start();

            // Pumping messages here keeps the splash window drawing while the UI thread waits, and
            // the loop ends only after CheckVersion sets the flag.
            while (!m_Completed)
            {
                System.Windows.Forms.Application.DoEvents();
            }

            splashScreen.Close();

        }

        private void CheckVersion()
        {
            FTPConnection ftpConnection = null;
            try
            {
                ftpConnection = new FTPConnection
                {
                    ServerAddress = "203.0.113.10",
                    ServerDirectory = "TORNERIA_EXE",
                    ServerPort = 21,
                    UserName = "<ftp-user>",
                    Password = "<ftp-password>"
                };

                // The Module folder sits beside the running executable, so an exe in App gives
                // App\Module.
                string applicationPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                string moduleDirectory = Path.Combine(applicationPath, "Module");

                // The same file name is looked up on the server and read locally, and the download
                // loop writes the server copy here, so it becomes the local version on the next
                // run.
                string latestModuleVersion = Path.Combine(moduleDirectory, "LatestVersion.txt");

                ftpConnection.Connect();

                var files = ftpConnection.GetFiles();

                // If the server lists no version file, nothing is downloaded, unpacked or
                // launched.
                if (files.Contains(Path.GetFileName(latestModuleVersion)))
                {
                    byte[] bytes = ftpConnection.DownloadByteArray(Path.GetFileName(latestModuleVersion));

                    if (bytes.Length > 0)
                    {
                        var memoryStream = new MemoryStream(bytes);

                        memoryStream.Position = 0;

                        var streamReader = new StreamReader(memoryStream);

                        string latestModule = streamReader.ReadToEnd();

                        // Version expects text such as "1.2.3"; any other text throws and ends in
                        // the outer catch.
                        Version serverVersion = new Version(latestModule);

                        bool isLocalUpdateNeeded = true;

                        if (File.Exists(latestModuleVersion))
                        {
                            string currentModule = File.ReadAllText(latestModuleVersion);

                            Version localVersion = new Version(currentModule);

                            // Server 1.3 against local 1.2 downloads, while 1.2 against 1.2 skips
                            // the download but still unpacks and launches the existing files.
                            if (serverVersion <= localVersion)
                                isLocalUpdateNeeded = false;
                        }

                        if (isLocalUpdateNeeded)
                        {
                            // Each file in the server directory is fetched, and FileMode.Create
                            // overwrites a local file of the same name.
                            foreach (var item in files)
                            {
                                byte[] latestBytes = null;

                                try
                                {
                                    latestBytes = ftpConnection.DownloadByteArray(item);

                                    var fileStream = new FileStream(Path.Combine(moduleDirectory, item), FileMode.Create);
                                    fileStream.Write(latestBytes, 0, latestBytes.Length);
                                    fileStream.Close();
                                }
                                catch (Exception)
                                {
                                    // One failed file stops the update before unpacking or
                                    // launching, though the finally block still runs.
                                    ftpConnection.Close(true);
                                    m_Completed = true;
                                    MessageBox.Show("Failed to download the latest version", "Error:", MessageBoxButton.OK, MessageBoxImage.Error);
                                    return;
                                }
                            }
                        }

                        ftpConnection.Close(true);
                        // The flag is set before unpacking, so the splash can close while unzip
                        // and launch continue.
                        m_Completed = true;

                        CompressOutput.CompressData.Uncompress(Path.Combine(moduleDirectory, "Files.zip"), moduleDirectory);

                        string localAppExecutableFile = Path.Combine(moduleDirectory, "Torneria.exe");

                        if (File.Exists(localAppExecutableFile))
                        {
                            try
                            {
                                Process.Start(localAppExecutableFile);
                            }
                            catch (Exception)
                            {
                                MessageBox.Show("Failed to start torneria application", "Error:", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                       
                    }
                }
            }
            catch (Exception exception)
            {
                // The connection is null if the failure happened before it was created.
                if (ftpConnection != null)
                    ftpConnection.Close(true);
                MessageBox.Show("Failed to download the latest version: " + exception.Message, "Error:", MessageBoxButton.OK, MessageBoxImage.Error);
                m_Completed = true;
            }
            finally
            {
                m_Completed = true;
            }
        }
    }
}
