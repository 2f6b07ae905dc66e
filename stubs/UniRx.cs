// Stand-in for UniRx's main-thread scheduling, handing on to System.Reactive.
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading;

namespace UniRx {
    /// <summary>
    /// Queues what is posted to the main thread; the host calls Update once a frame to run it.
    /// </summary>
    public static class MainThreadDispatcher {
        private static readonly Queue<(SendOrPostCallback Callback, object State)> Queue = new Queue<(SendOrPostCallback, object)>();
        internal static readonly SynchronizationContext Context = new QueueContext();

        public static void Update() {
            for (var count = Queue.Count; count > 0; count--) {
                var (callback, state) = Queue.Dequeue();
                callback(state);
            }
        }

        private class QueueContext : SynchronizationContext {
            public override void Post(SendOrPostCallback d, object state) => Queue.Enqueue((d, state));
        }
    }

    public static class MainThreadExtensions {
        public static IObservable<T> ObserveOnMainThread<T>(this IObservable<T> source) => source.ObserveOn(MainThreadDispatcher.Context);
    }
}
