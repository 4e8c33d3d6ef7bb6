/*
 * Creates a problem on the server by serializing a CreateProblemRequest to JSON and posting it
 * through the base class's REST processing. A failed REST call returns false. A successful call
 * with an empty body throws AbortWorkUnitException. Any other successful call returns true, after
 * first passing the original payload, the cancellation token and the raw response body to the
 * optional post-processing delegate. Exceptions from that delegate are logged and swallowed, so
 * they never turn a successful upload into a failure.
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
	/// Sends a POST request to REST server to create a problem
	/// </summary>
	public sealed class ProblemUploadWorkUnit : BaseRestWorkUnit, IWorkUnit
	{
		#region Internal Variables

		/// <summary>
		/// Fixed at construction and serialized again on each PerformProcessing call.
		/// </summary>
		readonly CreateProblemRequest RequestPayload;
		/// <summary>
		/// May be null; a null delegate simply skips post-processing.
		/// </summary>
		readonly PostProcessProblemUploadDelegate PerformProblemUploadPostProcessing;

		#endregion

		#region Constructors

		public ProblemUploadWorkUnit(ILog log, IRemediationRestAdapter restAdapter, CancellationToken cancelProcessingToken, PostProcessProblemUploadDelegate processingDelegate, CreateProblemRequest requestPayload)
			: base("ProblemUploadWorkUnit", log, restAdapter, cancelProcessingToken)
		{
			// Only the payload is checked; the delegate is allowed to be null.
			ValidationUtils.ThrowIfArgumentNull(requestPayload, nameof(requestPayload), null);

			this.PerformProblemUploadPostProcessing = processingDelegate;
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
			// Item1 is the base class's success flag, and Item2.Content is read only when that
			// flag is true.
			Tuple<bool, IRestResponse> processingResponse = PerformRestProcessing(Resources.CreateProblemPath, Method.POST, null, requestBody);
			if (processingResponse.Item1)
			{
				if (!string.IsNullOrEmpty(processingResponse.Item2.Content))
				{
					Log.Debug($"[{InstanceName}] {methodName} - Successfully created problem for rule {this.RequestPayload.RuleId}");
					if (PerformProblemUploadPostProcessing != null)
					{
						try
						{
							Log.Debug($"[{InstanceName}] {methodName} - Calling into post-processing...");
							// The response body is passed as raw text; parsing it is left to the
							// delegate.
							PerformProblemUploadPostProcessing(this.RequestPayload, CancelProcessingToken, processingResponse.Item2.Content);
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
					// Throwing instead of returning false lets the caller tell an empty server
					// reply apart from a failed request.
					throw new AbortWorkUnitException("REST response content was empty or invalid");
				}
			}
			else
			{
				Log.Error($"[{InstanceName}] {methodName} - Unable to create problem on server for rule {this.RequestPayload.RuleId}");
			}

			Log.Debug($"[{InstanceName}] {methodName} - End");
			return processingResult;
		}

		#endregion

		#region Delegates

		public delegate void PostProcessProblemUploadDelegate(CreateProblemRequest requestPayload, CancellationToken cancellationToken, string responseContent);

		#endregion
	}
}
