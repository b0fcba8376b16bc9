// Stand-in for Windows.Foundation, part of the stand-in for Windows' Bluetooth API (stubs/Windows):
// the asynchronous operation types that the SDK sets Completed on or awaits.
using System;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Started,
        Completed,
        Error
    }

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
        AsyncStatus Status { get; }
        TResult GetResults();
    }

    /// <summary>
    /// Awaited by the SDK; every action of the stand-in is an AsyncOperation&lt;bool&gt;.
    /// </summary>
    public interface IAsyncAction
    {
    }

    /// <summary>
    /// The radio: work posted here runs on a background thread, one piece after another, in the
    /// order it was posted.
    /// </summary>
    internal static class Radio
    {
        private static readonly object locker = new object();
        private static Task tail = Task.FromResult(0);

        public static void Post(Action work)
        {
            lock (locker)
            {
                tail = tail.ContinueWith(t => work(), TaskScheduler.Default);
            }
        }
    }

    /// <summary>
    /// An operation that runs its work off the calling thread and then calls its Completed handler,
    /// or calls it at once (on the radio) when the handler is set after the work is done.
    /// </summary>
    internal class AsyncOperation<TResult> : IAsyncOperation<TResult>, IAsyncAction
    {
        private readonly object locker = new object();
        private AsyncOperationCompletedHandler<TResult> completed;
        private AsyncStatus status = AsyncStatus.Started;
        private TResult result;
        private Exception error;

        private AsyncOperation() { }

        /// <summary>
        /// Short work: runs on the radio, so operations started one after another finish in that order.
        /// </summary>
        public static AsyncOperation<TResult> OnRadio(Func<TResult> work)
        {
            var operation = new AsyncOperation<TResult>();
            Radio.Post(() => operation.Run(work));
            return operation;
        }

        /// <summary>
        /// Work that waits, such as a read: runs on a thread of its own so that it holds up nothing else.
        /// </summary>
        public static AsyncOperation<TResult> Waiting(Func<TResult> work)
        {
            var operation = new AsyncOperation<TResult>();
            Task.Factory.StartNew(() => operation.Run(work), TaskCreationOptions.LongRunning);
            return operation;
        }

        private void Run(Func<TResult> work)
        {
            AsyncStatus endStatus = AsyncStatus.Completed;
            try
            {
                result = work();
            }
            catch (Exception e)
            {
                error = e;
                endStatus = AsyncStatus.Error;
            }
            AsyncOperationCompletedHandler<TResult> handler;
            lock (locker)
            {
                status = endStatus;
                handler = completed;
            }
            if (handler != null)
            {
                handler(this, endStatus);
            }
        }

        public AsyncOperationCompletedHandler<TResult> Completed
        {
            get { return completed; }
            set
            {
                AsyncStatus current;
                lock (locker)
                {
                    completed = value;
                    current = status;
                }
                if (current != AsyncStatus.Started && value != null)
                {
                    Radio.Post(() => value(this, current));
                }
            }
        }

        public AsyncStatus Status
        {
            get { return status; }
        }

        public TResult GetResults()
        {
            if (status == AsyncStatus.Started)
            {
                throw new InvalidOperationException("The operation has not completed.");
            }
            if (error != null)
            {
                throw error;
            }
            return result;
        }
    }
}
