// Stand-in for the await support of Windows' API, part of the stand-in for Windows' Bluetooth API
// (stubs/Windows): lets the SDK await IAsyncOperation<T> and IAsyncAction.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace System
{
    public static class AwaitExtensions
    {
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> operation)
        {
            return AsTask(operation).GetAwaiter();
        }

        public static TaskAwaiter GetAwaiter(this IAsyncAction action)
        {
            return ((Task)AsTask((IAsyncOperation<bool>)action)).GetAwaiter();
        }

        private static Task<TResult> AsTask<TResult>(IAsyncOperation<TResult> operation)
        {
            var source = new TaskCompletionSource<TResult>();
            operation.Completed = (asyncInfo, asyncStatus) =>
            {
                try
                {
                    source.SetResult(asyncInfo.GetResults());
                }
                catch (Exception e)
                {
                    source.SetException(e);
                }
            };
            return source.Task;
        }
    }
}
