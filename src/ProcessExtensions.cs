/*
 * Starts a process and returns a task that completes when its Exited event fires;
 * EnableRaisingEvents is set before Start so the event is raised.
 */
namespace NationalInstruments.RabbitMQConfig
{
    using System.Diagnostics;
    using System.Threading.Tasks;

    public static class ProcessExtensions
    {
        public static Task RunAsync(this Process process)
        {
            var taskCompletion = new TaskCompletionSource<bool>();
            process.EnableRaisingEvents = true;
            process.Exited += delegate { taskCompletion.TrySetResult(true); };
            process.Start();
            return taskCompletion.Task;
        }
    }
}
