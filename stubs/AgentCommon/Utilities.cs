// Replaces the agent framework's Torritix.Remediation.Agent.Common.Utilities: the work unit queue,
// the JSON schema validator (over NJsonSchema) and the base of the REST work units.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NJsonSchema;
using RestSharp;
using Torritix.Client.Framework.Common;
using Torritix.Remediation.Agent.Common.Exceptions;
using Torritix.Remediation.Agent.Common.Interfaces;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;

namespace Torritix.Remediation.Agent.Common.Utilities
{
    /// <summary>
    /// Runs queued work units one after another, in order, on a background thread.
    /// </summary>
    public class WorkUnitProcessor : IWorkUnitProcessor
    {
        private readonly BlockingCollection<IWorkUnit> _queue = new BlockingCollection<IWorkUnit>();
        private readonly ILog _log;
        private readonly string _name;
        private readonly int _delayBetweenWorkUnitsMs;

        /// <summary>
        /// Starts a processor named <paramref name="name"/> that waits
        /// <paramref name="delayBetweenWorkUnitsMs"/> milliseconds after each work unit.
        /// </summary>
        public WorkUnitProcessor(ILog log, string name, int delayBetweenWorkUnitsMs)
        {
            _log = log;
            _name = name;
            _delayBetweenWorkUnitsMs = delayBetweenWorkUnitsMs;
            new Thread(ProcessQueue) { IsBackground = true, Name = name }.Start();
        }

        /// <inheritdoc />
        public void AddWorkUnitToQueue(IWorkUnit workUnit) => _queue.Add(workUnit);

        /// <inheritdoc />
        public void ClearQueue()
        {
            while (_queue.TryTake(out _))
            {
            }
        }

        private void ProcessQueue()
        {
            foreach (var workUnit in _queue.GetConsumingEnumerable())
            {
                try
                {
                    if (!workUnit.PerformProcessing())
                    {
                        _log.Warning($"[{_name}] {nameof(ProcessQueue)} - {workUnit.GetType().Name} failed");
                    }
                }
                catch (AbortWorkUnitException e)
                {
                    _log.Error($"[{_name}] {nameof(ProcessQueue)} - {workUnit.GetType().Name} aborted: {e.Message}");
                }
                catch (Exception e)
                {
                    _log.Error($"[{_name}] {nameof(ProcessQueue)} - {workUnit.GetType().Name} threw: {e.Message}");
                    _log.Trace(e, null);
                }

                Thread.Sleep(_delayBetweenWorkUnitsMs);
            }
        }
    }

    /// <summary>
    /// Validates JSON against the schemas that plugins ship in the <c>Schemas</c> folder beside the
    /// program, as <c>&lt;name&gt;_&lt;version&gt;.json</c>.
    /// </summary>
    public class JSONSchemaValidator : IJSONSchemaValidator
    {
        /// <inheritdoc />
        public void ReadJsonSchema(string schemaName, string version, out JsonSchema jsonSchema)
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Schemas", $"{schemaName}_{version}.json");
            jsonSchema = JsonSchema.FromJsonAsync(File.ReadAllText(path)).GetAwaiter().GetResult();
        }

        /// <inheritdoc />
        public bool ValidateSchema(string json, JsonSchema jsonSchema, ILog log)
        {
            var errors = jsonSchema.Validate(json);
            foreach (var error in errors)
            {
                log.Error($"{nameof(ValidateSchema)} - {error}");
            }

            return errors.Count == 0;
        }
    }

    /// <summary>
    /// Base of the work units that call the server through the REST adapter.
    /// </summary>
    public abstract class BaseRestWorkUnit
    {
        private readonly IRemediationRestAdapter _restAdapter;

        /// <summary>
        /// A work unit named <paramref name="instanceName"/> that calls through
        /// <paramref name="restAdapter"/> until <paramref name="cancelProcessingToken"/> is canceled.
        /// </summary>
        protected BaseRestWorkUnit(string instanceName, ILog log, IRemediationRestAdapter restAdapter, CancellationToken cancelProcessingToken)
        {
            InstanceName = instanceName;
            Log = log;
            _restAdapter = restAdapter;
            CancelProcessingToken = cancelProcessingToken;
        }

        /// <summary>The work unit's name, for the log.</summary>
        protected string InstanceName { get; }

        /// <summary>The log.</summary>
        protected ILog Log { get; }

        /// <summary>Cancels the work unit's call.</summary>
        protected CancellationToken CancelProcessingToken { get; }

        /// <summary>
        /// Calls the server; the first item is true only for a successful status.
        /// </summary>
        protected Tuple<bool, IRestResponse> PerformRestProcessing(string path, Method method, List<Tuple<string, string>> query, string body = null)
        {
            var response = _restAdapter.Execute(path, method, query, body, CancelProcessingToken);
            if (!response.IsSuccessful)
            {
                Log.Error($"[{InstanceName}] {nameof(PerformRestProcessing)} - {method} {path} failed: {(int)response.StatusCode} {response.ErrorMessage}");
            }

            return Tuple.Create(response.IsSuccessful, response);
        }
    }
}
