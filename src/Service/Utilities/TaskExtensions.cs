using System;
using System.Threading.Tasks;

namespace Thermo.Xcalibur.Service.Utilities
{
    /// <summary>
    /// Extensions of <see cref="Task"/>.
    /// </summary>
    public static class TaskExtensions
    {
        /// <summary>
        /// Lets a task run on without waiting for it; its failure goes to the handler.
        /// </summary>
        public static void FireAndForget(this Task task, Action<Exception> onError)
        {
            task.ContinueWith(t => onError(t.Exception?.InnerException ?? t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
