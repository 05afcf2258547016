// Stand-in for the Carbon engine's online request API: written from its callers.
using System;

namespace Carbon.Online
{
    public enum RequestStatus
    {
        Created,
        InProgress,
        Success,
        Complete = Success,
        Completed = Success,
        Error,
        Failed = Error,
    }

    public enum ErrorReason
    {
        Unknown,
        Timeout,
        ServiceUnavailable,
        UserCancellation,
        Other,
    }

    public delegate void RequestStatusChanged(IRequest request, RequestStatus status);

    public interface IRequestError
    {
        ErrorReason Reason { get; }
        int ErrorCode { get; }
        Exception Exception { get; }
        string Message { get; }
    }

    public interface IRequest
    {
        RequestStatus Status { get; }
        IRequestError Error { get; }
        event RequestStatusChanged StateChanged;
        bool Execute();
        bool Terminate();
    }

    public interface IRequest<out T> : IRequest
    {
        T Result { get; }
    }

    public static class RequestExtensions
    {
        public static bool IsComplete(this IRequest request)
        {
            return request.Status == RequestStatus.Success || request.Status == RequestStatus.Error;
        }

        public static IRequest<T> ResultCastAs<T>(this IRequest request)
        {
            return (IRequest<T>)request;
        }
    }

    public sealed class EmptyResponse
    {
    }
}
