/*
 * Moves a data.bin configuration from an old MSI installation to a new one in two phases that
 * share the static _root field. Run points _root at a staging folder and hardens it. It then finds
 * the old product in the registry Uninstall keys, copies and backs up data.bin into staging, and
 * runs msiexec to remove the old product. FinalizeMigration later points _root at the new
 * installation, moves the staged files in, writes a sentinel file and removes staging folders that
 * are empty. A sentinel in the new install root makes later Run calls stop early, and a deferred
 * result leaves staged files in place for a retry.
 */
using log4net;
using Microsoft.Win32;
using NPointConfiguration;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;

/// <summary>
/// InstallLocation can be empty when the service ImagePath fallback finds no folder; ProductCode
/// always carries braces.
/// </summary>
record MsiInstallInfo(string InstallLocation, string ProductCode);

/// <summary>
/// All state is static and every path helper reads _root, so Run and FinalizeMigration must not run
/// at the same time.
/// </summary>
internal static class MigrationEngine
{
    private const int UninstallTimeoutMilliseconds = 300000; // 5 minutes

    private const string OldServiceName = "NPointManager Service";
    private const string ManagerServiceName = "NPointManager Service";
    private const string LegacyServiceName = "NPointManager";
    private const string BackupFileName = "data.bin.backup";
    private const string ConfigFolderName = "NPointConfiguration";
    private const string DataBinFileName = "data.bin";
    private const string LogsFolderName = "logs";
    private const string SentinelFileName = "migration_completed.flag";
    private const string MigrationLogFileName = "NPointMigration.log";

    /// <summary>
    /// All progress goes to the logger named MigrationLog, except in RelocateStagedLogs, which
    /// reports through a list the caller passes in.
    /// </summary>
    private static readonly ILog _log = LogManager.GetLogger("MigrationLog");
    /// <summary>
    /// Bounds every service wait, including StartManagerService's wait for Running; when a wait
    /// runs past it, WaitForStatus throws and the helper's catch block handles it.
    /// </summary>
    private static readonly TimeSpan ServiceWaitTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Base folder for DataBinPath and SentinelPath: the staging root during Run and the install
    /// root during FinalizeMigration. It stays empty until one of them runs, which leaves both
    /// paths relative.
    /// </summary>
    private static string _root = string.Empty;

    /// <summary>
    /// For example, with _root set to C:\S this gives C:\S\NPointConfiguration\data.bin.
    /// </summary>
    private static string DataBinPath => Path.Combine(_root, ConfigFolderName, DataBinFileName);

    private static string SentinelPath => Path.Combine(_root, SentinelFileName);

