using NLog;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DorlaTor.Core.StateMachine
{
    /// <summary>
    /// A trigger-driven state machine. Each state lists the triggers that leave it, optionally behind
    /// a guard. A fired trigger first goes to <see cref="OnTriggerFired"/>, which may refuse it; an
    /// accepted trigger with a transition (and a passing guard) moves the machine, raises
    /// <see cref="StateChanged"/> and runs <see cref="OnStateChanged"/> for the new state in the
    /// background. The trigger that handler returns is fired next, unless the machine left the state
    /// meanwhile. Leaving a state whose handler is still running calls
    /// <see cref="OnStateChangeHandlerCancelled"/> for it first.
    /// </summary>
    public abstract class StateMachineBase2<TState, TTrigger>
        where TState : struct, Enum
        where TTrigger : struct, Enum
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly Dictionary<TState, StateConfiguration> _states = new Dictionary<TState, StateConfiguration>();
        private readonly SemaphoreSlim _triggerLock = new SemaphoreSlim(1, 1);
        private TState _currentState;
        private int _generation;
        private int _runningHandlerGeneration;

        public class TriggerInstance
        {
            public TTrigger Type { get; set; }
            public object Param { get; set; }

            public override string ToString()
            {
                return Type.ToString();
            }
        }

        public class StateChangedEventArgs : EventArgs
        {
            public StateChangedEventArgs(TState previousState, TState newState)
            {
                PreviousState = previousState;
                NewState = newState;
            }

            public TState PreviousState { get; }
            public TState NewState { get; }
        }

        public class StateConfiguration
        {
            private readonly Dictionary<TTrigger, (Func<bool> Guard, TState Target)> _transitions =
                new Dictionary<TTrigger, (Func<bool> Guard, TState Target)>();

            public StateConfiguration Transition(TTrigger trigger, TState target)
            {
                return Transition(trigger, null, target);
            }

            public StateConfiguration Transition(TTrigger trigger, Func<bool> guard, TState target)
            {
                _transitions[trigger] = (guard, target);
                return this;
            }

            internal bool TryGetTransition(TTrigger trigger, out (Func<bool> Guard, TState Target) transition)
            {
                return _transitions.TryGetValue(trigger, out transition);
            }
        }

        public event EventHandler<StateChangedEventArgs> StateChanged;

        protected StateMachineBase2(TState initialState)
        {
            _currentState = initialState;
        }

        public TState CurrentState => _currentState;

        protected StateConfiguration State(TState state)
        {
            if (!_states.TryGetValue(state, out var configuration))
            {
                configuration = new StateConfiguration();
                _states[state] = configuration;
            }

            return configuration;
        }

        /// <summary>
        /// Returns once the trigger is processed: refused, ignored, or the machine moved and
        /// announced the new state. The new state's handler keeps running after that.
        /// </summary>
        public async Task TriggerStateChange(TTrigger trigger, object param = null)
        {
            var instance = new TriggerInstance { Type = trigger, Param = param };
            TState previous;
            TState next;
            int generation;

            await _triggerLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!OnTriggerFired(instance))
                {
                    return;
                }

                if (!_states.TryGetValue(_currentState, out var configuration)
                    || !configuration.TryGetTransition(trigger, out var transition))
                {
                    Log.Trace($"No transition from {_currentState} on {trigger}");
                    return;
                }

                if (transition.Guard != null && !transition.Guard())
                {
                    Log.Trace($"Transition from {_currentState} on {trigger} refused by its guard");
                    return;
                }

                previous = _currentState;
                next = transition.Target;

                if (Volatile.Read(ref _runningHandlerGeneration) == _generation && _generation != 0)
                {
                    await OnStateChangeHandlerCancelled(previous).ConfigureAwait(false);
                }

                _currentState = next;
                generation = ++_generation;
            }
            finally
            {
                _triggerLock.Release();
            }

            try
            {
                StateChanged?.Invoke(this, new StateChangedEventArgs(previous, next));
            }
            catch (Exception e)
            {
                Log.Error(e, $"StateChanged handler failed for {previous} -> {next}");
            }

            _ = Task.Run(() => RunStateHandler(next, generation));
        }

        private async Task RunStateHandler(TState state, int generation)
        {
            Volatile.Write(ref _runningHandlerGeneration, generation);
            TriggerInstance nextTrigger = null;
            try
            {
                nextTrigger = await OnStateChanged(state).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Error(e, $"State handler for {state} failed");
            }
            finally
            {
                Interlocked.CompareExchange(ref _runningHandlerGeneration, 0, generation);
            }

            // A handler that was overtaken by another transition no longer speaks for the machine.
            if (nextTrigger != null && Volatile.Read(ref _generation) == generation)
            {
                await TriggerStateChange(nextTrigger.Type, nextTrigger.Param).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sees every fired trigger before any transition; false drops it.
        /// </summary>
        protected virtual bool OnTriggerFired(TriggerInstance trigger)
        {
            return true;
        }

        /// <summary>
        /// Runs on entering a state; the trigger it returns (if any) is fired next.
        /// </summary>
        protected virtual Task<TriggerInstance> OnStateChanged(TState state)
        {
            return Task.FromResult<TriggerInstance>(null);
        }

        /// <summary>
        /// Runs when a trigger moves the machine out of a state whose handler has not finished.
        /// </summary>
        protected virtual Task OnStateChangeHandlerCancelled(TState state)
        {
            return Task.CompletedTask;
        }
    }
}
