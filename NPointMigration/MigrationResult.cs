/*
 * Defines MigrationResult, the outcomes that the engine returns; Program maps each value to log
 * entries and an exit code.
 */
using System.ServiceProcess;
using System.Security.Principal;
using log4net;
using log4net.Config;
using Solneno.NPoint.Configuration;
using Microsoft.Win32;

enum MigrationResult {
    CompletedAlreadyDone = 0,
    CompletedNoMsiFound = 1,
    CompletedMigrated = 2,
    CompletedFinalized = 3,
    DeferredCopyFailed = 4,
    DeferredUninstallFailed = 5,
    AbortedInvalidConfig = 6
}
