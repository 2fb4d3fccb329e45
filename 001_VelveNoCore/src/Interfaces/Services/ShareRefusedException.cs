using System;
using VelveNo.Models.DTO.GameStats;

namespace VelveNo.Core.Interfaces.Services
{
    /// <summary>
    /// Thrown when a share is refused by a policy gate the caller's plan lacks. Carries the
    /// policy <c>Code</c> so the refusal names the exact reason rather than a bare boolean.
    /// </summary>
    public sealed class ShareRefusedException : InvalidOperationException
    {
        /// <summary>
        /// Code is assigned after the base constructor stores the message, so both are set before
        /// the exception can be thrown.
        /// </summary>
        public ShareRefusedException(string code, string message) : base(message) => Code = code;
        public string Code { get; }
    }
}
