using Polly;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Application.Http;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Application.Services;

/// <summary>
/// Decides how a failed outbox upload should be treated: retried in a little
/// while, reviewed once after the sign-in returns, or rejected for good.
/// </summary>
public static class OutboxFailureClassifier
{
    /// <summary>
    /// Maps an exception from an upload attempt to its failure kind.
    /// ExecutionRejectedException is Polly refusing the call outright, so no
    /// HTTP status ever arrives even though nothing is wrong with the upload
    /// itself; it is treated as transient, like the other not-our-fault kinds.
    /// </summary>
    public static OutboxFailureKind Classify(Exception ex)
    {
        return ex switch
        {
            // The signed-in account changed mid-session.
            RequestIdentityChangedException => OutboxFailureKind.AccountChanged,

            UnusableOutboxEntryException => OutboxFailureKind.Rejected,

            HttpRequestException { StatusCode: { } status } => ForStatus(status),

            // A transport outage's HttpRequestException has no status code,
            // so it falls past ForStatus to Transient rather than looking
            // like a rejection.
            HttpRequestException => ForStatus(null),

            ExecutionRejectedException => OutboxFailureKind.Transient,
            OperationCanceledException => OutboxFailureKind.Transient,
            TimeoutException => OutboxFailureKind.Transient,
            SocketException => OutboxFailureKind.Transient,

            _ => OutboxFailureKind.Retryable
        };
    }

    /// <summary>
    /// A missing status means the request never produced one — connection
    /// refused, DNS failure, no route — so it waits out. 401 is its own kind
    /// so it is not retried against a token that will only be refused again.
    /// </summary>
    public static OutboxFailureKind ForStatus(HttpStatusCode? status)
    {
        if (status is null)
        {
            return OutboxFailureKind.Transient;
        }

        // Arm order matters: >= 500 first, then 401, then 403/408/429 as Transient, so the >= 400
        // arm only rejects the remaining 4xx; codes below 400 fall to Retryable.
        return (int)status switch
        {
            >= 500 => OutboxFailureKind.Transient,
            (int)HttpStatusCode.Unauthorized => OutboxFailureKind.AuthRequired,
            (int)HttpStatusCode.Forbidden or (int)HttpStatusCode.RequestTimeout or (int)HttpStatusCode.TooManyRequests
                => OutboxFailureKind.Transient,
            >= 400 => OutboxFailureKind.Rejected,
            _ => OutboxFailureKind.Retryable
        };
    }
}

/// <summary>
/// Marks an outbox entry that can never be uploaded. It is classified
/// Rejected, so the row is not retried.
/// </summary>
public sealed class UnusableOutboxEntryException : Exception
{
    public UnusableOutboxEntryException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
