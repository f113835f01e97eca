using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Okta.Devices.SDK.Extensions.Error;

namespace Okta.Devices.SDK.Extensions
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Fire-and-forget: logs how the task ended. A faulted task is also reported to telemetry,
        /// and observing it keeps the failure from going unnoticed.
        /// </summary>
        public static void AsBackgroundTaskWithLogging(
            this Task task,
            string operation,
            TaskScheduler taskScheduler = null)
        {
            task?.ContinueWith(t => TaskContinuationWithLogging(t, operation), taskScheduler ?? TaskScheduler.Default);
        }

        public static void AsBackgroundTask(
            this Task task,
            string operation,
            TaskScheduler taskScheduler = null)
        {
            // Only failures are reported. Success and cancellation are ignored.
            task?.ContinueWith(t => SilentTaskContinuation(t, operation), taskScheduler ?? TaskScheduler.Default);
        }

        public static async Task<TResult> WhenFirstOrDefaultPreserveOrder<TResult, TInput>(
            Func<IList<TInput>> itemCreator,
            Func<TInput, CancellationToken, Task<TResult>> taskCreator,
            Func<TResult, bool> predicate,
            int timeout)
        {
            // Timeout is in milliseconds. The source is disposed after the inner call, which also
            // cancels it.
            using (var cts = new CancellationTokenSource(timeout))
            {
                return await WhenFirstOrDefaultPreserveOrder(itemCreator, taskCreator, predicate, cts)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Takes a function that can generate an item, a function that can generate a task based on an item, and maps a
        /// function to generate a task for eatch item in itemCreator.  When the first task in the list returns takes the
        /// result and performs predication checking.  If the predicate test failes, clears the flag and continues on
        /// Continues in this way until a result is found.  If one is, returns that value, otherwise returns the default.
        /// </summary>
        /// <typeparam name="TResult">The predicted type of the result.</typeparam>
        /// <typeparam name="TInput">The predicted type of the intentsm</typeparam>
        /// <param name="itemCreator">A function to generate the input for the items to be processed.</param>
        /// <param name="taskCreator">A function to create the task for each input.</param>
        /// <param name="predicate">
        /// A predictate over the test to see if this result is right (aka bestOperationResponse).
        /// </param>
        /// <param name="cancellationTokenSource">The cancellation token</param>
        /// <returns>First result matching the predicate, or default if nothing found matching.</returns>
        public static async Task<TResult> WhenFirstOrDefaultPreserveOrder<TResult, TInput>(
            Func<IList<TInput>> itemCreator,
            Func<TInput, CancellationToken, Task<TResult>> taskCreator,
            Func<TResult, bool> predicate,
            CancellationTokenSource cancellationTokenSource)
        {
            itemCreator.EnsureNotNull(nameof(itemCreator));
            taskCreator.EnsureNotNull(nameof(taskCreator));
            predicate.EnsureNotNull(nameof(predicate));
            cancellationTokenSource.EnsureNotNull(nameof(cancellationTokenSource));

            var completionSource = new TaskCompletionSource<TResult>();
            var cancelRegistration = new CancellationTokenRegistration();
            var result = default(TResult);

            try
            {
                // When the timeout fires, the best result found so far is returned, or the default
                // if none.
                cancelRegistration = cancellationTokenSource.Token.Register(
                    () => { completionSource.TrySetResult(result); });

                var items = itemCreator();
                if (items == null || items.Count == 0)
                {
                    OktaAuthenticator.Logger.WriteInfoEx("ItemCreator did not return any items.");
                    completionSource.TrySetResult(result);
                    return result;
                }

                var taskIsDone = new bool[items.Count];
                // Holds the lowest index whose result passed the predicate. items.Count means none
                // has yet.
                var bestResult = items.Count;

                for (var i = 0; i < items.Count; i++)
                {
                    // A token already cancelled stops any more tasks from being started.
                    if (cancellationTokenSource.IsCancellationRequested)
                    {
                        break;
                    }

                    var index = i;
                    taskCreator(items[index], cancellationTokenSource.Token).ContinueWith(t =>
                    {
                        // Completions after cancellation are ignored, so a late result cannot
                        // replace the one already returned.
                        if (cancellationTokenSource.IsCancellationRequested)
                        {
                            return;
                        }

                        // Only a lower index can take the slot, so an earlier item wins over a
                        // later one even if the later one finishes first.
                        if (t.Status == TaskStatus.RanToCompletion && predicate(t.Result) &&
                            InterlockedExchangeIfGreaterThan(ref bestResult, index))
                        {
                            result = t.Result;
                        }

                        taskIsDone[index] = true;
                        var all = true;
                        // Completes once every item before the best one has finished. If item 3
                        // matches, the call still waits for items 0–2, since any of them could
                        // beat it.
                        for (var j = 0; j < bestResult; j++)
                        {
                            all = all && taskIsDone[j];
                        }

                        if (all)
                        {
                            completionSource.TrySetResult(result);
                        }
                    }, cancellationTokenSource.Token, TaskContinuationOptions.RunContinuationsAsynchronously,
                        TaskScheduler.Default);
                }

                return await completionSource.Task.ConfigureAwait(false);
            }
            finally
            {
                cancelRegistration.Dispose();
                // Cancelling on every exit stops the tasks still running and makes their
                // continuations skip their work. A caller's source is cancelled too.
                cancellationTokenSource.Cancel();
            }
        }

        public static Task ForEachAsync<T>(this IEnumerable<T> sequence, Func<T, Task> action)
        {
            // Null items are skipped. All actions start at once, not one after another.
            return Task.WhenAll(
                sequence.Where(item => item != null)
                    .Select(action));
        }

        /// <summary>
        /// Lock-free "set to comparison if it is lower". The loop retries when another thread
        /// changed the value in between.
        /// </summary>
        private static bool InterlockedExchangeIfGreaterThan(ref int location, int comparison)
        {
            while (true)
            {
                var initialValue = location;
                if (initialValue <= comparison)
                {
                    return false;
                }

                if (Interlocked.CompareExchange(ref location, comparison, initialValue) == initialValue)
                {
                    return true;
                }
            }
        }

        private static void TaskContinuationWithLogging(Task task, string operation)
        {
            if (task.Status == TaskStatus.RanToCompletion)
            {
                OktaAuthenticator.Logger.WriteDebugEx(
                    $"Background task {task.Id} doing {operation} finished successfully.");
            }
            else if (task.Status == TaskStatus.Canceled)
            {
                OktaAuthenticator.Logger.WriteDebugEx($"Background task {task.Id} doing {operation} was cancelled.");
            }
            else if (task.Status == TaskStatus.Faulted)
            {
                ReportFailedTask(task, operation);
            }
            else
            {
                // WaitingForActivation and similar states can appear only if a scheduler runs the
                // continuation early.
                OktaAuthenticator.Logger.WriteWarningEx(
                    $"Background task {task.Id} doing {operation} is in unexpected state {task.Status}.");
            }
        }

        private static void SilentTaskContinuation(Task task, string operation)
        {
            if (task.Status == TaskStatus.Faulted)
            {
                ReportFailedTask(task, operation);
            }
        }

        private static void ReportFailedTask(Task task, string operation)
        {
            // Flattening turns the AggregateException into a single exception, so the log shows
            // the real type and message.
            var ex = task.Exception.FlattenException();
            var message = $"Background task {task.Id} doing {operation} failed.";

            OktaAuthenticator.Logger.WriteErrorEx($"{message} {ex.GetType().Name}: {ex.Message}");
            OktaAuthenticator.Telemetry.ReportError(message, ex);
        }
    }
}
