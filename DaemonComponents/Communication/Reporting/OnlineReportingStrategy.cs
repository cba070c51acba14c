/*
 * Builds a crash report zip from the active user's database file and the most recently written log
 * file. It mails the zip through Emailer with OS details in the subject and body, then deletes it.
 * If the zip exceeds 25,000,000 bytes, it is rebuilt with only the log, or only the database when
 * there is no log. If it is still too large, it is deleted and OversizedCrashReportException is
 * thrown.
 */
using System;
using System.IO;
using Ionic.Zip;
using System.Linq;
using Common.Network;
using JCS;

namespace DaemonComponents.Communication.Reporting
{
    public class OnlineReportingStrategy : IReportingStrategy
    {
        private readonly string _youtagFolderPath;
        private readonly string _logFolderPath;
        private readonly string _userDatabaseExtension;

        public OnlineReportingStrategy(string youtagFolderPath, string logFolderPath, string userDatabaseExtension)
        {
            _youtagFolderPath = youtagFolderPath;
            _logFolderPath = logFolderPath;
            _userDatabaseExtension = userDatabaseExtension;
        }

        public void run(Guid activeUserUrn, string activeUserEmail)
        {
            // A missing folder ends the run silently, with no report and no exception.
            if (!Directory.Exists(_youtagFolderPath) || !Directory.Exists(_logFolderPath))
                return;

            string dbFilePath;
            var dbFiles = Directory.GetFiles(_youtagFolderPath, activeUserUrn + _userDatabaseExtension);
            // Exactly one match is required; zero or several give an empty path, which FillZipFile
            // skips, so the zip holds no database.
            dbFilePath = dbFiles != null && dbFiles.Length == 1 ? dbFiles.FirstOrDefault() : "";

            var directory = new DirectoryInfo(_logFolderPath);
            var file = directory.GetFiles().OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
            // An empty log folder gives an empty path, and the zip then has no log.
            var lastLogFilePath = file != null ? file.FullName : "";

            // The escaped h, m and s are literal letters, so 14:05:09 UTC becomes 14h05m09s in the
            // name.
            var zipFileName = "CrashReport-" + DateTime.UtcNow.ToString("yyyy.MM.dd-HH\\hmm\\mss\\s") + ".zip";
            var zipFilePath = Path.Combine(_youtagFolderPath, zipFileName);

            FillZipFile(zipFilePath, lastLogFilePath, dbFilePath);
            var fi = new FileInfo(zipFilePath);
            if (fi.Length > 25000000)
            {
                File.Delete(zipFilePath);
                fi = null;

                // The retry keeps only one file, preferring the log, and keeps the database only
                // when there is no log.
                if (!String.IsNullOrEmpty(lastLogFilePath))
                    FillZipFile(zipFilePath, lastLogFilePath, null);
                else
                    FillZipFile(zipFilePath, null, dbFilePath);

                fi = new FileInfo(zipFilePath);

                if (fi.Length > 25000000)
                {
                    File.Delete(zipFilePath);
                    // The message carries the byte length of the second, reduced zip.
                    throw new OversizedCrashReportException(fi.Length.ToString());
                }
            }


            Emailer.SendEmail(zipFilePath, "Crash Report for " + activeUserEmail + " on " + OSVersionInfo.Name + " " + OSVersionInfo.Edition, activeUserUrn + "\n" + OSVersionInfo.Name + " " + OSVersionInfo.Edition + (String.IsNullOrEmpty(OSVersionInfo.ServicePack) ? "" : OSVersionInfo.ServicePack) + " (" + OSVersionInfo.VersionString + ") " + OSVersionInfo.ProcessorArchitecture);

            File.Delete(zipFilePath);
        }


        private void FillZipFile(string zipFilePath, string logFilePath, string dbFilePath)
        {
            // Empty or null paths are skipped, so a zip may hold one file or none. The log goes
            // under "logs" and the database under "db".
            using (var zip = new ZipFile())
            {
                if (!String.IsNullOrEmpty(logFilePath))
                    zip.AddFile(logFilePath, "logs");
                if (!String.IsNullOrEmpty(dbFilePath))
                    zip.AddFile(dbFilePath, "db");
                zip.CompressionLevel = Ionic.Zlib.CompressionLevel.BestCompression;
                zip.Save(zipFilePath);
            }
        }
    }
}
