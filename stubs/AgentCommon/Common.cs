// Replaces the agent framework's Torritix.Remediation.Agent.Common types that the plugin calls:
// shared resources, the machine's asset tag store, database backup and recovery, the timer factory
// and the random number source.
using System;
using System.IO;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Remediation.SQLiteWrapper.Interfaces;

namespace Torritix.Remediation.Agent.Common
{
    /// <summary>
    /// Resources shared by the agent's plugins.
    /// </summary>
    public static class Resources
    {
        /// <summary>The PowerShell script file extension, without a leading dot.</summary>
        public const string PowerShellExtension = "ps1";
    }

    /// <summary>
    /// Reads the machine's identity.
    /// </summary>
    public interface IDcfStore
    {
        /// <summary>The machine's asset tag.</summary>
        string GetServiceTag(IAgent agent, ILog log);
    }

    /// <summary>
    /// Reads the machine's identity; the machine name stands in for the hardware asset tag.
    /// </summary>
    public class DcfStore : IDcfStore
    {
        /// <inheritdoc />
        public string GetServiceTag(IAgent agent, ILog log) => Environment.MachineName;
    }

    /// <summary>
    /// Backs up a plugin's database and restores it from the backup.
    /// </summary>
    public interface IBackupAndRecovery
    {
        /// <summary>Backs the database up now and then at every backup interval.</summary>
        void InitBackup();

        /// <summary>Puts a sound backup in the database's place; false when there is none.</summary>
        bool RecoverDatabase();
    }

    /// <summary>
    /// Keeps a copy of a sound database file beside it, named <c>&lt;name&gt;_backup.sqlite</c>.
    /// </summary>
    public class BackupAndRecovery : IBackupAndRecovery
    {
        private static readonly TimeSpan BackupInterval = TimeSpan.FromHours(1);
        private readonly string _folder;
        private readonly string _databaseName;
        private readonly string _ownerName;
        private readonly ILog _log;
        private readonly ISQLiteDbMgrFactory _dbMgrFactory;
        private readonly SystemThreadingTimerFactory _timerFactory;
        private Timer _backupTimer;

        /// <summary>
        /// Backs up the database <paramref name="databaseName"/> in <paramref name="folder"/>.
        /// </summary>
        public BackupAndRecovery(string folder, string databaseName, string ownerName, ILog log, ISQLiteDbMgrFactory dbMgrFactory, SystemThreadingTimerFactory timerFactory)
        {
            _folder = folder;
            _databaseName = databaseName;
            _ownerName = ownerName;
            _log = log;
            _dbMgrFactory = dbMgrFactory;
            _timerFactory = timerFactory;
        }

        private string BackupName => _databaseName + "_backup";

        /// <inheritdoc />
        public void InitBackup()
        {
            Backup(null);
            _backupTimer?.Dispose();
            _backupTimer = _timerFactory.Create(Backup, BackupInterval, BackupInterval);
        }

        /// <inheritdoc />
        public bool RecoverDatabase()
        {
            if (!File.Exists(FilePath(BackupName)) || !IsSound(BackupName))
            {
                _log.Info($"{_ownerName} {nameof(RecoverDatabase)} - no sound backup of {_databaseName}");
                return false;
            }

            File.Copy(FilePath(BackupName), FilePath(_databaseName), true);
            _log.Info($"{_ownerName} {nameof(RecoverDatabase)} - {_databaseName} restored from its backup");
            return true;
        }

        private void Backup(object state)
        {
            try
            {
                if (File.Exists(FilePath(_databaseName)) && IsSound(_databaseName))
                {
                    File.Copy(FilePath(_databaseName), FilePath(BackupName), true);
                    _log.Trace($"{_ownerName} {nameof(Backup)} - {_databaseName} backed up");
                }
                else
                {
                    _log.Warning($"{_ownerName} {nameof(Backup)} - {_databaseName} is missing or corrupt and was not backed up");
                }
            }
            catch (Exception e)
            {
                _log.Error($"{_ownerName} {nameof(Backup)} - {e.Message}");
            }
        }

        private bool IsSound(string name)
        {
            var dbMgr = _dbMgrFactory.CreateInstance(_folder, name);
            try
            {
                return dbMgr.IntegrityCheck();
            }
            finally
            {
                dbMgr.CloseDb();
            }
        }

        private string FilePath(string name) => Path.Combine(_folder, name + ".sqlite");
    }

    /// <summary>
    /// Makes <see cref="Timer"/>s.
    /// </summary>
    public class SystemThreadingTimerFactory
    {
        /// <summary>
        /// A timer that calls <paramref name="callback"/> after <paramref name="dueTime"/> and then
        /// every <paramref name="period"/>.
        /// </summary>
        public Timer Create(TimerCallback callback, TimeSpan dueTime, TimeSpan period) => new Timer(callback, null, dueTime, period);
    }

    /// <summary>
    /// Random numbers.
    /// </summary>
    public static class RandomNumGenerator
    {
        /// <summary>
        /// A random whole number from 0 to <paramref name="max"/>, both included.
        /// </summary>
        public static int GetRandomNumber(int max) => Random.Shared.Next(max + 1);
    }
}
