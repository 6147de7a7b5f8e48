/*
 * Counts elapsed hours, minutes and seconds from a starting span and keeps an H:MM:SS display
 * string current. A System.Threading.Timer is created disabled; Start makes it call OnTick every
 * second and Stop disables it again. ResetTo loads the counters and runs one tick at once. Each
 * tick carries seconds into minutes and minutes into hours, rebuilds the display, then raises
 * ticked for handlers added through AddTicked.
 */
using System;
using System.Threading;

namespace Clock {
    public class UptimeClock {
        const int TickIntervalMs = 1000;
        int seconds;
        int minutes;
        int hours;
        readonly Timer timer;
        private string display;
        private event Action ticked;

        public string GetDisplay() => display;
        private void SetDisplay(string value) => display = value;
        public void AddTicked(Action value) {
            lock (this)
                ticked += value;
        }
        public void RemoveTicked(Action value) {
            lock (this)
                ticked -= value;
        }

        public UptimeClock() {
            timer = new Timer(OnTick, null, Timeout.Infinite, Timeout.Infinite);
            ResetTo(new TimeSpan());
        }
        public void Start() {
            timer.Change(TickIntervalMs, TickIntervalMs);
        }
        public void Stop() {
            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
        public void ResetTo(TimeSpan timeSpan) {
            seconds = timeSpan.Seconds;
            minutes = timeSpan.Minutes;
            // TotalHours folds whole days into hours, so a span of 1 day 2 hours starts the hour
            // counter at 26.
            hours = (int)timeSpan.TotalHours;
            OnTick(timer);
        }
        private void OnTick(object state) {
            if (seconds < 59)
                seconds++;
            else {
                seconds = 0;
                if (minutes < 59)
                    minutes++;
                else {
                    minutes = 0;
                    hours++;
                }
            }
            var hoursText = hours < 100 ? hours.ToString("00") : hours.ToString();
            SetDisplay(hoursText + ":" + minutes.ToString("00") + ":" + seconds.ToString("00"));
            ticked?.Invoke();
        }
    }
}
