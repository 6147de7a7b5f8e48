using System;
using System.Collections.Generic;

namespace DorlaTor.Core.StateMachine
{
    /// <summary>
    /// A synchronous state machine: <see cref="Fire"/> moves along a configured transition at once
    /// and announces it through <see cref="Transitioned"/> and <see cref="CurrentAndFutureStates"/>.
    /// A trigger with no transition from the current state is ignored.
    /// </summary>
    public abstract class StateMachineBase<TState, TTrigger>
        where TState : struct, Enum
        where TTrigger : struct, Enum
    {
        private readonly object _stateLock = new object();
        private readonly Dictionary<(TState, TTrigger), TState> _transitions = new Dictionary<(TState, TTrigger), TState>();
        private readonly StateObservable _states;
        private TState _state;

        protected StateMachineBase(TState initialState)
        {
            _state = initialState;
            _states = new StateObservable(this);
        }

        public TState State => _state;

        /// <summary>
        /// Raised after every move with the state left and the state entered.
        /// </summary>
        public event EventHandler<(TState from, TState to)> Transitioned;

        /// <summary>
        /// Gives a new subscriber the current state at once, then every later one.
        /// </summary>
        public IObservable<TState> CurrentAndFutureStates => _states;

        protected void Permit(TState from, TTrigger trigger, TState to)
        {
            _transitions[(from, trigger)] = to;
        }

        /// <summary>
        /// Returns false when the current state has no transition for the trigger.
        /// </summary>
        protected bool Fire(TTrigger trigger)
        {
            TState from;
            TState to;
            lock (_stateLock)
            {
                from = _state;
                if (!_transitions.TryGetValue((from, trigger), out to))
                {
                    return false;
                }

                _state = to;
            }

            Transitioned?.Invoke(this, (from, to));
            _states.Publish(to);
            return true;
        }

        private sealed class StateObservable : IObservable<TState>
        {
            private readonly StateMachineBase<TState, TTrigger> _owner;
            private readonly List<IObserver<TState>> _observers = new List<IObserver<TState>>();

            public StateObservable(StateMachineBase<TState, TTrigger> owner)
            {
                _owner = owner;
            }

            public IDisposable Subscribe(IObserver<TState> observer)
            {
                lock (_observers)
                {
                    _observers.Add(observer);
                }

                observer.OnNext(_owner.State);
                return new Subscription(this, observer);
            }

            public void Publish(TState state)
            {
                IObserver<TState>[] observers;
                lock (_observers)
                {
                    observers = _observers.ToArray();
                }

                foreach (var observer in observers)
                {
                    observer.OnNext(state);
                }
            }

            private sealed class Subscription : IDisposable
            {
                private readonly StateObservable _observable;
                private readonly IObserver<TState> _observer;

                public Subscription(StateObservable observable, IObserver<TState> observer)
                {
                    _observable = observable;
                    _observer = observer;
                }

                public void Dispose()
                {
                    lock (_observable._observers)
                    {
                        _observable._observers.Remove(_observer);
                    }
                }
            }
        }
    }
}
