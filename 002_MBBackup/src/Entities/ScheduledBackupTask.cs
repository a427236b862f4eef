/*
 * Registers the backup as a scheduled server task that runs daily at ten minutes past midnight and
 * hands the work to ServerEntryPoint.ExecuteBackup with the current plugin configuration. While no
 * backup directory is set, the task is hidden and disabled, and Execute also returns at once.
 */
using MediaBrowser.Model.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MBBackup.Entities
{
    class ScheduledBackupTask : IConfigurableScheduledTask
    {
        /// <summary>
        /// If Plugin.Instance is null, the whole chain yields null, so the task counts as hidden.
        /// </summary>
        public bool IsHidden => string.IsNullOrEmpty(Plugin.Instance?.Configuration.BackupDirectory);

        public bool IsEnabled => !IsHidden;

        public bool IsLogged => true;

        public Task Execute(CancellationToken cancellationToken, IProgress<double> progress)
        {
            if (string.IsNullOrEmpty(Plugin.Instance.Configuration.BackupDirectory))
            {
                return Task.CompletedTask;
            }

            // Progress and cancellation are passed through unchanged, so ExecuteBackup alone
            // reports progress and honours stops.
            return ServerEntryPoint.Instance.ExecuteBackup(Plugin.Instance.Configuration, cancellationToken, progress);
        }

        public string Key => "EmbyServerBackup";

        public IEnumerable<TaskTriggerInfo> GetDefaultTriggers()
        {
            return new[]{

                new TaskTriggerInfo
                {
                    Type = TaskTriggerInfo.TriggerDaily,
                    TimeOfDayTicks = TimeSpan.FromMinutes(10).Ticks
                }
            };
        }

        public string Name => "Emby Server Backup";

        public string Description => "Scheduled backup from Emby Backup";

        public string Category => "Application";
    }
}
