using System;

namespace RoCaptain
{
    /// <summary>
    /// A refusal from Anthropic's API: the HTTP status, a message for the user, and in Source the
    /// server's own body, which ApiRun reads to see what was refused.
    /// </summary>
    class ApiError : Exception
    {
        public readonly int Status;
        public ApiError(int status, string message, string body) : base(message) { Status = status; Source = body; }
    }
}
