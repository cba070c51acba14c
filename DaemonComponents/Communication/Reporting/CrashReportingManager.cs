/*
 * Detects an unclean previous exit through a marker file named "running" in a given folder.
 * InspectPastCrash reports if the marker is present and otherwise creates it, while Dispose
 * deletes it, so a marker found at the next start means that run never reached Dispose. A report
 * is sent through the online strategy only when WebAreYouHere returns true. While a debugger is
 * attached, the marker is neither created nor deleted and no past-crash report is made.
 */
using System;
using System.Diagnostics;
using System.IO;
using Common.Network;

namespace DaemonComponents.Communication.Reporting
{
    public class CrashReportingManager : ICrashReportingManager, IDisposable
    {
        private const string RUNNING_MARKER_FILE_NAME = "running";

        private readonly WebAvailability _webAvailability;
        private readonly IReportingStrategy _onlineStrategy;
        private readonly string _runningFileFolder;

        public CrashReportingManager(IReportingStrategy onlineReportingStrategy, String runningFileFolder)
        {
            // Failing here, at construction, means the later File calls always have an existing
            // folder to work in.
            if (!Directory.Exists(runningFileFolder)) throw new Exception(runningFileFolder + " is not a valid folder");

            _runningFileFolder = runningFileFolder;
            _webAvailability = new WebAvailability();

            _onlineStrategy = onlineReportingStrategy;
        }

        public void CreateReport(Guid activeUserUrn, string activeUserEmail)
        {
            // The strategy stays null when the web check fails, so nothing is sent while offline.
            IReportingStrategy strategy = null;
            _webAvailability.start();
            if (_webAvailability.WebAreYouHere())
            {
                strategy = _onlineStrategy;
            }

            try
            {
                if (strategy != null)
                    strategy.run(activeUserUrn, activeUserEmail);
            }
            catch (OversizedCrashReportException)
            {
                // Nothing can be done in here
            }
            catch (Exception)
            {
            }
        }

        public void InspectPastCrash(Guid activeUserUrn, string activeUserEmail)
        {
            if (HasCrashed() && !Debugger.IsAttached)
            {
                CreateReport(activeUserUrn, activeUserEmail);

                // The marker is not recreated here because the old one is still on disk and keeps
                // marking this session until Dispose.
                return;
            }

            CreateRunningMarkerFile();
        }

        private bool HasCrashed()
        {
            return File.Exists(Path.Combine(_runningFileFolder, RUNNING_MARKER_FILE_NAME));
        }

        private void CreateRunningMarkerFile()
        {
            if (!Debugger.IsAttached)
                File.Create(Path.Combine(_runningFileFolder, RUNNING_MARKER_FILE_NAME)).Close();
        }

        public void Dispose()
        {
            _webAvailability.stop();
            if (!Debugger.IsAttached)
                File.Delete(Path.Combine(_runningFileFolder, RUNNING_MARKER_FILE_NAME));
        }
    }
}
