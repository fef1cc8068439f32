/*
 * Turns a wait handle into a task that completes when the handle is signalled, or is canceled once
 * the timeout passes. It uses a one-shot thread-pool wait, which is unregistered when the task
 * ends.
 */
using System.Threading;

namespace OBNELIN.SPICE3.Mvvm.Extensions;

public static class WaitHandleExt
{
	public static Task AsTask(this WaitHandle handle) => handle.AsTask(Timeout.InfiniteTimeSpan);
	public static Task AsTask(this WaitHandle handle, TimeSpan timeout)
	{
		var tcs = new TaskCompletionSource<object>();
		var registration = ThreadPool.RegisterWaitForSingleObject(handle, (state, isTimedOut) =>
		{
			var localTcs = (TaskCompletionSource<object>)state;
			if (isTimedOut) localTcs.TrySetCanceled();
			else localTcs.TrySetResult(null);
		}, tcs, timeout, executeOnlyOnce: true);

		tcs.Task.ContinueWith((_, state) => ((RegisteredWaitHandle)state).Unregister(null),
			registration, TaskScheduler.Default);

		return tcs.Task;
	}
}
