/*
 * Lets a caller stop waiting for a task when a cancellation token fires, while the task itself
 * keeps running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FirmwareUpdater.Communication
{
    /// <summary>
    /// Task 扩展方法
    /// </summary>
    public static class TaskExtensions
    {
        /// <summary>
        /// 等待 task 结束；token 先触发时抛出 OperationCanceledException（task 本身不被取消）。
        /// </summary>
        public static async Task WithCancellation(this Task task, CancellationToken token)
        {
            var cancelled = new TaskCompletionSource<bool>();
            // If the token is already cancelled, Register runs the callback at once. Disposing the
            // registration after the wait stops a later callback.
            using (token.Register(() => cancelled.TrySetResult(true)))
            {
                if (await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false) != task)
                    throw new OperationCanceledException(token);
            }
            // Awaiting the finished task again rethrows its exception, if it has one.
            await task.ConfigureAwait(false);
        }
    }
}
