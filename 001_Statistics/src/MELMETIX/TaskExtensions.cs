using System;
using System.Threading.Tasks;

namespace MELMETIX.TaskExtensions
{
	/// <summary>
	/// Turns a task into the IAsyncResult of a Begin/End pair. The result is always a Task&lt;T&gt;
	/// (Task&lt;bool&gt; for a plain Task), which is what the End methods cast it to.
	/// </summary>
	public static class ApmExtensions
	{
		public static IAsyncResult ToApm (this Task task, AsyncCallback callback, object state)
		{
			return ToApm (task.ContinueWith (t => {
				t.GetAwaiter ().GetResult ();
				return true;
			}, TaskContinuationOptions.ExecuteSynchronously), callback, state);
		}

		public static IAsyncResult ToApm<T> (this Task<T> task, AsyncCallback callback, object state)
		{
			var tcs = new TaskCompletionSource<T> (state);
			task.ContinueWith (t => {
				if (t.IsFaulted)
					tcs.TrySetException (t.Exception.InnerExceptions);
				else if (t.IsCanceled)
					tcs.TrySetCanceled ();
				else
					tcs.TrySetResult (t.Result);
				if (callback != null)
					callback (tcs.Task);
			}, TaskScheduler.Default);
			return tcs.Task;
		}
	}
}
