/*
 * Abstract base for the plugin's Quartz jobs, whose derived classes supply Execute. Each job
 * instance gets its own file utility and DCF store. The logger, agent, script folder path, cache
 * database manager, the three work-unit processors, the lock object and the REST adapter are
 * static, so one set is shared by every job of every derived type. None of the static members is
 * initialized here; they start null until code outside this class assigns them.
 */
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Remediation.Agent.Common.Exceptions;
using Torritix.Remediation.Agent.Common.Interfaces;
using Quartz;

using Torritix.Remediation.Agent.Common.Utilities;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.SQLiteWrapper;
using Torritix.Remediation.SQLiteWrapper.Interfaces;
using Torritix.Remediation.Agent.Common;
using static Torritix.Remediation.Agent.Plugin.ProblemIdentification.ScriptDownloadWorkUnit;
using Torritix.Remediation.Agent.Plugin.ProblemIdentification.RestDataModel;
using Torritix.Remediation.Agent.Common.RestProvider;
using Torritix.Client.Framework.Common.FileSystem;

namespace Torritix.Remediation.Agent.Plugin.ProblemIdentification.Jobs
{
    //<summary>
    //A base job.
    //</summary>
    public abstract class BaseJob : IJob
    {
        /// <summary>
        /// Created per job instance and not readonly, so a derived job can replace it.
        /// </summary>
        protected IFileUtility FileUtility = new FileUtility();
        protected readonly IDcfStore _dcfStore = new DcfStore();

        public static ILog Log;
        public static IAgent _agent;
        public static string PowerShellFolderPath;
        public static ISQLiteDbMgr _problemIdentificationCacheDbMgr;
        public static IWorkUnitProcessor _problemCreationProcessor;
        public static IWorkUnitProcessor _ruleDetailsUploadProcessor;
        public static IWorkUnitProcessor _scriptDownloadProcessor;
        /// <summary>
        /// Typed as object so it can be a lock target; locking on it while it is still null throws
        /// ArgumentNullException.
        /// </summary>
        public static object _syncDBOperations;
        public static IRemediationRestAdapter _restAdapter;

        public abstract Task Execute(IJobExecutionContext context);

        /// <summary>
        /// Default script file type, written without a leading dot.
        /// </summary>
        public const string DefaultFileType = "ps1";
    }
}
