using System.Runtime.CompilerServices;

namespace AsyncBuilders
{
  public partial class AsyncTaskBuilder
  {
    private sealed partial class StateMachineHolder<TStateMachine> where TStateMachine : IAsyncStateMachine
    {
      /// <summary>
      /// Resumes the state machine: on the shared dispatcher's thread when one is set, else on the
      /// thread that completed the awaited task.
      /// </summary>
      public void alx()
      {
        if (AsyncTaskBuilder.dispatcher == null || AsyncTaskBuilder.dispatcher.CheckAccess())
        {
          this.stateMachine.MoveNext();
          return;
        }
        AsyncTaskBuilder.dispatcher.Invoke(() => this.stateMachine.MoveNext());
      }
    }
  }
}
