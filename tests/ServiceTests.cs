/*
 * Tests a Windows-style installer service in two ways: one class launches the built assembly under
 * mono-service and watches its event log, the other builds Service1 in-process and drives it
 * through an opener file and a local HTTP server. Each test gets a fresh temp folder, and the
 * service's local event log is directed into that folder's log subfolder through
 * MONO_EVENTLOG_TYPE. Helpers.Entries reads that log back, and Helpers.WaitFor polls until an
 * expected entry or file state appears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace LanbeVo.Tests
{
    static class Helpers
    {
        /// <summary>
        /// A GUID in the name keeps each test's folder apart from every other run.
        /// </summary>
        public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lanbevo-" + Guid.NewGuid())).FullName;

        // The messages that Mono's local event log holds under dir/log, oldest first.
        public static List<string> Entries(string dir)
        {
            string log = Path.Combine(dir, "log", "galnenor_installer_service.Log");
            // Before the service writes anything the folder is absent, so an empty list is
            // returned instead of an exception.
            if (!Directory.Exists(log)) return new List<string>();
            // Files are sorted by their number, not as text, so 10.log follows 9.log; six leading
            // lines are dropped and trailing NULs trimmed to leave the message.
            return Directory.GetFiles(log, "*.log")
                .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
                .Select(f => string.Join("\n", File.ReadLines(f).Skip(6)).TrimEnd('\0'))
                .ToList();
        }

        public static void WaitFor(Func<bool> done)
        {
            // Gives up after 150 polls of 200 ms, about 30 seconds, without failing; the caller's
            // assertion reports the timeout.
            for (int i = 0; i < 150 && !done(); i++) Thread.Sleep(200);
        }
    }

    // Starts LanbeVo.exe under mono-service, as the README does.
    public class ServiceHostTests : IDisposable
    {
        readonly string dir = Helpers.NewFolder();
        string LockFile => Path.Combine(dir, "lock");

        void Run(string command, string arguments)
        {
            var start = new ProcessStartInfo(command, arguments) { UseShellExecute = false };
            // Points the launched process's event log at dir/log, where Entries looks.
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(dir, "log");
            Process.Start(start).WaitForExit();
        }

        void StartService()
        {
            // The lock file given by -l is later read for the process id that StopService kills.
            Run("mono-service", $"-l:{LockFile} -d:{dir} -m:LanbeVoTest {typeof(Service1).Assembly.Location}");
            Helpers.WaitFor(() => Helpers.Entries(dir).Contains("Start"));
        }

        /// <summary>
        /// kill with no signal option sends SIGTERM to the id stored in the lock file.
        /// </summary>
        void StopService() => Run("kill", File.ReadAllText(LockFile).Trim());

        [Fact]
        public void Start_logs_Start_and_makes_the_base_folder()
        {
            StartService();
            Assert.Contains("Start", Helpers.Entries(dir));
            // On Unix the backslash is no separator, so this path is a folder literally named
            // C:\ETALONBASE\ inside dir.
            Assert.True(Directory.Exists(Path.Combine(dir, @"C:\ETALONBASE\")));
        }

        [Fact]
        public void Stop_logs_Stop()
        {
            StartService();
            // mono-service heeds the stop signal only once OnStart has returned; the first tick comes after that.
            Helpers.WaitFor(() => Helpers.Entries(dir).Contains("Time"));
            StopService();
            Helpers.WaitFor(() => Helpers.Entries(dir).Contains("Stop"));
            Assert.Equal("Stop", Helpers.Entries(dir).Last());
        }

        public void Dispose()
        {
            // The lock file exists only once a start was attempted, so a test that never started
            // skips the kill.
            if (File.Exists(LockFile)) StopService();
        }
    }

    // Runs Service1 in this process, in a folder of its own.
    public class ServiceTests : IDisposable
    {
        const string AppFolder = @"C:\Program Files (x86)\IconaCapitalInstaller\icona\app";
        readonly string dir = Helpers.NewFolder();
        /// <summary>
        /// On Unix this resolves relative to the current folder, which the constructor sets to dir.
        /// </summary>
        readonly string opener = Path.Combine(@"C:\ETALONBASE\", "GalnenorDir", "opener.txt");
        readonly HttpListener server = new HttpListener();
        readonly Service1 service;

        public ServiceTests()
        {
            // The current folder is process-wide; setting it first places every relative path,
            // including opener and AppFolder on Unix, under this test's folder.
            Directory.SetCurrentDirectory(dir);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(dir, "log"));
            service = new Service1();
        }

        // Serves the version file, and the build's zip when withZip, at the address of this project's App.config.
        void Serve(string version, bool withZip = true)
        {
            var zip = new MemoryStream();
            // Disposing the archive writes its central directory; leaveOpen keeps zip usable for
            // ToArray.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true)) archive.CreateEntry("ICONA02.exe");
            var files = new Dictionary<string, byte[]> { ["/soft/last_galnenor.txt"] = Encoding.UTF8.GetBytes(version) };
            // Trim drops the newline, so "1.0\n" yields /soft/galnenor02_1.0.zip.
            if (withZip) files["/soft/galnenor02_" + version.Trim() + ".zip"] = zip.ToArray();
            server.Prefixes.Add("http://127.0.0.1:8765/soft/");
            server.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // Blocks until a request arrives; Close in Dispose makes it throw, and the
                        // filter ends the thread quietly only then.
                        var context = server.GetContext();
                        if (files.TryGetValue(context.Request.Url.AbsolutePath, out byte[] body)) context.Response.OutputStream.Write(body, 0, body.Length);
                        else context.Response.StatusCode = 404;
                        context.Response.Close();
                    }
                }
                catch (Exception) when (!server.IsListening) { }
            }) { IsBackground = true }.Start();
        }

        void WriteOpener(params string[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(opener));
            File.WriteAllLines(opener, lines);
        }

        string[] Opener()
        {
            // A missing file or folder, or one still being written, reads as no lines.
            try { return File.ReadAllLines(opener); }
            catch (IOException) { return new string[0]; }
        }

        [Fact]
        public void Need_open_is_answered_with_can_open_and_the_version()
        {
            Serve("1.0\n");
            WriteOpener("need_open");
            Helpers.WaitFor(() => Opener().FirstOrDefault() == "can_open");
            Assert.Equal(new[] { "can_open", "1.0" }, Opener());
        }

        [Fact]
        public void Another_first_line_leaves_the_file_alone()
        {
            WriteOpener("need_close", "1.0");
            // Two ticks give the service at least one full pass over the file before checking it
            // was untouched.
            Helpers.WaitFor(() => Helpers.Entries(dir).Count(e => e == "Time") >= 2);
            Assert.Equal(new[] { "need_close", "1.0" }, Opener());
        }

        [Fact]
        public void A_failed_download_is_logged_and_the_file_keeps_downloaded()
        {
            // Serve is not called, so nothing listens on the port and the download must fail.
            WriteOpener("need_open");
            Helpers.WaitFor(() => Helpers.Entries(dir).Any(e => e.Contains("WebException")));
            Assert.Contains(Helpers.Entries(dir), e => e.Contains("WebException"));
            Assert.Equal(new[] { "downloaded" }, Opener());
        }

        [Fact]
        public void Downloader_unpacks_the_build_deletes_the_zip_and_returns_the_version()
        {
            Serve("1.0");
            Assert.Equal("1.0", service.Downloader());
            // On Unix AppFolder plus \v_1.0 is one folder name, so AppFolder itself must not exist
            // as a folder.
            Assert.True(File.Exists(Path.Combine(AppFolder + @"\v_1.0", "ICONA02.exe")));
            Assert.Empty(Directory.GetFiles(".", "*.zip"));
            Assert.False(Directory.Exists(AppFolder));
        }

        [Fact]
        public void Downloader_fetches_no_zip_when_the_build_stands()
        {
            Serve("1.0", withZip: false);
            // With no zip served, success shows the existing ICONA02.exe was accepted instead of
            // fetched.
            File.WriteAllText(AppFolder + @"\v_1.0\ICONA02.exe", "");
            Assert.Equal("1.0", service.Downloader());
        }

        [Fact]
        public void Downloader_refuses_a_version_that_is_no_file_name_part()
        {
            // A slash cannot sit inside the zip's file name, so the version must be refused.
            Serve("1/0");
            Assert.Throws<InvalidDataException>(() => service.Downloader());
        }

        public void Dispose()
        {
            // Closing the listener also ends the serving thread started by Serve.
            service.Stop();
            server.Close();
        }
    }
}
