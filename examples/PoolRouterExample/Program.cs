/*
 * Parses a framework or host command line, routes the release payload through InstancePoolRouter
 * and writes the ledger for the placements it returns. The program exits with 0 on success, 1 when
 * a framework layout is refused and 2 when neither argument shape matches.
 */
using Lorsalin.Common.InstanceLayout;

// Routes a release payload into an instance's pools (framework) or host directory (host) and
// writes the pool ledger, with the router's log lines on standard output.
const string Usage =
    "usage: framework <releaseUnpackDir> <frameworkDir> <dllsRoot> <nugetsRoot> <release> <ledgerDir> [<sharedPoolBackupDir>]\n" +
    "       host <releaseUnpackDir> <hostDir> <category> <release> <ledgerDir> [<backupDir>] [--purge]";

Action<string> log = Console.WriteLine;
if (args.Length >= 7 && args.Length <= 8 && args[0] == "framework")
{
    var binariesDir = InstancePoolRouter.ResolveBinariesDir(args[1]);
    try
    {
        var placements = InstancePoolRouter.RouteFrameworkPayload(
            binariesDir, args[2], args[3], args[4], args[5], log, args.Length == 8 ? args[7] : null);
        InstancePoolRouter.WriteLedger(args[6], placements, log);
    }
    catch (PoolLayoutException ex)
    {
        Console.WriteLine(ex.Message);
        return 1;
    }
    return 0;
}

var purge = args.Contains("--purge");
// --purge may stand anywhere and is stripped here so the positional host arguments keep fixed
// indices; for example, "host a b c d e --purge" leaves six host arguments.
var hostArgs = args.Where(a => a != "--purge").ToArray();
if (hostArgs.Length >= 6 && hostArgs.Length <= 7 && hostArgs[0] == "host")
{
    var binariesDir = InstancePoolRouter.ResolveBinariesDir(hostArgs[1]);
    var placements = InstancePoolRouter.DeployHostDir(
        binariesDir, hostArgs[2], hostArgs.Length == 7 ? hostArgs[6] : null, hostArgs[3], hostArgs[4], log, purge);
    InstancePoolRouter.WriteLedger(hostArgs[5], placements, log);
    return 0;
}

Console.Error.WriteLine(Usage);
return 2;
