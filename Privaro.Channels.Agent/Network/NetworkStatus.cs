/*
 * Probes the SSE server's readiness endpoint with a GET and turns the outcome into a
 * ConnectionStatus. A success code is checked for a captive portal by its Content-Type, and an
 * error code maps to AuthError, BackendUnhealthy or Unknown. A thrown HttpRequestException is
 * classified from its HttpRequestError and any inner SocketException code. If the caller's token
 * was cancelled the result is Cancelled; any other OperationCanceledException counts as a timeout.
 * Exception types not listed in the catch clauses reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NetCore.AutoRegisterDi;
using Privaro.Channels.Agent.Enums;
using Privaro.Channels.Agent.Provider;

namespace Privaro.Channels.Agent.Network
{
    [RegisterAsSingleton]
    public class NetworkStatus : INetworkStatus
    {
        private readonly ILogger<NetworkStatus> logger;
        private readonly IChannelsConfiguration configuration;

        /// <summary>
        /// Appended after trailing '/' characters are trimmed from the configured server URL, so a
        /// base URL with or without a trailing slash gives exactly one '/' before sse.
        /// </summary>
        readonly string HEALTH_CHECK_URI = "/sse/health/ready";

        public NetworkStatus(ILogger<NetworkStatus> logger, IChannelsConfiguration configuration)
        {
            this.logger = logger;
            this.configuration = configuration;
        }


        public async Task<ConnectionStatus> GetConnectivityStatus(HttpClient client, CancellationToken userToken)
        {
            try
            {
                logger.LogDebug("Sending connectivity test");

                using HttpResponseMessage resp = await client.GetAsync(configuration.SseServerUrl.TrimEnd('/') + HEALTH_CHECK_URI, HttpCompletionOption.ResponseHeadersRead, userToken);

                // Only the status and headers are used; with ResponseHeadersRead the call returns
                // once the headers arrive, without waiting for the body.
                return ClassifyResponse(resp);
            }
            catch (OperationCanceledException) when (userToken.IsCancellationRequested)
            {
                logger.LogDebug("Connectivity test operation was cancelled");
                return ConnectionStatus.Cancelled;
            }
            catch (OperationCanceledException ex)
            {
                logger.LogDebug(ex, "Connectivity test has timed out");
                return ConnectionStatus.Timeout;
            }
            catch (HttpRequestException ex)
            {
                logger.LogDebug(ex, "Connectivity test failed with exception");
                return ClassifyTransportError(ex);
            }
        }

        private ConnectionStatus ClassifyResponse(HttpResponseMessage resp)
        {
            // Any 2xx status; a captive portal answering 200 with its own page is reported as
            // CaptivePortal rather than Connected.
            if (resp.IsSuccessStatusCode)
            {
                return IsCaptivePortal(resp)
                    ? ConnectionStatus.CaptivePortal
                    : ConnectionStatus.Connected;
            }

            // error HTTP codes
            ConnectionStatus status = ConnectionStatus.Unknown;
            // Only five codes are mapped, so a code such as 404 or 500 stays Unknown, and
            // TryReconnectAsync retries it like any other non-Connected result.
            switch (resp.StatusCode)
            {
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.Forbidden:
                    status = ConnectionStatus.AuthError;
                    break;

                // gateways / proxies
                case HttpStatusCode.BadGateway:
                case HttpStatusCode.ServiceUnavailable:
                case HttpStatusCode.GatewayTimeout:
                    status = ConnectionStatus.BackendUnhealthy;
                    break;
            }
            return status;
        }

        private ConnectionStatus ClassifyTransportError(HttpRequestException ex)
        {
            // Null when there is no inner SocketException, and null falls to the default case of
            // either socket mapping below.
            var socketError = (ex.InnerException as SocketException)?.SocketErrorCode;

            ConnectionStatus status;
            // NameResolutionError and SecureConnectionError are classified directly.
            // ConnectionError is refined by the socket code, and every other kind goes through the
            // general socket mapping.
            switch (ex.HttpRequestError)
            {
                case HttpRequestError.NameResolutionError:
                    status = ConnectionStatus.DnsFailure;
                    break;

                case HttpRequestError.SecureConnectionError:
                    status = ConnectionStatus.TlsError;
                    break;

                case HttpRequestError.ConnectionError:
                    status = ClassifyConnectionError(socketError);
                    break;

                default:
                    status = ClassifyFromSocketError(socketError);
                    break;
            }
            return status;
        }

        private ConnectionStatus ClassifyConnectionError(SocketError? error)
        {
            ConnectionStatus status;
            switch (error)
            {
                case SocketError.NetworkDown:
                case SocketError.NetworkUnreachable:
                case SocketError.HostUnreachable:
                    status = ConnectionStatus.Unreachable;
                    break;

                case SocketError.TimedOut:
                case SocketError.ConnectionReset:
                    status = ConnectionStatus.Timeout;
                    break;

                default:
                    // A connection error with no recognized socket code, including null, is
                    // treated as refused.
                    status = ConnectionStatus.ConnectionRefused;
                    break;
            }
            return status;
        }

        private ConnectionStatus ClassifyFromSocketError(SocketError? error)
        {
            ConnectionStatus status;
            switch (error)
            {
                case SocketError.HostNotFound:
                case SocketError.TryAgain:
                    status = ConnectionStatus.DnsFailure;
                    break;

                case SocketError.ConnectionRefused:
                    status = ConnectionStatus.ConnectionRefused;
                    break;

                case SocketError.NetworkDown:
                case SocketError.NetworkUnreachable:
                case SocketError.HostUnreachable:
                    status = ConnectionStatus.Unreachable;
                    break;

                case SocketError.TimedOut:
                case SocketError.ConnectionReset:
                    status = ConnectionStatus.Timeout;

                    break;
                default:
                    // A null or unlisted socket code gives Unknown.
                    status = ConnectionStatus.Unknown;
                    break;
            }
            return status;
        }

        private bool IsCaptivePortal(HttpResponseMessage response)
        {
            // If success and content was fiddled, Content-Type may be text/html
            IEnumerable<string>? contentTypeValues;
            // Only exact "text/plain" or "application/json" values count as the server's own
            // answer; any other value, such as text/html, marks the response as a captive portal.
            response.Content.Headers.TryGetValues("Content-Type", out contentTypeValues);
            if (contentTypeValues == null)
            {
                // No Content-Type header
                return true;
            }

            // Check if any of the values indicates a non pure text response
            var isUnchanged = contentTypeValues.Any(v => v == "text/plain" || v == "application/json");
            return !isUnchanged;
        }
    }
}
