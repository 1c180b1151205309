// Stand-in for Unity Gaming Services' Core: initialization state held in this process and the
// request exception every service throws.
using System;
using System.Threading.Tasks;
using UnityEngine.StandIn;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initializing, Initialized }

    public class InitializationOptions { }

    public static class UnityServices
    {
        static UnityServices()
        {
            Engine.Resetting += () => State = ServicesInitializationState.Uninitialized;
        }

        public static ServicesInitializationState State { get; private set; }

        public static Task InitializeAsync() => InitializeAsync(null);

        public static Task InitializeAsync(InitializationOptions options)
        {
            // Goes straight to Initialized and ignores options in this stub, so State is never
            // Initializing and initialization cannot fail, unlike the real call.
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }

        internal static void EnsureInitialized(string service)
        {
            if (State != ServicesInitializationState.Initialized)
            {
                throw new ServicesInitializationException($"You are trying to access the {service} service before initializing Unity Services. Call UnityServices.InitializeAsync() first.");
            }
        }
    }

    public class ServicesInitializationException : Exception
    {
        public ServicesInitializationException(string message) : base(message) { }
    }

    public class RequestFailedException : Exception
    {
        public int ErrorCode { get; }

        public RequestFailedException(int errorCode, string message) : this(errorCode, message, null) { }
        public RequestFailedException(int errorCode, string message, Exception innerException) : base(message, innerException) { ErrorCode = errorCode; }
    }

    public static class CommonErrorCodes
    {
        public const int Unknown = 0;
        public const int TransportError = 1;
        public const int Timeout = 2;
        public const int ServiceUnavailable = 3;
        public const int ApiMissing = 4;
        public const int RequestRejected = 5;
        public const int TooManyRequests = 50;
        public const int InvalidToken = 51;
        public const int TokenExpired = 52;
        public const int Forbidden = 53;
        public const int NotFound = 54;
        public const int InvalidRequest = 55;
    }
}
