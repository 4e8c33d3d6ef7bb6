/*
 * Downloads a script file by sending a GET to Resources.FileDownloadPath, with the file ID as the
 * single query parameter. The constructor requires a job context and non-empty rule ID, file ID
 * and file type. Those values are passed through unchanged to the optional post-processing
 * delegate. That delegate receives the whole IRestResponse rather than just its text, so it can
 * use more than the body. Results match the upload work units: false on a failed request,
 * AbortWorkUnitException on an empty body, and true otherwise, even if post-processing throws.
 */
using Torritix.Client.Framework.Common;
using Torritix.Remediation.Agent.Common.Exceptions;
using Torritix.Remediation.Agent.Common.Interfaces;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;
using Torritix.Remediation.Agent.Common.Utilities;
using Quartz;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Threading;
using Torritix.Client.Framework.Helper;
using Torritix.Remediation.Agent.Common;

namespace Torritix.Remediation.Agent.Plugin.ProblemIdentification
{
	/// <summary>
	/// Sends a GET request to REST server to retrieve scripts
	/// </summary>
	public sealed class ScriptDownloadWorkUnit : BaseRestWorkUnit, IWorkUnit
	{
		#region Internal Variables

		/// <summary>
		/// Carried only so it can be handed to the post-processing delegate; this class does not
		/// read it.
		/// </summary>
		readonly IJobExecutionContext JobExecutionContext;
		readonly string RuleId;
		readonly string FileId;
		readonly string FileType;
		readonly PostProcessScriptDownloadDelegate PerformScriptDownloadPostProcessing;

		#endregion

		#region Constructors

		public ScriptDownloadWorkUnit(ILog log, IRemediationRestAdapter restAdapter, CancellationToken cancelProcessingToken, PostProcessScriptDownloadDelegate processingDelegate, IJobExecutionContext jobExecutionContext, string ruleId, string fileId, string fileType)
			: base("ScriptDownloadWorkUnit", log, restAdapter, cancelProcessingToken)
		{
			ValidationUtils.ThrowIfArgumentNull(jobExecutionContext, nameof(jobExecutionContext), null);
			// Empty strings are rejected as well as null, because each ID is used as a query value
			// or a log value.
			ValidationUtils.ThrowIfNullOrEmptyString(ruleId, nameof(ruleId), null);
			ValidationUtils.ThrowIfNullOrEmptyString(fileId, nameof(fileId), null);
			ValidationUtils.ThrowIfNullOrEmptyString(fileType, nameof(fileType), null);

			this.PerformScriptDownloadPostProcessing = processingDelegate;
			this.JobExecutionContext = jobExecutionContext;
			this.RuleId = ruleId;
			this.FileId = fileId;
			this.FileType = fileType;
		}

		#endregion

		#region BaseWorkUnit Methods

		public bool PerformProcessing()
		{
			const string methodName = nameof(PerformProcessing);
			Log.Debug($"[{InstanceName}] {methodName} - Begin");

			bool processingResult = false;
			// The query holds one name/value pair, for example ("Id", "42") when FileId is "42";
			// the base class attaches it to the request.
			List<Tuple<string, string>> scriptQuery = new List<Tuple<string, string>>()
			{
				new Tuple<string, string>("Id", FileId)
			};

			// No request body is passed, unlike the upload work units.
			Tuple<bool, IRestResponse> processingResponse = PerformRestProcessing(Resources.FileDownloadPath, Method.GET, scriptQuery);
			if (processingResponse.Item1)
			{
				// The delegate gets the full response, but a reply whose Content is empty still
				// aborts before the delegate runs.
				if (!string.IsNullOrEmpty(processingResponse.Item2.Content))
				{
					Log.Debug($"[{InstanceName}] {methodName} - Successfully downloaded script for rule ID {RuleId} file ID {FileId}");
					if (PerformScriptDownloadPostProcessing != null)
					{
						try
						{
							Log.Debug($"[{InstanceName}] {methodName} - Calling into post-processing...");
							// The rule, file and type values reach the delegate exactly as they
							// were validated in the constructor.
							PerformScriptDownloadPostProcessing(JobExecutionContext, RuleId, FileId, FileType, CancelProcessingToken, processingResponse.Item2);
							Log.Debug($"[{InstanceName}] {methodName} - Post-processing succeeded...");
						}
						catch (System.Exception e)
						{
							Log.Error($"[{InstanceName}] {methodName} - {e.Message}");
							Log.Trace(e.ToString());
						}
					}

					processingResult = true;
				}
				else
				{
					Log.Error($"[{InstanceName}] {methodName} returned empty response.");
					// Aborting here stops the delegate from ever receiving a response with an
					// empty body.
					throw new AbortWorkUnitException("REST response content was empty or invalid");
				}
			}
			else
			{
				Log.Error($"[{InstanceName}] {methodName} - Unable to download script from server for rule {RuleId}");
			}

			Log.Debug($"[{InstanceName}] {methodName} - End");
			return processingResult;
		}

		#endregion

		#region Delegates

		/// <summary>
		/// The delegate receives the job context and IRestResponse so the handler can act on the
		/// running job and on the full HTTP response.
		/// </summary>
		public delegate void PostProcessScriptDownloadDelegate(IJobExecutionContext jobExecutionContext, string ruleId, string fileId, string fileType, CancellationToken cancellationToken, IRestResponse restResponse);

		#endregion
	}
}
