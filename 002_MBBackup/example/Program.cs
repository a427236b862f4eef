// The server's part for the MBBackup plug-in: it creates the plug-in, its entry point, its
// scheduled task and its API service with the stand-in services for a server folder, and runs one
// job. Usage: SERVERFOLDER BACKUPFOLDER backup | info | restore [NAME] [--no-server-id] |
// restore-data SOURCE=TARGET...
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MBBackup;
using MBBackup.Api;
using MediaBrowser.Model.Tasks;
using StandIn;

class Program
{
    static async Task Main(string[] args)
    {
        // The server folder, the backup folder and the job name are all required.
        if (args.Length < 3)
        {
            Console.WriteLine("Usage: SERVERFOLDER BACKUPFOLDER backup | info | restore [NAME] [--no-server-id] | restore-data SOURCE=TARGET...");
            return;
        }

        var paths = new ServerApplicationPaths(args[0]);
        var logger = new ConsoleLogger();
        var xml = new XmlSerializer();
        var host = new ServerApplicationHost(paths);
        var users = new UserStore(paths);
        // The message prints when the host goes down, as a restore may restart or shut it down.
        host.Disposed += (s, e) => Console.WriteLine("Server shut down");

        // BackupDirectory is changed only in the in-memory configuration; because
        // UpdateConfiguration is not called, it is not written to the XML file.
        var plugin = new Plugin(paths, xml);
        plugin.Configuration.BackupDirectory = args[1];
        new ServerEntryPoint(new TaskManager(), new SecurityManager(), new LibraryManager(), users, users, new FileSystem(), paths, logger,
            new JsonSerializer(), host, xml, new ServerConfigurationManager(), new NotificationManager(logger), new LocalizationManager()).Run();
        var api = new BackupApi();

        try
        {
            switch (args[2])
            {
                // Single requires exactly one IScheduledTask type in the assembly; with none or
                // several it throws, and the catch prints the message.
                case "backup":
                    // The task scheduler finds the plug-in's tasks among its assembly's types.
                    var task = (IConfigurableScheduledTask)Activator.CreateInstance(typeof(Plugin).Assembly.GetTypes().Single(t => typeof(IScheduledTask).IsAssignableFrom(t)));
                    Console.WriteLine("Task {0}: hidden {1}, enabled {2}", task.Name, task.IsHidden, task.IsEnabled);
                    await task.Execute(CancellationToken.None, new Progress<double>());
                    Console.WriteLine("Backup done");
                    break;
                case "info":
                    Console.WriteLine(new JsonSerializer().SerializeToString(api.Get(new GetBackupInfo())));
                    break;
                case "restore":
                    // UseFiles is the first argument after the job that doesn't start with "--",
                    // or null. For example, "restore nightly --no-server-id" gives UseFiles
                    // "nightly" and RestoreServerId false.
                    await api.Post(new RestoreFromBackup
                    {
                        UseFiles = args.Skip(3).FirstOrDefault(a => !a.StartsWith("--")),
                        RestoreServerId = !args.Contains("--no-server-id")
                    });
                    break;
                case "restore-data":
                    // Each SOURCE=TARGET is split at '=', so "a=b" maps source user "a" to target
                    // "b". An argument without '=' leaves no p[1], and the resulting exception is
                    // printed by the catch.
                    api.Post(new RestoreDataFromBackup
                    {
                        Users = args.Skip(3).Select(a => a.Split('=')).Select(p => new UserRestoreInfo { SourceUserId = p[0], TargetUserId = p[1] }).ToArray()
                    });
                    Console.WriteLine("User data restored");
                    break;
                default:
                    Console.WriteLine("Unknown job {0}", args[2]);
                    break;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("{0}: {1}", args[2], ex.Message);
        }
    }
}
