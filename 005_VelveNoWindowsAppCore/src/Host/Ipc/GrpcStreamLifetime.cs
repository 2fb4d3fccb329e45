/*
 * Makes one token that cancels when the client ends the call or, if a lifetime is passed, when the
 * host begins stopping; the caller should dispose the returned source.
 */
using Grpc.Core;
using Microsoft.Extensions.Hosting;

namespace VelveNo.WindowsApp.Core.Host.Ipc
{
    internal static class GrpcStreamLifetime
    {
        public static CancellationTokenSource Link(
            ServerCallContext context,
            IHostApplicationLifetime? lifetime)
        {
            return lifetime is null
                ? CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken)
                : CancellationTokenSource.CreateLinkedTokenSource(
                    context.CancellationToken,
                    lifetime.ApplicationStopping);
        }
    }
}
