/*
 * Completes an awaited operation. Each instance owns one ResultCompletionSource, which is finished
 * with either a null result or an exception. Await calls register a continuation built from the
 * state machine. A dispatcher wrapper sits in a static field shared by every instance; the first
 * constructor call sets it, and SetDispatcher can replace it.
 */
using DorlaTor.ViewModel.ExternalModulesWrappers;
using System;
using System.Runtime.CompilerServices;

namespace AsyncBuilders
{
  public partial class AsyncTaskBuilder
  {
    private static IApplicationDispatcherWrapper dispatcher;
    private readonly ResultCompletionSource completionSource;

    public AsyncTaskBuilder(IApplicationDispatcherWrapper applicationDispatcher)
    {
      this.completionSource = new ResultCompletionSource();
      // Only the first builder constructed while the shared field is null stores its dispatcher.
      // Later constructors leave it unchanged, so only SetDispatcher can install a different one.
      if (AsyncTaskBuilder.dispatcher != null)
        return;
      AsyncTaskBuilder.dispatcher = applicationDispatcher;
    }

    public static void SetDispatcher(IApplicationDispatcherWrapper applicationDispatcher) => AsyncTaskBuilder.dispatcher = applicationDispatcher;

    public static AsyncTaskBuilder Create() => new AsyncTaskBuilder(new ApplicationDispatcherWrapper());

    public void ApplyStateMachine(IAsyncStateMachine stateMachine)
    {
    }

    /// <summary>
    /// Finishes the owned source with a null result; GetCompletionSource returns the same instance
    /// each time.
    /// </summary>
    public void CompleteWithResult() => this.GetCompletionSource().GetSource().SetResult(null);

    public void CompleteWithException(Exception exception) => this.GetCompletionSource().GetSource().SetException(exception);

    [System.Runtime.CompilerServices.SpecialName]
    public ResultCompletionSource GetCompletionSource() => this.completionSource;

    public void AwaitOnCompletedWith<TAwaiter, TStateMachine>(
      ref TAwaiter awaiter,
      ref TStateMachine stateMachine)
      where TAwaiter : INotifyCompletion
      where TStateMachine : IAsyncStateMachine
    {
      // OnCompleted flows the execution context to the continuation, unlike the UnsafeOnCompleted
      // path below.
      awaiter.OnCompleted(this.CreateContinuation<TStateMachine>(stateMachine));
    }

    public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(
      ref TAwaiter awaiter,
      ref TStateMachine stateMachine)
      where TAwaiter : ICriticalNotifyCompletion
      where TStateMachine : IAsyncStateMachine
    {
      awaiter.UnsafeOnCompleted(this.CreateContinuation<TStateMachine>(stateMachine));
    }

    private System.Action CreateContinuation<TStateMachine>(
      TStateMachine stateMachine)
      where TStateMachine : IAsyncStateMachine
    {
      // A new holder is made on each await; if TStateMachine is a value type, the holder keeps its
      // own copy. The delegate is bound to that holder's alx.
      return new System.Action(new AsyncTaskBuilder.StateMachineHolder<TStateMachine>()
      {
        stateMachine = stateMachine
      }.alx);
    }

    private sealed partial class StateMachineHolder<TStateMachine> where TStateMachine : IAsyncStateMachine
    {
      public TStateMachine stateMachine;
    }
  }
}
