/*
 * Collects scan progress counters, decides when a change is big enough to report, and leaves a
 * snapshot in request for a background thread that sends it to the server about once a second.
 * Each setter runs under lockObject, compares the new value with the value last copied into
 * request and raises readyToSend; the thread takes and clears that flag under the same lock, then
 * sends outside it. Start must run before anything is sent, and Stop ends the loop. On a
 * one-time-scan license the thread also reports scan completion once the first scan has finished
 * and the queues are empty.
 */
using DalneVia.Common;
using Entities;
using System;
using System.Threading;

namespace DalneVia.Helpers
{
    [System.Diagnostics.DebuggerDisplay("TotalCount={TotalCount}, PendingCount={PendingCount}, ContentPendingCount={ContentPendingCount}, EncryptPendingCount={EncryptPendingCount}")]
    public class ProgressSender
    {
        public ProgressSender()
        {
            request = new AgentProgressRequest();
            sendThread = null;
            active = false;
            lockObject = new object();
            OnException = null;
            Clear();
        }

        private AgentProgressRequest request;
        /// <summary>
        /// Set by ToSend and consumed by the send thread, so several ToSend calls between two
        /// passes of the loop produce a single send.
        /// </summary>
        private bool readyToSend;
        private Thread sendThread;
        /// <summary>
        /// Read by the send loop and by SmartSleep; clearing it in Stop makes the thread leave
        /// within about 100 ms of sleep, or after the pass it is in.
        /// </summary>
        private bool active;
        private object lockObject;

        private void Clear()
        {
            TotalCount = null;
            PendingCount = null;
            ContentPendingCount = null;
            EncryptPendingCount = null;
            ContentUploadPendingCount = null;
            FirstScanFinished = false;
            ToSendCount = 0;
            SendCount = 0;
            readyToSend = false;
        }

        public void Start()
        {
            // Counters set before Start are discarded here.
            Clear();
            active = true;
            sendThread = new Thread(SendThreadExecute);
            sendThread.Start();
        }

        public void Stop()
        {
            active = false;

            if (sendThread != null)
            {
                // Blocks until the loop sees active as false, which can include a send already
                // under way.
                sendThread.Join();
                sendThread = null;
            }
        }

        private bool AllIsSet()
        {
            if (TotalCount != null && PendingCount != null && ContentPendingCount != null && EncryptPendingCount != null)
                return true;
            return false;
        }

        /// <summary>
        /// Takes the largest counter, not their sum; a null counter compares false and is skipped.
        /// With Total 500 and Pending 800 the result is 800.
        /// </summary>
        private int CalculateTotal()
        {
            int total = 0;

            if (TotalCount > total)
                total = TotalCount.Value;

            if (PendingCount > total)
                total = PendingCount.Value;

            if (ContentPendingCount > total)
                total = ContentPendingCount.Value;

            if (EncryptPendingCount > total)
                total = EncryptPendingCount.Value;

            return total;
        }

        /// <summary>
        /// The tolerance shrinks as the total grows: with 800 items a change must exceed 5%, i.e.
        /// 40 items, while with 200000 it must exceed 1%, i.e. 2000.
        /// </summary>
        private double GetDeltaPercent(int total)
        {
            if (total <= 1000) return 0.05;
            if (total <= 5000) return 0.04;
            if (total <= 10000) return 0.03;
            if (total <= 100000) return 0.02;
            return 0.01;
        }

        /// <summary>
        /// oldSent is the value last copied into request, so drift is measured against the last
        /// reported figure rather than the previous setter call, and small steps add up until they
        /// pass the tolerance. The first value of a counter, once all four are set, sends at once.
        /// </summary>
        private bool SendNeed(int? oldValue, int oldSent, int newValue)
        {
            if (oldValue == newValue)
                return false;

            if (AgentGlobal.OfflineMode)
                return false;

            if (!AllIsSet())
                return false;

            if (oldValue == null)
                return true;

            int total = CalculateTotal();
            if (total == 0)
                return false;

            double newPercent = (double)oldSent / total;
            if (newPercent > 1.0)
                newPercent = 1.0;

            double newPercent2 = (double)newValue / total;
            if (newPercent2 > 1.0)
                newPercent2 = 1.0;

            double deltaPercent = GetDeltaPercent(total);

            // A drop from a nonzero share to zero always sends, so an emptied queue is reported
            // even below the tolerance: total 800, last sent 20 (2.5%), new 0 still sends.
            if (newPercent != 0.0 && newPercent2 == 0.0)
                return true;

            // With total 1000 and oldSent 500, a new value of 449 gives a difference of 0.051 and
            // sends, while 450 gives exactly 0.05 and does not.
            if (Math.Abs(newPercent2 - newPercent) > deltaPercent)
                return true;

            return false;
        }

        public event Action<Exception> OnException;

        public int? TotalCount { get; private set; }
        public int? PendingCount { get; private set; }
        public int? ContentPendingCount { get; private set; }
        public int? EncryptPendingCount { get; private set; }
        public int? ContentUploadPendingCount { get; private set; }
        public bool FirstScanFinished { get; private set; }
        public int ToSendCount { get; private set; }
        public int SendCount { get; private set; }

        public void SetTotalCount(int value)
        {
            lock (lockObject)
            {
                int? oldValue = TotalCount;
                TotalCount = value;

                // TotalCount sends only on its first assignment, when it completes the set; later
                // changes send nothing by themselves but alter the total that the other setters
                // measure against.
                if (!AgentGlobal.OfflineMode && AllIsSet() && oldValue == null)
                    ToSend("Total");
            }
        }

