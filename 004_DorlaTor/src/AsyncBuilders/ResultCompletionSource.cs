using System.Threading.Tasks;

namespace AsyncBuilders
{
    /// <summary>
    /// The completion source an AsyncTaskBuilder completes; GetSource gives the source itself.
    /// </summary>
    public class ResultCompletionSource
    {
        private readonly TaskCompletionSource<object> source = new TaskCompletionSource<object>();

        public TaskCompletionSource<object> GetSource() => source;
    }
}
