/*
 * Uploads one rule's trigger details by serializing a RuleTriggerDetails object to JSON and
 * posting it to Resources.RuleTriggerPath through the base class. The result works the same way as
 * the problem upload. It returns false when the REST call fails and throws AbortWorkUnitException
 * when the call succeeds with an empty body. Otherwise it returns true after an optional callback
 * gets the payload, the token and the response text. Errors in that callback are logged and do not
 * change the result.
 */
using Torritix.Client.Framework.Common;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Common.Exceptions;
using Torritix.Remediation.Agent.Common.Interfaces;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;
using Torritix.Remediation.Agent.Common.Utilities;
using System;
using System.Threading;
using RestSharp;
using Torritix.Client.Framework.Helper;
using Torritix.Remediation.Agent.Common;
using Newtonsoft.Json;

namespace Torritix.Remediation.Agent.Plugin.ProblemIdentification
{
	/// <summary>
	/// Sends a POST request to REST server to create rule trigger detail
	/// </summary>
	public sealed class RuleDetailsUploadWorkUnit : BaseRestWorkUnit, IWorkUnit
	{
		#region Internal Variables

		/// <summary>
		/// Set once in the constructor; the JSON body is rebuilt from it on every call.
		/// </summary>
		readonly RuleTriggerDetails RequestPayload;
		/// <summary>
		/// Optional; when null, a successful upload returns true without calling anything.
		/// </summary>
		readonly PostProcessRuleDetailsUploadDelegate PerformRuleDetailsUploadPostProcessing;

		#endregion

		#region Constructors

		public RuleDetailsUploadWorkUnit(ILog log, IRemediationRestAdapter restAdapter, CancellationToken cancelProcessingToken, PostProcessRuleDetailsUploadDelegate processingDelegate, RuleTriggerDetails requestPayload)
			: base("RuleDetailsUploadWorkUnit", log, restAdapter, cancelProcessingToken)
		{
			// Rejects a null payload at construction, so RequestPayload.RuleId can be read safely
			// in the log lines.
			ValidationUtils.ThrowIfArgumentNull(requestPayload, nameof(requestPayload), null);

			this.PerformRuleDetailsUploadPostProcessing = processingDelegate;
			this.RequestPayload = requestPayload;

		}

		#endregion

		#region BaseWorkUnit Methods

		public bool PerformProcessing()
		{
			const string methodName = nameof(PerformProcessing);
			Log.Debug($"[{InstanceName}] {methodName} - Begin");

			bool processingResult = false;

			var requestBody= JsonConvert.SerializeObject(RequestPayload);
			Tuple<bool, IRestResponse> processingResponse = PerformRestProcessing(Resources.RuleTriggerPath, Method.POST, null, requestBody);
			// Content is checked only when the base class reports success, because the response is
			// not relied on otherwise.
			if (processingResponse.Item1)
			{
				if (!string.IsNullOrEmpty(processingResponse.Item2.Content))
				{
					Log.Debug($"[{InstanceName}] {methodName} - Successfully uploaded details for rule {this.RequestPayload.RuleId}");
					if (PerformRuleDetailsUploadPostProcessing != null)
					{
						try
						{
							Log.Debug($"[{InstanceName}] {methodName} - Calling into post-processing...");
							// Runs synchronously on the processing thread with the same
							// cancellation token the work unit was created with.
							PerformRuleDetailsUploadPostProcessing(this.RequestPayload, CancelProcessingToken, processingResponse.Item2.Content);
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
					// An empty body is treated as a broken exchange that aborts the work unit, not
					// as a retryable false result.
					throw new AbortWorkUnitException("REST response content was empty or invalid");
				}
			}
			else
			{
				Log.Error($"[{InstanceName}] {methodName} - Unable to upload details to server for rule {this.RequestPayload.RuleId}");
			}

			Log.Debug($"[{InstanceName}] {methodName} - End");
			return processingResult;
		}

		#endregion

		#region Delegates

		public delegate void PostProcessRuleDetailsUploadDelegate(RuleTriggerDetails requestPayload, CancellationToken cancellationToken, string responseContent);

		#endregion
	}
}