        private void ToSend(string reason)
        {
            // Needs Pending, Content and Encrypt to be non-null, which every caller ensures
            // through AllIsSet.
            request.PendingCount = PendingCount.Value;
            request.ContentPendingCount = ContentPendingCount.Value;
            request.EncryptPendingCount = EncryptPendingCount.Value;
            readyToSend = true;
            ToSendCount++;
        }

        public void SetPendingCount(int value)
        {
            lock (lockObject)
            {
                int? oldValue = PendingCount;
                PendingCount = value;

                if (SendNeed(oldValue, request.PendingCount, value))
                    ToSend("Pending");
            }
        }

        public void SetContentPendingCount(int value)
        {
            lock (lockObject)
            {
                int? oldValue = ContentPendingCount;
                ContentPendingCount = value;

                if (SendNeed(oldValue, request.ContentPendingCount, value))
                    ToSend("Content");
            }
        }

        public void SetEncryptPendingCount(int value)
        {
            lock (lockObject)
            {
                int? oldValue = EncryptPendingCount;
                EncryptPendingCount = value;

                if (SendNeed(oldValue, request.EncryptPendingCount, value))
                    ToSend("Encrypt");
            }
        }

        /// <summary>
        /// This counter never triggers a send; it is only used by the completion check in the send
        /// loop.
        /// </summary>
        public void SetContentUploadPendingCount(int value)
        {
            lock (lockObject)
            {
                ContentUploadPendingCount = value;
            }
        }

        public void SetFirstScanFinished()
        {
            lock (lockObject)
            {
                FirstScanFinished = true;
            }
        }

        /// <summary>
        /// Sleeps in 100 ms steps and drops any remainder: 1000 gives 10 steps, 250 gives 2, and
        /// anything under 100 gives none.
        /// </summary>
        public void SmartSleep(int interval)
        {
            int step = 100;
            for (int i = 0; i < interval / step; i++)
            {
                if (!active)
                    break;

                Thread.Sleep(step);
            }
        }

        private void SendScanIsCompleted()
        {
            ServerApi.SendScanIsCompleted();
            AgentGlobal.Log.AddLine("ScanIsCompleted request was sent", "main");
        }

        private void SendThreadExecute()
        {
            while (active)
            {
                try
                {
                    bool needSend = false;

                    lock (lockObject)
                    {
                        // Reading and clearing the flag in one lock keeps a ToSend that lands
                        // between the two steps from being lost.
                        needSend = readyToSend;
                        readyToSend = false;
                    }

                    if (needSend)
                    {
                        ServerApi.SendProgressRequest(request);
                        SendCount++;

                        if (SendCount == 1)
                            AgentGlobal.Log.AddLine(string.Format("!!! First send progress. Pending {0}, Content {1}, Encrypt {2}", request.PendingCount, request.ContentPendingCount, request.EncryptPendingCount), "main");
                    }

                    var device = ServerApi.Settings.Device;

                    // Completion is reported at most once, because LastScanDate is set after the
                    // request and later passes skip this branch. A null counter does not equal 0,
                    // so all three counters must have been set.
                    if (ServerApi.Settings.IsOneTimeScanLicense())
                    {
                        if (!device.LastScanDate.HasValue)
                        {
                            if (FirstScanFinished)
                            {
                                if (PendingCount == 0 && ContentPendingCount == 0 && ContentUploadPendingCount == 0)
                                {
                                    SendScanIsCompleted();
                                    device.LastScanDate = DateTime.UtcNow;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception ends the thread: sendThread is cleared so Stop does not join
                    // it, active stays true, and the exception goes to OnException subscribers.
                    sendThread = null;

                    if (OnException != null)
                        OnException(e);

                    break;
                }

                SmartSleep(1000);
            }
        }

        /// <summary>
        /// Returns the completed share (total - pending) / total * 100, or -1 when pending is
        /// unknown or total is zero. It is kept off 0 and off 100 until the queue is empty: with
        /// total 1000, pending 995 gives 0.5 and returns 1, pending 5 gives 99.5 and returns 99,
        /// and pending 0 returns 100.
        /// </summary>
        private int CalculatePercent(int totalCount, int? pendingCount)
        {
            if (pendingCount != null && totalCount != 0)
            {
                double percent = (totalCount - pendingCount.Value) / (double)totalCount * 100.0;

                if (percent < 1.0)
                    return 1;

                if (percent > 99.0 && percent < 100.0)
                    return 99;

                return (int)Math.Round(percent, 0);
            }

            return -1;
        }

        /// <summary>
        /// Skips negative entries, which mark an unknown percentage, and returns -1 only if all of
        /// them are unknown.
        /// </summary>
        private int GetMinPercent(params int[] percents)
        {
            int result = -1;

            foreach (int percent in percents)
            {
                if (percent >= 0)
                {
                    if (result < 0 || percent < result)
                        result = percent;
                }
            }

            return result;
        }

        /// <summary>
        /// The slowest queue sets the figure: with total 1000, pending 100, content 400 and encrypt
        /// unknown, this gives min(90, 60) = 60.
        /// </summary>
        public int CalculateTotalPercent()
        {
            int total = CalculateTotal();
            int percent1 = CalculatePercent(total, PendingCount);
            int percent2 = CalculatePercent(total, ContentPendingCount);
            int percent3 = CalculatePercent(total, EncryptPendingCount);

            return GetMinPercent(percent1, percent2, percent3);
        }
    }
}
