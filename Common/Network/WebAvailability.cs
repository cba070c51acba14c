/*
 * Tracks whether a fixed public web address answers. Once started, it probes every 500 ms and
 * raises Changed only when the result flips. The constructor runs one blocking probe to set the
 * starting state. The timer ticks on thread-pool threads, so Changed handlers run there. Every
 * probe uses one WebClient, which also serves as the lock between timer ticks and direct calls.
 */
using System.Net;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Common.Network
{
    public class WebAvailability
    {
        private readonly Timer _timer;
        private bool _lastState;
        private readonly WebClient _webClient;

        public event ChangedEventHandler Changed;

        public delegate void ChangedEventHandler(bool reachable);

        public WebAvailability()
        {
            _webClient = new WebClient();

            _lastState = WebAreYouHere();

            _timer = new Timer(500);
            _timer.Elapsed += OnTick;
        }

        public void start()
        {
            if (_timer == null) return;

            _timer.Enabled = true;
        }

        public void stop()
        {
            if (_timer == null) return;

            _timer.Enabled = false;
        }

        public bool WebAreYouHere()
        {
            // The shared client takes one request at a time, so probes are serialized on it.
            lock (_webClient)
            {
                try
                {
                    // Any failure reports false, such as no network, a name lookup error or a
                    // non-success HTTP status.
                    using (_webClient.OpenRead("http://www.google.com"))
                        return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        private void OnTick(object source, ElapsedEventArgs e)
        {
            // With no subscriber, no probe runs and _lastState is not updated. The first tick
            // after subscribing therefore compares with the last recorded state.
            if (Changed == null) return;

            // A tick that comes while the previous probe still runs is skipped.
            if (!Monitor.TryEnter(_webClient)) return;
            try
            {
                // WebAreYouHere locks the same object again. Monitor locks are reentrant, so this
                // thread does not block itself.
                bool reachable = WebAreYouHere();
                if (_lastState != reachable) Changed.Invoke(reachable);
                _lastState = reachable;
            }
            finally
            {
                Monitor.Exit(_webClient);
            }
        }
    }
}
