// Stand-in for the ElvoMex core library (outside code): the shared model, its events, the finite-state
// machine, the client interface, utils and translations, with only the members the game calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalmeNo.Internal.Proto.Stellar;

namespace org.ElvoMex.Core.Model {
    /// <summary>A key-value store shared by the seats, with its event manager.</summary>
    public class DynamicModel {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public EventManager EventManager { get; } = new EventManager();

        public T Get<T>(string key) => Get(key, default(T));
        public T Get<T>(string key, T defaultValue) => _values.TryGetValue(key, out var value) && value is T typed ? typed : defaultValue;
        public int GetInt(string key) => Get<int>(key);
        public long GetLong(string key) => Get<long>(key);
        public bool GetBool(string key) => Get<bool>(key);

        public void Set(string key, object value) {
            _values[key] = value;
        }
    }

    /// <summary>Calls every handler bound to an event name with the invoked arguments.</summary>
    public class EventManager {
        private readonly Dictionary<string, List<Delegate>> _handlers = new Dictionary<string, List<Delegate>>();

        public void Bind(string name, Delegate handler) {
            if (!_handlers.TryGetValue(name, out var list)) _handlers[name] = list = new List<Delegate>();
            list.Add(handler);
        }

        public void Invoke(string name, params object[] args) {
            if (!_handlers.TryGetValue(name, out var list)) return;
            foreach (var handler in list.ToArray()) handler.DynamicInvoke(args);
        }
    }
}

namespace org.ElvoMex.Core {
    using org.ElvoMex.Core.Model;
    using UnityEngine;

    public static class Settings {
        public static DynamicModel Model { get; set; } = new DynamicModel();

        public static void AutoBind(this MonoBehaviour owner, string name, Action handler) => Model.EventManager.Bind(name, handler);
        public static void AutoBind<T>(this MonoBehaviour owner, string name, Action<T> handler) => Model.EventManager.Bind(name, handler);
        public static void AutoBind<T1, T2, T3>(this MonoBehaviour owner, string name, Action<T1, T2, T3> handler) => Model.EventManager.Bind(name, handler);
    }
}

namespace org.ElvoMex.Core.FiniteStateMachine {
    using org.ElvoMex.Core.Model;

    /// <summary>Runs one state at a time: its enters and exits on a change, its timers on Update.</summary>
    public class FSM {
        private readonly Dictionary<string, AState> _states = new Dictionary<string, AState>();
        private AState _current;
        internal int Changes;
        public string CurrentStateName { get; private set; }

        public void Add(AState state, string name) {
            state.Parent = this;
            _states[string.IsNullOrEmpty(name) ? state.StateName : name] = state;
        }

        /// <summary>Changes to the named state; a change to the current one is made only when forced.</summary>
        public void Change(string name, bool force) {
            if (name == CurrentStateName && !force) return;
            var change = ++Changes;
            _current?.Run(_current.Exits, change);
            _current = _states[name];
            CurrentStateName = name;
            _current.Enter(change);
        }

        public void Invoke(string name, params object[] args) => _current?.Events.Invoke(name, args);

        public void Update(float deltaTime) => _current?.Tick(deltaTime);
    }

    public abstract class AState {
        private class Timer {
            public Action Action;
            public float Interval, Delay, Next;
        }

        private readonly List<Action> _enters = new List<Action>();
        private readonly List<Timer> _timers = new List<Timer>();
        private float _time;
        internal readonly List<Action> Exits = new List<Action>();
        internal readonly EventManager Events = new EventManager();
        public abstract string StateName { get; }
        public FSM Parent { get; internal set; }

        public void AddEnter(Action action) => _enters.Add(action);
        public void AddExit(Action action) => Exits.Add(action);
        /// <summary>Runs the action once, delay seconds after the enter.</summary>
        public void AddOne(Action action, float delay) => AddLoop(action, float.PositiveInfinity, delay);
        /// <summary>Runs the action delay seconds after the enter, then every interval seconds.</summary>
        public void AddLoop(Action action, float interval, float delay) => _timers.Add(new Timer { Action = action, Interval = interval, Delay = delay });
        public void Bind(string name, Action handler) => Events.Bind(name, handler);
        public void Bind<T>(string name, Action<T> handler) => Events.Bind(name, handler);
        public void Bind<T1, T2>(string name, Action<T1, T2> handler) => Events.Bind(name, handler);

        internal void Enter(int change) {
            _time = 0;
            foreach (var timer in _timers) timer.Next = timer.Delay;
            Run(_enters, change);
        }

        /// <summary>Runs the actions in order until one of them changes the state.</summary>
        internal void Run(List<Action> actions, int change) {
            foreach (var action in actions) {
                action();
                if (Parent.Changes != change) return;
            }
        }

        internal void Tick(float deltaTime) {
            _time += deltaTime;
            var change = Parent.Changes;
            foreach (var timer in _timers) {
                if (_time < timer.Next) continue;
                timer.Next += timer.Interval;
                timer.Action();
                if (Parent.Changes != change) return;
            }
        }
    }
}

namespace org.ElvoMex.Core.Interface {
    public interface IGameClientRequester<TRequest> {
        IObservable<PClientResponse> Request(TRequest request, PClientRequest balances);
    }
}

namespace org.ElvoMex.Core.Utils {
    public static class ArrayExtensions {
        public static int IndexOf<T>(this T[] array, T item) => Array.IndexOf(array, item);
    }
}

namespace org.ElvoMex.Tools.Internal {
    /// <summary>Texts from the game's translation.txt, one key=text a line; an unknown key is its own text.</summary>
    public class Translation {
        public static readonly Translation Text = new Translation(Path.Combine(AppContext.BaseDirectory, "translation.txt"));
        private readonly Dictionary<string, string> _texts;

        private Translation(string path) {
            _texts = (File.Exists(path) ? File.ReadAllLines(path) : new string[0])
                .Select(line => line.Split('=', 2)).Where(pair => pair.Length == 2)
                .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());
        }

        public string Get(string key) => _texts.TryGetValue(key, out var text) ? text : key;
    }
}