    /// <summary>
    /// Deferred* results mean a step must be retried, and files already staged stay for the next
    /// run; Completed* results mean nothing is left to do here. Services are stopped before the
    /// sentinel check, so they are stopped even when the run turns out to be already done.
    /// </summary>
    public static MigrationResult Run(string stagingRoot)
    {
        _root = stagingRoot;

        StopOldService();
        StopLegacyService();

        string configFolder = Path.Combine(stagingRoot, ConfigFolderName);
        string logsFolder = Path.Combine(stagingRoot, LogsFolderName);
        // Staging folders give Users read-only access (allowUsersWrite false); each folder is
        // hardened before anything is written into it, and a failure returns before any data is
        // staged.
        Directory.CreateDirectory(stagingRoot);
        if (!ApplyProgramDataDirectoryAcl(stagingRoot, allowUsersWrite: false))
        {
            _log.Warn("ACL hardening failed on staging directory — aborting migration to avoid staging data in an unhardened folder.");
            return MigrationResult.DeferredCopyFailed;
        }
        Directory.CreateDirectory(configFolder);
        if (!ApplyProgramDataDirectoryAcl(configFolder, allowUsersWrite: false))
        {
            _log.Warn("ACL hardening failed on staging NPointConfiguration subdirectory — aborting migration.");
            return MigrationResult.DeferredCopyFailed;
        }
        Directory.CreateDirectory(logsFolder);
        if (!ApplyProgramDataDirectoryAcl(logsFolder, allowUsersWrite: false))
        {
            _log.Warn("ACL hardening failed on staging logs subdirectory — aborting migration.");
            return MigrationResult.DeferredCopyFailed;
        }

        // The sentinel is looked for in the new installation, found by the "New MSI DisplayName"
        // setting, not in the staging folder.
        if (IsAlreadyMigrated())
        {
            return MigrationResult.CompletedAlreadyDone;
        }

        // The old product is matched by the "MSI DisplayName" setting, defaulting to "NPoint"; the
        // service ImagePath fallback is allowed for this lookup.
        MsiInstallInfo? installInfo = FindMsiInstallation(ConfigurationManager.AppSettings["MSI DisplayName"] ?? "NPoint");

        if (installInfo is null)
        {
            _log.Info("No prior MSI installation found. Nothing to migrate.");
            return MigrationResult.CompletedNoMsiFound;
        }

        _log.Info($"Found MSI installation at: {installInfo.InstallLocation} (ProductCode: {installInfo.ProductCode})");

        // CopyDataBin also returns true when there is nothing to copy, so only a copy that throws
        // blocks the uninstall.
        if (!CopyDataBin(installInfo.InstallLocation))
        {
            _log.Warn("data.bin copy failed — skipping MSI uninstall to preserve old installation.");
            return MigrationResult.DeferredCopyFailed;
        }

        // Only the staged data.bin is required; a missing backup is logged and the run goes on.
        if (!BackupDataBin())
        {
            _log.Warn("data.bin backup could not be created — continuing with the migration.");
        }

        // On failure the staged data.bin stays. The next Run finds it at DataBinPath, skips the
        // copy and tries the uninstall again.
        if (!UninstallMsi(installInfo.ProductCode))
        {
            _log.Warn("MSI uninstall did not succeed — sentinel not written. Migration will retry on next run.");
            return MigrationResult.DeferredUninstallFailed;
        }

        _log.Info($"data.bin staged at '{DataBinPath}'. It is moved into the install folder once the MSI has run.");
        return MigrationResult.CompletedMigrated;
    }

    /// <summary>
    /// Expects the staging folder filled by Run. logsRelocated is the result of RelocateStagedLogs
    /// and only decides whether staging is cleaned up. Returns CompletedFinalized whenever the
    /// config folder could be hardened, even if some moves failed.
    /// </summary>
    public static MigrationResult FinalizeMigration(string stagingRoot, string installRoot, bool logsRelocated)
    {
        // From here on DataBinPath and SentinelPath resolve inside installRoot.
        _root = installRoot;

        string configFolder = Path.Combine(installRoot, ConfigFolderName);
        string logsFolder = Path.Combine(installRoot, LogsFolderName);

        Directory.CreateDirectory(configFolder);
        // In the install folder Users get modify rights, unlike in staging. A failure here aborts
        // before any staged file moves; a failure on the logs folder below only warns.
        if (!ApplyProgramDataDirectoryAcl(configFolder, allowUsersWrite: true))
        {
            _log.Warn($"ACL hardening failed on '{configFolder}' — leaving the staged files in place and aborting so the next run can retry.");
            return MigrationResult.DeferredCopyFailed;
        }

        Directory.CreateDirectory(logsFolder);
        if (!ApplyProgramDataDirectoryAcl(logsFolder, allowUsersWrite: true))
        {
            _log.Warn($"ACL hardening failed on '{logsFolder}' — continuing, log files may not be writable by all processes.");
        }

        string stagedConfigFolder = Path.Combine(stagingRoot, ConfigFolderName);

        // Compound &= on bool does not short-circuit, so both moves are attempted even after one
        // fails. For example, logsRelocated false with both moves succeeding still leaves
        // stagedMoveOk false, and the staging folder is kept.
        bool stagedMoveOk = logsRelocated;
        stagedMoveOk &= PlaceStagedDataBin(Path.Combine(stagedConfigFolder, DataBinFileName));
        stagedMoveOk &= MoveStagedFile(Path.Combine(stagedConfigFolder, BackupFileName),
                                       Path.Combine(configFolder, BackupFileName));

        // Checked after the moves, so this warns only when neither the staged copy nor an earlier
        // file is in the install folder.
        if (!File.Exists(DataBinPath))
        {
            _log.Warn($"No data.bin found at '{DataBinPath}'. NPointManager will not start until data.bin is created. Use NPointConfigurationManager to create the initial configuration.");
        }

        // Written with a round-trip UTC timestamp whatever the move results were; from then on
        // IsAlreadyMigrated returns true and Run stops early.
        File.WriteAllText(SentinelPath, DateTime.UtcNow.ToString("O"));
        _log.Info($"Migration completed. Sentinel file written to '{SentinelPath}'.");

        // Cleanup is skipped entirely if any relocation reported failure, so a staged copy that
        // was refused stays where it is.
        if (stagedMoveOk)
        {
            CleanUpStaging(stagingRoot);
        }
        else
        {
            _log.Warn($"Not everything could be relocated — staging folder '{stagingRoot}' left in place so nothing is lost.");
        }

        return MigrationResult.CompletedFinalized;
    }

