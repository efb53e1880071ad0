/*
 * Estimates elapsed and remaining time for a download of known size. A one-second System.Timers
 * timer, started by the constructor, counts whole seconds. Callers pass the bytes received so far,
 * and the remaining time comes from the average rate since construction. Reset stops and disposes
 * the timer, which is not restarted afterwards.
 */
using System;

namespace Win_Elite_App
{
    class DownloadEstimator
    {
        private double _bytesToDownload;
        private int _passedSec;
        /// <summary>
        /// Ticks every 1000 ms on a thread-pool thread, not the caller's thread.
        /// </summary>
        private System.Timers.Timer _timer = new System.Timers.Timer(1000);

        public DownloadEstimator(double totalBytesToDownload)
        {
            this._bytesToDownload = totalBytesToDownload;
            this._passedSec = 0;

            _timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
            _timer.AutoReset = true;
            _timer.Enabled = true;
        }

        private void OnTimedEvent(System.Object source, System.Timers.ElapsedEventArgs e)
        {
            _passedSec++;
        }

        public string getPassedTimeString()
        {
            // Hours are not capped, so 100 hours formats as "100:00:00".
            int passingHour = _passedSec / 3600;
            int passingMin = (_passedSec % 3600) / 60;
            int passingSec = _passedSec % 60;
            string passingTime = passingHour.ToString("00") + ":" + passingMin.ToString("00") + ":" + passingSec.ToString("00");
            return passingTime;
        }

        public string getRemainsTimeString(double bytesDownloaded)
        {
            // Equal byte counts fall through to the calculation and yield 0 remaining seconds,
            // shown as "00:00:00".
            if (bytesDownloaded > this._bytesToDownload)
            {
                return "00:00:00";
            }
            else if (_passedSec <= 0)
            {
                return "--:--:--";
            }
            else
            {
                // This is the average rate since start. For example, 25 MB after 10 s is 2.5 MB/s;
                // with 100 MB total, 75 MB remain, giving 30 s or "00:00:30".
                double speedInPerSec = bytesDownloaded / this._passedSec;                
                double remianBytes = this._bytesToDownload - bytesDownloaded;
                if (speedInPerSec <= 0)
                {
                    return "--:--:--";
                }
                else
                {
                    // Truncated to whole seconds.
                    int remainSec = (int) (remianBytes / speedInPerSec);

                    int remainHour = remainSec / 3600;
                    int remainMin = (remainSec % 3600) / 60;
                    int remainSeconds = remainSec % 60;

                    string remainTime = remainHour.ToString("00") + ":" + remainMin.ToString("00") + ":" + remainSeconds.ToString("00");

                    return remainTime;
                }
            }           
        }

        /// <summary>
        /// Returns a fraction from 0 to 1, not a percentage; a total of zero or less yields 0.
        /// </summary>
        public float getPercentage(double bytesDownloaded)
        {
            if (this._bytesToDownload <= 0)
                return 0.0f;
            else if (bytesDownloaded > _bytesToDownload)
                return 1.0f;
            else
                return (float)(bytesDownloaded / _bytesToDownload);
        }

        /// <summary>
        /// The disposed timer is not recreated. While the count is zero, getRemainsTimeString
        /// returns "--:--:--".
        /// </summary>
        public void Reset()
        {
            _timer.Stop();
            _timer.Dispose();
            _passedSec = 0;
        }
    }
}
