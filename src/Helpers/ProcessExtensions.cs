/*
 * Lets callers await a process's exit instead of blocking on it.
 */
namespace NationalInstruments.RabbitMQConfig.Helpers
{
    using System.Diagnostics;
    using System.Threading.Tasks;

    public static class ProcessExtensions
    {
        public static Task RunAsync(this Process process)
        {
            var taskCompletion = new TaskCompletionSource<bool>();
            // Events must be enabled and the handler attached before Start, or an early exit would
            // never complete the task.
            process.EnableRaisingEvents = true;
            process.Exited += (s, e) =>
            {
                // The task completes on any exit; the exit code is not inspected. Exceptions from
                // Start are thrown synchronously, before a task is returned.
                taskCompletion.TrySetResult(true);
            };
            process.Start();
            return taskCompletion.Task;
        }
    }
}
