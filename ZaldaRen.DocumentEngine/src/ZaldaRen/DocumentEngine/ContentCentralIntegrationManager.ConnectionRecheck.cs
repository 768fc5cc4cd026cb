/*
 * Rechecks a stored Content Central connection. It reads the stored secret and proves the server
 * through a short-lived client. It then walks each job binding on the connection that names a
 * remote catalog, fetching and validating that catalog's definition and storing either a refreshed
 * observation or a needs-attention status. Between these steps it calls
 * RequireCurrentRecheckConnection again with the credential, server instance and remote id taken
 * at the start, and the returned connection comes from that call. Overall health is written last,
 * with or without an error code, and failures reach the caller as operator exceptions. A second
 * helper applies the same failure translation to any awaited task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.DocumentEngine
{
    internal sealed partial class ContentCentralIntegrationManager : IDisposable
    {
        /// <summary>
        ///     Proves the intended Content Central server, checks each bound catalog
        ///     against its current definition, and records the connection health.
        /// </summary>
        internal async Task<DestinationConnection> RecheckConnectionCoreAsync(
            string connectionId,
            CancellationToken cancellationToken,
            CancellationToken callerCancellation)
        {
            // The credential reference and server instance id are captured once here, and each
            // later RequireCurrentRecheckConnection call receives these starting values rather
            // than values from the reassigned connection.
            DestinationConnection connection = RequireConnection(connectionId);
            string credential = connection.CredentialReference;
            string expectedServerInstanceId = connection.ServerInstanceId;
            string secret = _credentials.Read(credential, connection.BaseUrl);
            try
            {
                using ContentCentralClient client = _clientFactory(connection.BaseUrl, secret, TimeSpan.FromSeconds(45));
                ContentCentralCapabilities capabilities = await RequirePinnedServerAsync(
                    connection, client, cancellationToken);
                // A stored remote connection id takes precedence; the id reported in the server's
                // capabilities is used only when the stored one is null.
                string remoteConnectionId = connection.RemoteConnectionId ?? capabilities.Connection.Id;
                // The connection is replaced with this result, so the observation tokens built
                // below use the freshly required connection.
                connection = RequireCurrentRecheckConnection(
                    connectionId, credential, expectedServerInstanceId, remoteConnectionId);

                // A successful pin check proves the connection, but only a fetched
                // definition proves each binding. A definition that cannot be read or
                // fails validation marks its binding as needing attention.
                using IEnumerator<JobDestinationBinding> enumerator = _store.ListJobDestinationBindings(connectionId).GetEnumerator();
                while (enumerator.MoveNext())
                {
                    JobDestinationBinding currentBinding = enumerator.Current;
                    // Bindings with a null, empty or whitespace catalog id have nothing to fetch
                    // and keep whatever status they already had.
                    if (string.IsNullOrWhiteSpace(currentBinding.RemoteCatalogId))
                        continue;
                    // This is declared outside the try so the catch can tell whether a token
                    // exists; if Create itself throws an API or data exception, no status is
                    // written for that binding.
                    ContentCentralBindingObservationToken observationToken = null;
                    try
                    {
                        observationToken = ContentCentralBindingObservationToken.Create(
                            currentBinding,
                            connection);
                        ContentCentralCatalogDefinition definition = await client.GetCatalogAsync(
                            currentBinding.RemoteCatalogId,
                            cancellationToken);
                        ValidateCatalogDefinition(definition, capabilities.Limits);
                        IReadOnlyDictionary<string, string> leftOutFields =
                            ContentCentralExportAdapter.ClassifyDeliveryDrift(currentBinding, definition);
                        // This check comes before the write, so a cancelled recheck stores no
                        // observation for this binding.
                        cancellationToken.ThrowIfCancellationRequested();
                        // A null result means the refresh was not applied, and the connection is
                        // re-required instead of the binding being marked.
                        if (_store.TryRefreshJobDestinationObservation(
                                observationToken,
                                definition,
                                leftOutFields.Count == 0 ? "connected" : "needs-attention",
                                leftOutFields) == null)
                        {
                            RequireCurrentRecheckConnection(
                                connectionId, credential, expectedServerInstanceId, remoteConnectionId);
                        }
                    }
                    catch (Exception ex) when (ex is ContentCentralApiException or InvalidDataException)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (observationToken != null
                            && !_store.TrySetJobDestinationBindingStatus(observationToken, "needs-attention"))
                            RequireCurrentRecheckConnection(
                                connectionId, credential, expectedServerInstanceId, remoteConnectionId);
                    }
                }
                cancellationToken.ThrowIfCancellationRequested();
                // A null code and a null message record the connection with no error. A false
                // return becomes an InvalidOperationException, which the outer catch then records
                // as a failure.
                if (!_store.RecordDestinationConnectionHealth(connectionId, credential, null, null))
                    throw new InvalidOperationException(
                        "The Content Central connection changed while it was being checked. Try again.");
                return RequireCurrentRecheckConnection(
                    connectionId, credential, expectedServerInstanceId, remoteConnectionId);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !callerCancellation.IsCancellationRequested)
            {
                // For example, if cancellationToken fires while callerCancellation is not set, the
                // OperationCanceledException is wrapped in a TimeoutException that carries
                // RecheckTimeoutMessage.
                Exception failure = ex is OperationCanceledException
                    ? new TimeoutException(RecheckTimeoutMessage, ex)
                    : ex;
                string host = ContentCentralFailure.HostOf(connection.BaseUrl);
                // The stored code comes from the original exception: the API code for a
                // ContentCentralApiException, otherwise "connection-check-failed". The description
                // is built from the possibly wrapped failure.
                _store.RecordDestinationConnectionHealth(
                    connectionId, credential,
                    ex is ContentCentralApiException api ? api.Code : "connection-check-failed",
                    ContentCentralFailure.Describe(failure, host));
                Exception operatorFailure = ContentCentralFailure.ToOperatorException(failure, host);
                // When translation returns the same exception, a bare throw keeps its original
                // stack trace.
                if (ReferenceEquals(operatorFailure, ex))
                    throw;
                throw operatorFailure;
            }
            finally
            {
                // Clears the local variable holding the secret, whether the check returns or
                // throws.
                secret = string.Empty;
            }
        }

        /// <summary>
        /// Awaits a task and translates its failures with the same filter and rethrow rules as the
        /// recheck. No health is recorded, and cancellation of the given token passes through
        /// unchanged.
        /// </summary>
        private static async Task<T> ObserveOwnedProcessAsync<T>(
            Task<T> operation,
            CancellationToken cancellationToken,
            Func<string> host)
        {
            try
            {
                return await operation;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // The host delegate runs only on failure, and any exception it throws is
                // discarded, so translation goes ahead with a null host.
                string endpointHost = null;
                try { endpointHost = host(); }
                catch (Exception) { }
                Exception operatorFailure = ContentCentralFailure.ToOperatorException(ex, endpointHost);
                if (ReferenceEquals(operatorFailure, ex))
                    throw;
                throw operatorFailure;
            }
        }
    }
}
