/*
 * Main chooses between a normal pass, which runs the engine against the staging folder, and a
 * finalize pass, which finds the install folder, moves the staged logs into it and then finalizes
 * the migration there. Log4net is configured only after that relocation, so file logging writes to
 * the folder the logs now live in. Messages produced before then are buffered and replayed. Each
 * engine outcome becomes one file log line, one event log entry and an exit code.
 */
using Solneno.NPoint.Configuration;
using log4net;
using log4net.Config;
using System.Diagnostics;

/// <summary>
/// Program is the entry point for the NPoint Migration Manager.
/// It resolves the migration staging location, configures file logging,
/// runs MigrationEngine, and exits with code 0 on success (baked
/// result, benign result, or defer) and 1 on failure (aborted or
/// unhandled exception). On a finalize pass, Main first relocates the
/// staged log files into the install folder and then lets the engine
/// finalize the migration there.
/// </summary>
class Program {
    private static int Main(string[] args) {
        // Detect a finalize pass before the normal startup so the log
        // configuration and the engine call can branch accordingly.
        bool finalizeMode = args.Any(arg =>
            string.Equals(arg, "--finalize", StringComparison.OrdinalIgnoreCase));

        string stagingRoot = NPointPaths.MigrationStagingRoot;
        string? installedRoot = null;
        // This value is read only when installedRoot is non-null, and in that case the relocation
        // call always overwrites it first.
        bool logFilesRelocated = true;
        List<string> deferredLogMessages = new List<string>();

        if (finalizeMode) {
            // Resolve the install folder here so the relocation and the
            // engine both target one location.
            installedRoot = MigrationEngine.ResolveInstalledRoot();
            if (installedRoot != null) {
                logFilesRelocated = MigrationEngine.RelocateStagedLogs(
                    stagingRoot,
                    installedRoot,
                    deferredLogMessages);
            }
            // An unresolved install folder is reported below, after logging
            // has been configured; the install folder stays unmodified.
        }

        // This must follow the relocation. On a finalize pass that resolved the install folder,
        // logs go there; in every other case they go to the staging root.
        NPointPaths.InitializeLogging(installedRoot ?? stagingRoot);
        XmlConfigurator.Configure();

        ILog log = LogManager.GetLogger("MigrationLog");

        // Messages produced while staged-file access was unavailable are
        // replayed here, after file logging has been configured.
        foreach (string deferredMessage in deferredLogMessages) {
            // Replayed messages are all logged at Info level, whatever their original severity.
            log.Info(deferredMessage);
        }

        log.Info(finalizeMode
            ? "NPoint Migration finalize starting."
            : "NPoint Migration starting.");

        try {
            LogToEventLog("NPoint Migration starting.", EventLogEntryType.Information);
            MigrationResult result;
            if (finalizeMode) {
                if (installedRoot == null) {
                    string message =
                        "NPoint Migration finalize could not resolve the installed NPoint " +
                        "folder from the registry. Staged files were left untouched in '" +
                        stagingRoot + "'.";
                    log.Error(message);
                    LogToEventLog(
                        "NPoint Migration finalize could not resolve the install folder.",
                        EventLogEntryType.Error);
                    // This returns from inside the try block before the engine is called, so the
                    // staged files and the install folder are not touched.
                    return 1;
                }

                log.Info("Resolved install folder: " + installedRoot);
                result = MigrationEngine.FinalizeMigration(
                    stagingRoot,
                    installedRoot,
                    logFilesRelocated);
            }
            else {
                result = MigrationEngine.Run(stagingRoot);
            }

            // There is no default case. A result not listed here falls through to exit code 0
            // without any log entry.
            switch (result) {
                case MigrationResult.CompletedAlreadyDone:
                    log.Info("NPoint Migration skipped — already completed on a prior run.");
                    LogToEventLog("NPoint Migration skipped — already completed.", EventLogEntryType.Information);
                    break;
                case MigrationResult.CompletedNoMsiFound:
                    log.Info("NPoint Migration completed — no legacy MSI installation found.");
                    LogToEventLog("NPoint Migration completed — no legacy MSI found.", EventLogEntryType.Information);
                    break;
                case MigrationResult.CompletedMigrated:
                    log.Info("NPoint Migration staged successfully — data.bin copied to staging and legacy MSI uninstalled.");
                    LogToEventLog("NPoint Migration staged successfully.", EventLogEntryType.Information);
                    break;
                case MigrationResult.CompletedFinalized:
                    log.Info("NPoint Migration finalized — staged files moved into the install folder.");
                    LogToEventLog("NPoint Migration finalized.", EventLogEntryType.Information);
                    break;
                case MigrationResult.DeferredCopyFailed:
                    log.Warn("NPoint Migration deferred — data.bin copy failed. Will retry on next run.");
                    LogToEventLog("NPoint Migration deferred — data.bin copy failed.", EventLogEntryType.Warning);
                    break;
                case MigrationResult.DeferredUninstallFailed:
                    log.Warn("NPoint Migration deferred — MSI uninstall failed. Will retry on next run.");
                    LogToEventLog("NPoint Migration deferred — MSI uninstall failed.", EventLogEntryType.Warning);
                    break;
                case MigrationResult.AbortedInvalidConfig:
                    log.Error("NPoint Migration aborted — invalid MSI ProductCode in configuration.");
                    LogToEventLog("NPoint Migration aborted — invalid MSI ProductCode.", EventLogEntryType.Error);
                    return 1;
            }
            // Every non-aborted result exits 0, including both deferred results. Callers therefore
            // see a deferral as success, and the retry depends on a later run.
            return 0;
        }
        catch (Exception ex) {
            // The file log receives the full exception, while the event log entry on the next line
            // carries only its message text.
            log.Error("NPoint Migration failed with an unhandled exception.", ex);
            LogToEventLog("NPoint Migration failed: " + ex.Message, EventLogEntryType.Error);
            return 1;
        }
    }

    /// <summary>
    /// Writes a single entry to the NPoint Migration event log source.
    /// Failures here are swallowed deliberately — event log emission is
    /// best-effort and must never block the migration outcome.
    /// </summary>
    /// <param name="message">The log entry text to write.</param>
    /// <param name="entryType">Information, Warning, or Error as appropriate for the outcome.</param>
    internal static void LogToEventLog(string message, EventLogEntryType entryType) {
        // EventLog.WriteEntry with a source name can throw, for example when the source is not
        // registered and the process cannot create it. The catch keeps that from changing the exit
        // code.
        try {
            EventLog.WriteEntry(
                "NPoint Migration",
                message,
                entryType);
        }
        catch {
            // Event log emission is best-effort; never blocks the migration outcome.
        }
    }
}
