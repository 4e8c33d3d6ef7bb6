// Replaces the agent framework's Torritix.Remediation.Agent.Common exception, directory wrapper and
// REST adapter (over RestSharp), in their namespaces.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using RestSharp;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;

namespace Torritix.Remediation.Agent.Common.Exceptions
{
    /// <summary>
    /// Ends a work unit that cannot go on.
    /// </summary>
    public class AbortWorkUnitException : Exception
    {
        /// <summary>
        /// Ends a work unit for the given reason.
        /// </summary>
        public AbortWorkUnitException(string message) : base(message)
        {
        }
    }
}

namespace Torritix.Remediation.Agent.Common.MicrosoftWrappers
{
    /// <summary>
    /// Directory operations.
    /// </summary>
    public interface IDirectoryWrapper
    {
        /// <summary>Whether the directory exists.</summary>
        bool Exists(string path);

        /// <summary>Creates the directory and its parents.</summary>
        void CreateDirectory(string path);
    }

    /// <summary>
    /// Directory operations over System.IO.
    /// </summary>
    public class DirectoryWrapper : IDirectoryWrapper
    {
        /// <inheritdoc />
        public bool Exists(string path) => Directory.Exists(path);

        /// <inheritdoc />
        public void CreateDirectory(string path) => Directory.CreateDirectory(path);
    }
}

namespace Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces
{
    /// <summary>
    /// Calls the remediation server.
    /// </summary>
    public interface IRemediationRestAdapter
    {
        /// <summary>
        /// Sends a request to <paramref name="path"/> with the query parameters and the JSON body.
        /// </summary>
        IRestResponse Execute(string path, Method method, List<Tuple<string, string>> query, string body, CancellationToken cancellationToken);
    }
}

namespace Torritix.Remediation.Agent.Common.RestProvider
{
    /// <summary>
    /// Calls the remediation server at a base URL through RestSharp.
    /// </summary>
    public class RemediationRestAdapter : IRemediationRestAdapter
    {
        private readonly RestClient _client;

        /// <summary>
        /// Calls the server at <paramref name="baseUrl"/>.
        /// </summary>
        public RemediationRestAdapter(string baseUrl)
        {
            _client = new RestClient(baseUrl);
        }

        /// <inheritdoc />
        public IRestResponse Execute(string path, Method method, List<Tuple<string, string>> query, string body, CancellationToken cancellationToken)
        {
            var request = new RestRequest(path, method);
            foreach (var (name, value) in query ?? new List<Tuple<string, string>>())
            {
                request.AddQueryParameter(name, value);
            }

            if (body != null)
            {
                request.AddParameter("application/json", body, ParameterType.RequestBody);
            }

            return _client.ExecuteAsync(request, cancellationToken).GetAwaiter().GetResult();
        }
    }
}
