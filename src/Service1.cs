/*
 * Polls a handshake file, C:\ETALONBASE\GalnenorDir\opener.txt, on a timer. When its first line is
 * "need_open", it marks the file "downloaded" and fetches the latest version name from the
 * configured update server. If that version's executable is absent, it downloads and extracts the
 * version's zip. It then rewrites the file with "can_open" and the version. Start, stop, each tick
 * and any exception from a tick go to a dedicated event log.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Timers;

namespace LanbeVo
{
    public partial class Service1 : ServiceBase
    {   

        public Service1()
        {
            InitializeComponent();
            // The source is registered under its own log name, and the same source and log names
            // are assigned to eventLog below.
            if (!EventLog.SourceExists("galnenor_installer_service"))
            {
                EventLog.CreateEventSource("galnenor_installer_service", "galnenor_installer_service.Log");
            }
            eventLog.Source = "galnenor_installer_service";
            eventLog.Log = "galnenor_installer_service.Log";
        }
        protected override void OnStart(string[] args)
        {
            // Only the base folder is created here; the tick handler does nothing until
            // GalnenorDir\opener.txt exists inside it.
            Directory.CreateDirectory(@"C:\ETALONBASE\");
            pollTimer.Start();

            AddLog("Start");
        }

        protected override void OnStop()
        {
            pollTimer.Stop();

            AddLog("Stop");
        }

        private void pollTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            AddLog("Time");
            try
            {
                string folderGalnenor = Path.Combine(@"C:\ETALONBASE\", "GalnenorDir");
                string pathOpenFile = Path.Combine(folderGalnenor, "opener.txt");
                if (File.Exists(pathOpenFile)) {
                    // Only the first line is compared; an empty file makes First throw, and the
                    // catch below logs it.
                    string needOpen = File.ReadAllLines(pathOpenFile).First();
                    if (needOpen == "need_open")
                    {   
                        var downloadTexts = new List<string>();
                        downloadTexts.Add("downloaded");
                        var answer = new List<string>();
                        // "downloaded" is written before the download, so the file no longer reads
                        // "need_open" and later ticks skip it.
                        SetNewText(downloadTexts);
                        string version = Downloader();
                        answer.Add("can_open");
                        answer.Add(version);
                        SetNewText(answer);
                    }
                }
            }
            catch (Exception ex) 
            {
                // Network, file or extraction failures end the tick here, leaving the file as last
                // written, e.g. "downloaded".
                AddLog(ex.ToString());
            }
        }

        private void SetNewText(List<string> texts)
        {
            string folderGalnenor = Path.Combine(@"C:\ETALONBASE\", "GalnenorDir");
            string pathOpenFile = Path.Combine(folderGalnenor, "opener.txt");
            File.ReadAllLines(pathOpenFile);
            // The file is deleted first because OpenWrite on an existing file writes from the
            // start without truncating longer old content.
            File.Delete(pathOpenFile);
            using (FileStream fs = File.OpenWrite(pathOpenFile))
            using (StreamWriter writer = new StreamWriter(fs))
            {
                foreach (string text in texts)
                {
                    writer.WriteLine(text);
                }
            }
        }

        public void AddLog(string log)
        {
            eventLog.WriteEntry(log);
        }

        public string Downloader()
        {
            string folder = @"C:\Program Files (x86)\IconaCapitalInstaller";
            string appFolder = folder + @"\icona\app";
            string downloadFolder = folder + @"\icona\dwnl";
            Directory.CreateDirectory(appFolder);
            Directory.CreateDirectory(downloadFolder);

            // UpdateServerUrl is concatenated directly, so it must end with a separator before
            // "last_galnenor.txt".
            string urlLastVersion = ConfigurationManager.AppSettings["UpdateServerUrl"] + @"last_galnenor.txt";

            string versionText = "";
            using (WebClient wc = new WebClient())
            {
                versionText = wc.DownloadString(urlLastVersion).Trim();
            }

            // The version becomes part of folder and file names, so characters invalid in a file
            // name are rejected.
            if (versionText.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new InvalidDataException("Version text is not a valid file name part.");
            }

            // For example, version "1.4" gives folder app\v_1.4 and download file icona02_1.4.zip.
            string versionFolder = appFolder + @"\v_" + versionText;

            if (!File.Exists(versionFolder + @"\ICONA02.exe"))
            {
                string urlAppFile = ConfigurationManager.AppSettings["UpdateServerUrl"] + @"galnenor02_" + versionText + ".zip";
                string zipFile = downloadFolder + @"\icona02_" + versionText + ".zip";

                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(urlAppFile, zipFile);
                }

                // Removes every previously extracted version, so only the new version folder
                // remains under app.
                Directory.Delete(appFolder, true);
                ZipFile.ExtractToDirectory(zipFile, versionFolder);
                File.Delete(zipFile);
            }
            return versionText;
        }
    }
}
