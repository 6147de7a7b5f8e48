using System.Threading.Tasks;

namespace AsyncBuilders
{
    /// <summary>
    /// The completion source an AsyncTaskBuilder completes; SU0Vwqkw1e gives the source itself.
    /// </summary>
    public class ResultCompletionSource
    {
        private readonly TaskCompletionSource<object> source = new TaskCompletionSource<object>();

        public TaskCompletionSource<object> SU0Vwqkw1e() => source;
    }
}