    public static string? ResolveInstalledRoot()
    {
        // Looks up the new product without the service path fallback, so only a registry
        // InstallLocation that exists as a folder counts; otherwise null. Trailing separators are
        // trimmed, so C:\Prog\N\ becomes C:\Prog\N.
        MsiInstallInfo? installInfo = FindMsiInstallation(ConfigurationManager.AppSettings["New MSI DisplayName"] ?? "Solneno NPoint", allowServicePathFallback: false);
        if (installInfo is null || string.IsNullOrWhiteSpace(installInfo.InstallLocation))
        {
            return null;
        }
        return installInfo.InstallLocation.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    // Per-file names, not wholesale: only the migration's own log files are moved.
    public static bool RelocateStagedLogs(string stagingRoot, string installRoot, System.Collections.Generic.List<string> messages)
    {
        // A missing staging logs folder counts as success. Only files matching
        // NPointMigration.log* are handled, including names with a suffix after .log; any other
        // file stays and keeps CleanUpStaging from removing the logs folder.
        string stagedLogs = Path.Combine(stagingRoot, LogsFolderName);
        if (!Directory.Exists(stagedLogs))
        {
            return true;
        }

        string installedLogs = Path.Combine(installRoot, LogsFolderName);
        bool ok = true;

        try
        {
            Directory.CreateDirectory(installedLogs);
            foreach (string file in Directory.GetFiles(stagedLogs, "NPointMigration.log*"))
            {
                string destination = Path.Combine(installedLogs, Path.GetFileName(file));
                try
                {
                    // When the install folder already has this log, the staged text is appended
                    // after its content and the staged file is deleted; otherwise the file is
                    // moved as is.
                    if (File.Exists(destination))
                    {
                        File.AppendAllText(destination, File.ReadAllText(file));
                        File.Delete(file);
                        messages.Add($"Appended staged log '{file}' to '{destination}'.");
                    }
                    else
                    {
                        File.Move(file, destination);
                        messages.Add($"Moved staged log '{file}' to '{destination}'.");
                    }
                }
                catch (Exception ex)
                {
                    // A failed file is recorded and the loop goes on with the next one, so one bad
                    // file does not stop the rest.
                    ok = false;
                    messages.Add($"Failed relocating staged log '{file}' to '{destination}': {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            // Reached when the install logs folder cannot be created or the staged folder cannot
            // be listed.
            ok = false;
            messages.Add($"Failed preparing log folder '{installedLogs}': {ex.Message}");
        }

        return ok;
    }

    private static bool IsAlreadyMigrated()
    {
        // Returns false when the new installation cannot be found, so a missing new install never
        // counts as migrated.
        string? installedRoot = ResolveInstalledRoot();
        if (installedRoot is null)
        {
            return false;
        }
        string sentinel = Path.Combine(installedRoot, SentinelFileName);
        if (!File.Exists(sentinel))
        {
            return false;
        }
        _log.Info($"Migration already completed (sentinel file found at '{sentinel}'). Skipping.");
        return true;
    }

    // A migrated data.bin wins: an existing one is moved aside.
    private static bool PlaceStagedDataBin(string stagedPath)
    {
        // A missing staged file counts as success. When the install folder has no data.bin, the
        // file is simply moved and no service is touched.
        if (!File.Exists(stagedPath))
        {
            return true;
        }

        if (!File.Exists(DataBinPath))
        {
            return MoveStagedFile(stagedPath, DataBinPath);
        }

        // The running manager may hold data.bin open — stop it before moving the file.
        // Only the manager service is stopped, never the legacy service.
        bool managerStopped = StopManagerService();

        // The suffix is the UTC time to the second as fourteen digits, so replacements made in
        // different seconds get distinct names; the earlier file is kept under that name, never
        // deleted.
        string preservedPath = DataBinPath + ".replaced-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        try
        {
            File.Move(DataBinPath, preservedPath);
            _log.Info($"Moved the existing '{DataBinPath}' aside to '{preservedPath}' so the migrated configuration can take its place.");
        }
        catch (Exception ex)
        {
            _log.Error($"Could not move '{DataBinPath}' aside. The staged copy at '{stagedPath}' was left in place.", ex);
            // The service is restarted only if this call stopped it, so a service that was already
            // stopped stays stopped.
            if (managerStopped)
            {
                StartManagerService();
            }
            return false;
        }

        // The destination was just moved aside, so MoveStagedFile does not hit its refusal to
        // overwrite.
        bool ok = MoveStagedFile(stagedPath, DataBinPath);
        if (!ok)
        {
            // Puts the previous data.bin back so the install folder is not left without one; if
            // that also fails, the file remains under its .replaced- name.
            try
            {
                File.Move(preservedPath, DataBinPath);
                _log.Info($"Restored '{DataBinPath}' after the staged copy could not be moved.");
            }
            catch (Exception ex)
            {
                _log.Error($"Could not restore '{DataBinPath}' from '{preservedPath}'.", ex);
            }
        }

        if (managerStopped)
        {
            StartManagerService();
        }

        return ok;
    }

    /// <summary>
    /// Returns true only when it found the service running and saw it reach Stopped. Not found,
    /// already stopped, or any exception including a wait timeout gives false, which tells
    /// PlaceStagedDataBin not to restart it.
    /// </summary>
    private static bool StopManagerService()
    {
        try
        {
            using ServiceController? controller = Array.Find(ServiceController.GetServices(),
                candidate => string.Equals(candidate.ServiceName, ManagerServiceName, StringComparison.OrdinalIgnoreCase));

            if (controller is null)
            {
                return false;
            }

            if (controller.Status == ServiceControllerStatus.Stopped)
            {
                return false;
            }

            _log.Info($"Stopping service '{ManagerServiceName}' before replacing data.bin...");
            controller.Stop();
            controller.WaitForStatus(ServiceControllerStatus.Stopped, ServiceWaitTimeout);
            _log.Info($"Service '{ManagerServiceName}' stopped.");
            return true;
        }
        catch (Exception ex)
        {
            _log.Warn($"Could not stop service '{ManagerServiceName}': {ex.Message}. Continuing.");
            return false;
        }
    }

    /// <summary>
    /// Errors are only logged and never change the caller's result.
    /// </summary>
    private static void StartManagerService()
    {
        try
        {
            using ServiceController? controller = Array.Find(ServiceController.GetServices(),
                candidate => string.Equals(candidate.ServiceName, ManagerServiceName, StringComparison.OrdinalIgnoreCase));

            if (controller is null)
            {
                return;
            }

            _log.Info($"Starting service '{ManagerServiceName}'...");
            controller.Start();
            controller.WaitForStatus(ServiceControllerStatus.Running, ServiceWaitTimeout);
            _log.Info($"Service '{ManagerServiceName}' started.");
        }
        catch (Exception ex)
        {
            _log.Warn($"Could not start service '{ManagerServiceName}': {ex.Message}. It will start on the next reboot.");
        }
    }

    /// <summary>
    /// A missing source counts as success since nothing needs moving. An existing destination is
    /// never overwritten: it returns false and the source stays in staging.
    /// </summary>
    private static bool MoveStagedFile(string sourcePath, string destinationPath)
    {
        if (!File.Exists(sourcePath))
        {
            return true;
        }
        if (File.Exists(destinationPath))
        {
            _log.Warn($"'{destinationPath}' already exists — the staged copy at '{sourcePath}' was left in place and nothing was overwritten.");
            return false;
        }
        try
        {
            File.Move(sourcePath, destinationPath);
            _log.Info($"Moved '{sourcePath}' to '{destinationPath}'.");
            return true;
        }
        catch (Exception ex)
        {
            _log.Error($"Failed moving '{sourcePath}' to '{destinationPath}'.", ex);
            return false;
        }
    }

    // Only removes folders that are now empty.
    private static void CleanUpStaging(string stagingRoot)
    {
        // Subfolders go first, because the staging root can only be empty once they are gone.
        TryDeleteEmptyDirectory(Path.Combine(stagingRoot, ConfigFolderName));
        TryDeleteEmptyDirectory(Path.Combine(stagingRoot, LogsFolderName));
        TryDeleteEmptyDirectory(stagingRoot);
    }

    /// <summary>
    /// Never throws; every outcome is only logged.
    /// </summary>
    private static void TryDeleteEmptyDirectory(string directory)
    {
        try
        {
            if (!Directory.Exists(directory))
            {
                return;
            }
            if (Directory.GetFileSystemEntries(directory).Length != 0)
            {
                _log.Info($"Staging folder '{directory}' is not empty — left in place.");
                return;
            }
            // The delete is not recursive; a file that appears between the check and the delete
            // makes it throw, and that is only logged.
            Directory.Delete(directory);
            _log.Info($"Removed empty staging folder '{directory}'.");
        }
        catch (Exception ex)
        {
            _log.Warn($"Could not remove staging folder '{directory}': {ex.Message}");
        }
    }

    /// <summary>
    /// Searches the main Uninstall key, then the Wow6432Node one; the first matching entry wins and
    /// later entries are never examined.
    /// </summary>
    private static MsiInstallInfo? FindMsiInstallation(string displayName, bool allowServicePathFallback = true)
    {
        MsiInstallInfo? result = SearchByDisplayName(Registry.LocalMachine,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", displayName, allowServicePathFallback);
        if (result is not null)
        {
            return result;
        }
        return SearchByDisplayName(Registry.LocalMachine,
            @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall", displayName, allowServicePathFallback);
    }

    /// <summary>
    /// A missing key gives null; a registry error during enumeration is logged and ends the search
    /// of this key with null.
    /// </summary>
    private static MsiInstallInfo? SearchByDisplayName(RegistryKey hive, string path, string displayName, bool allowServicePathFallback)
    {
        try
        {
            using RegistryKey? uninstallKey = hive.OpenSubKey(path);
            if (uninstallKey is null)
            {
                return null;
            }
            foreach (string sub in uninstallKey.GetSubKeyNames())
            {
                MsiInstallInfo? info = TryReadMsiInfoByDisplayName(uninstallKey, sub, displayName, allowServicePathFallback);
                if (info is not null)
                {
                    return info;
                }
            }
        }
        catch (Exception ex)
        {
            _log.Warn("Error searching registry under " + path + ": " + ex.Message);
        }
        return null;
    }

    private static MsiInstallInfo? TryReadMsiInfoByDisplayName(RegistryKey uninstallKey, string subKeyName, string displayName,
        bool allowServicePathFallback)
    {
        try
        {
            using RegistryKey? subKey = uninstallKey.OpenSubKey(subKeyName);
            if (subKey is null)
            {
                return null;
            }

            string? dispName = subKey.GetValue("DisplayName") as string;
            // Exact, case-insensitive match; an entry without a DisplayName never matches.
            if (!string.Equals(dispName, displayName, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // The product code is the subkey name, wrapped in braces if needed, so X becomes {X};
            // UninstallMsi checks the format before using it.
            string productCode = subKeyName;
            if (!productCode.StartsWith("{"))
            {
                productCode = "{" + productCode + "}";
            }

            string? installLocation = subKey.GetValue("InstallLocation") as string;

            // A recorded location that is missing or not an existing folder gives null when the
            // fallback is off. Otherwise the location is derived from OldServiceName's ImagePath,
            // and the entry is returned even if that yields an empty string.
            if (string.IsNullOrWhiteSpace(installLocation) || !Directory.Exists(installLocation))
            {
                if (!allowServicePathFallback)
                {
                    _log.Warn($"InstallLocation not available in registry for '{displayName}'.");
                    return null;
                }
                _log.Info($"InstallLocation not available in registry for '{displayName}'. Falling back to service ImagePath lookup.");
                installLocation = FindInstallRootNearExecutable(GetServiceImagePath(OldServiceName)) ?? string.Empty;
            }

            _log.Info($"Found MSI by DisplayName '{displayName}' in subkey '{subKeyName}'.");
            return new MsiInstallInfo(installLocation, productCode);
        }
        catch
        {
            // Any error reading this subkey gives null, so SearchByDisplayName moves on to the
            // next subkey.
            return null;
        }
    }

    /// <summary>
    /// ImagePath may carry arguments after the executable, so only the executable path is cut out.
    /// </summary>
    private static string? GetServiceImagePath(string serviceName)
    {
        try
        {
            using RegistryKey? serviceKey = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\" + serviceName);
            string? imagePath = (serviceKey?.GetValue("ImagePath") as string)?.Trim();
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                return null;
            }

            // A quoted path yields the text inside the first pair of quotes, so "C:\Svc\run.exe"
            // -x gives C:\Svc\run.exe; with no closing quote it returns null.
            if (imagePath.StartsWith("\""))
            {
                int closingQuote = imagePath.IndexOf('"', 1);
                return closingQuote > 0 ? imagePath.Substring(1, closingQuote - 1) : null;
            }
            // An unquoted path is cut just after the first .exe, matched case-insensitively, so
            // C:\Svc\run.exe -x gives C:\Svc\run.exe; without .exe the whole string is returned.
            int exeEnd = imagePath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return exeEnd > 0 ? imagePath.Substring(0, exeEnd + 4) : imagePath;
        }
        catch (Exception ex)
        {
            _log.Warn($"Could not read ImagePath for service '{serviceName}': {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Looks for NPointConfiguration\data.bin in the executable's folder and up to three parents.
    /// For C:\A\B\bin\run.exe it checks C:\A\B\bin, C:\A\B, C:\A and C:\, stopping early at the
    /// drive root when GetDirectoryName returns null.
    /// </summary>
    private static string? FindInstallRootNearExecutable(string? exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath))
        {
            return null;
        }

        string? directory = Path.GetDirectoryName(exePath);
        for (int i = 0; i < 4 && !string.IsNullOrEmpty(directory); directory = Path.GetDirectoryName(directory), i++)
        {
            if (File.Exists(Path.Combine(directory, ConfigFolderName, DataBinFileName)))
            {
                return directory;
            }
        }
        return null;
    }

    /// <summary>
    /// Copies rather than moves, so the old installation keeps its file until msiexec removes it.
    /// The nested NPointConfiguration layout is preferred over data.bin directly in the install
    /// folder.
    /// </summary>
    private static bool CopyDataBin(string installLocation)
    {
        string primarySource = Path.Combine(installLocation, ConfigFolderName, DataBinFileName);
        string sourceDataBinPath;
        if (File.Exists(primarySource))
        {
            sourceDataBinPath = primarySource;
        }
        else
        {
            sourceDataBinPath = Path.Combine(installLocation, DataBinFileName);
            _log.Info($"Primary source data.bin not found at '{primarySource}'. Trying flat legacy layout at '{sourceDataBinPath}'.");
        }
        // Returning true here lets an old installation without any data.bin still be uninstalled.
        if (!File.Exists(sourceDataBinPath))
        {
            _log.Info($"Source data.bin not found at '{sourceDataBinPath}'. Nothing to copy.");
            return true;
        }

        // Full paths are compared case-insensitively, so a file is never copied onto itself.
        if (string.Equals(Path.GetFullPath(sourceDataBinPath), Path.GetFullPath(DataBinPath), StringComparison.OrdinalIgnoreCase))
        {
            _log.Info($"data.bin is already in place at '{DataBinPath}'. Nothing to copy.");
            return true;
        }

        // An existing staged copy, such as one left by a Run that stopped at the uninstall, is
        // kept and not refreshed from the old installation.
        if (File.Exists(DataBinPath))
        {
            _log.Info($"Destination data.bin already exists at '{DataBinPath}'. Skipping copy.");
            return true;
        }

        string destinationDirectory = Path.GetDirectoryName(DataBinPath)!;
        try
        {
            Directory.CreateDirectory(destinationDirectory);
            // With overwrite off, a file that appears after the check makes the copy throw, and
            // the method returns false.
            File.Copy(sourceDataBinPath, DataBinPath, overwrite: false);
            _log.Info($"Copied data.bin from '{sourceDataBinPath}' to '{DataBinPath}'.");
            return true;
        }
        catch (Exception ex)
        {
            _log.Error($"Failed to copy data.bin from '{sourceDataBinPath}' to '{DataBinPath}'.", ex);
            return false;
        }
    }

    private static bool BackupDataBin()
    {
        // The backup sits beside the staged data.bin and replaces any earlier backup; with no
        // data.bin the method returns true without copying.
        string backupFile = Path.Combine(Path.GetDirectoryName(DataBinPath)!, BackupFileName);

        if (!File.Exists(DataBinPath))
        {
            _log.Info($"No data.bin to backup at '{DataBinPath}'.");
            return true;
        }

        try
        {
            File.Copy(DataBinPath, backupFile, overwrite: true);
            _log.Info($"Created backup of data.bin at '{backupFile}'.");
            return true;
        }
        catch (Exception ex)
        {
            _log.Error($"Failed to backup data.bin to '{backupFile}'.", ex);
            return false;
        }
    }

    /// <summary>
    /// Failures are only logged; Run has no result for them and goes on.
    /// </summary>
    private static void StopOldService()
    {
        try
        {
            using ServiceController? controller = Array.Find(ServiceController.GetServices(),
                service => string.Equals(service.ServiceName, OldServiceName, StringComparison.OrdinalIgnoreCase));

            if (controller is null)
            {
                _log.Info($"Service '{OldServiceName}' not found — nothing to stop.");
                return;
            }

            if (controller.Status == ServiceControllerStatus.Stopped)
            {
                _log.Info($"Service '{OldServiceName}' is already stopped.");
                return;
            }

            _log.Info($"Stopping service '{OldServiceName}'...");
            controller.Stop();
            controller.WaitForStatus(ServiceControllerStatus.Stopped, ServiceWaitTimeout);
            _log.Info($"Service '{OldServiceName}' stopped successfully.");
        }
        catch (Exception ex)
        {
            _log.Warn($"Could not stop service '{OldServiceName}': {ex.Message}. Continuing with migration.");
        }
    }

    /// <summary>
    /// Same steps as StopOldService, for LegacyServiceName.
    /// </summary>
    private static void StopLegacyService()
    {
        try
        {
            using ServiceController? controller = Array.Find(ServiceController.GetServices(),
                service => string.Equals(service.ServiceName, LegacyServiceName, StringComparison.OrdinalIgnoreCase));

            if (controller is null)
            {
                _log.Info($"Service '{LegacyServiceName}' not found — nothing to stop.");
                return;
            }

            if (controller.Status == ServiceControllerStatus.Stopped)
            {
                _log.Info($"Service '{LegacyServiceName}' is already stopped.");
                return;
            }

            _log.Info($"Stopping service '{LegacyServiceName}'...");
            controller.Stop();
            controller.WaitForStatus(ServiceControllerStatus.Stopped, ServiceWaitTimeout);
            _log.Info($"Service '{LegacyServiceName}' stopped successfully.");
        }
        catch (Exception ex)
        {
            _log.Warn($"Could not stop service '{LegacyServiceName}': {ex.Message}. Continuing with migration.");
        }
    }

    /// <summary>
    /// Returns true only when msiexec started, exited within the timeout and returned exit code 0.
    /// </summary>
    private static bool UninstallMsi(string productCode)
    {
        _log.Info($"Starting silent MSI uninstall for product code {productCode}...");
        // Format B is 32 hex digits with hyphens inside braces; anything else is refused before a
        // process starts, so only a braced GUID reaches the command line.
        if (!Guid.TryParseExact(productCode, "B", out _))
        {
            _log.Warn($"'{productCode}' is not a valid MSI product code. Uninstall skipped.");
            return false;
        }
        try
        {
            // /x uninstalls the product, /qn runs with no user interface and /norestart suppresses
            // a reboot.
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = "msiexec.exe",
                Arguments = $"/x {productCode} /qn /norestart",
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using Process? process = Process.Start(psi);
            if (process is null)
            {
                _log.Error("Failed to start msiexec process.");
                return false;
            }

            // On timeout this returns false without ending msiexec, which may still be running.
            if (!process.WaitForExit(UninstallTimeoutMilliseconds))
            {
                _log.Warn("msiexec did not exit within 5 minutes. The uninstall may still be running.");
                return false;
            }

            // Any nonzero exit code counts as failure.
            if (process.ExitCode != 0)
            {
                _log.Warn($"msiexec exited with non-zero code {process.ExitCode}.");
                return false;
            }

            _log.Info($"msiexec exited with code {process.ExitCode}.");
            return true;
        }
        catch (Exception ex)
        {
            _log.Error("Exception during MSI uninstall.", ex);
            return false;
        }
    }

    private static void CleanupOrphanedMsiRegistrations()
    {
        _log.Info("Checking for orphaned MSI registrations...");
        string displayName = ConfigurationManager.AppSettings["MSI DisplayName"] ?? "NPoint";
        var productCodes = new System.Collections.Generic.List<string>();

        FindAllMsiByDisplayName(Registry.LocalMachine,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", displayName, productCodes);
        FindAllMsiByDisplayName(Registry.LocalMachine,
            @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall", displayName, productCodes);

        if (productCodes.Count == 0)
        {
            _log.Info("No orphaned MSI registrations found.");
            return;
        }

        _log.Info($"Found {productCodes.Count} orphaned MSI registration(s). Attempting cleanup...");
        foreach (string productCode in productCodes)
        {
            _log.Info($"Uninstalling orphaned MSI with ProductCode: {productCode}");
            UninstallMsi(productCode);
        }
    }

    private static void FindAllMsiByDisplayName(RegistryKey hive, string path, string displayNameToFind, System.Collections.Generic.List<string> productCodes)
    {
        try
        {
            using RegistryKey? uninstallKey = hive.OpenSubKey(path);
            if (uninstallKey is null) return;

            foreach (string sub in uninstallKey.GetSubKeyNames())
            {
                try
                {
                    using RegistryKey? subKey = uninstallKey.OpenSubKey(sub);
                    if (subKey is null) continue;

                    string? dispName = subKey.GetValue("DisplayName") as string;
                    if (string.Equals(dispName, displayNameToFind, StringComparison.OrdinalIgnoreCase))
                    {
                        string productCode = sub;
                        if (!productCode.StartsWith("{")) productCode = "{" + productCode + "}";
                        if (!productCodes.Contains(productCode))
                        {
                            productCodes.Add(productCode);
                            _log.Info($"Found orphaned registration: {dispName} - ProductCode: {productCode}");
                        }
                    }
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            _log.Warn("Error searching registry under " + path + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Builds a new ACL in memory and applies it only at SetAccessControl, so an exception leaves
    /// the folder's existing ACL unchanged and returns false. Administrators and SYSTEM get full
    /// control; Users get read and execute, or modify when allowUsersWrite is set. All three rules
    /// are inherited by subfolders and files.
    /// </summary>
    private static bool ApplyProgramDataDirectoryAcl(string directory, bool allowUsersWrite)
    {
        try
        {
            DirectoryInfo info = new DirectoryInfo(directory);
            DirectorySecurity security = info.GetAccessControl();

            // Turns inheritance off and drops inherited entries without copying them, so only
            // explicit entries remain to be removed.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            // Removes every explicit entry, leaving an empty list before the three grants below.
            foreach (FileSystemAccessRule rule in security.GetAccessRules(includeExplicit: true, includeInherited: false, typeof(SecurityIdentifier)))
            {
                security.RemoveAccessRuleAll(rule);
            }

            var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

            security.AddAccessRule(new FileSystemAccessRule(
                administrators,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));

            security.AddAccessRule(new FileSystemAccessRule(
                system,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));

            // Modify already covers Write and ReadAndExecute, so the write case amounts to Modify,
            // which also allows delete.
            FileSystemRights usersRights = allowUsersWrite
                ? FileSystemRights.ReadAndExecute | FileSystemRights.Write | FileSystemRights.Modify
                : FileSystemRights.ReadAndExecute;

            security.AddAccessRule(new FileSystemAccessRule(
                users,
                usersRights,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));

            info.SetAccessControl(security);
            return true;
        }
        catch (Exception ex)
        {
            _log.Warn($"Failed to apply ACL to directory '{directory}': {ex.Message}");
            return false;
        }
    }
}
