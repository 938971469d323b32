/*
 * Wraps a set of tasks so they can be awaited in the order they finish rather than the order
 * given. Each input task gets a continuation that fills the next free slot of a result array, so
 * element 0 completes with whichever input task finished first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace DrameRex.Business.Extensions
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Returns an array containing new Tasks that enables you to await tasks as
        /// they complete rather than in the order in which they are submitted
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="tasks"></param>
        /// <returns></returns>
        public static Task<Task<T>>[] Interleaved<T>(
            this IEnumerable<Task<T>> tasks)
        {
            List<Task<T>> inputTasks = tasks.ToList();

            TaskCompletionSource<Task<T>>[] buckets = new TaskCompletionSource<Task<T>>[inputTasks.Count];
            Task<Task<T>>[] results = new Task<Task<T>>[buckets.Length];

            for (int i = 0; i < buckets.Length; i++)
            {
                buckets[i] = new TaskCompletionSource<Task<T>>();
                results[i] = buckets[i].Task;
            }

            // Starts at -1 so the first Interlocked.Increment yields slot 0, and the atomic
            // increment gives each finishing task its own slot even when several finish at once.
            // If B, A and C finish in that order, slots 0, 1 and 2 receive B, A and C.
            int nextTaskIndex = -1;
            Action<Task<T>> continuation =
                completed => buckets[Interlocked.Increment(ref nextTaskIndex)].TrySetResult(completed);

            foreach (Task<T> inputTask in inputTasks)
            {
                inputTask.ContinueWith(continuation, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }

            return results;
        }
    }
}
