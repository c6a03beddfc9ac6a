/*
 * Groups incoming driver messages into batches. A new batch starts when the last one holds 100000
 * messages, or when a message's TransactionTime is more than half a second past the latest time
 * seen. GetMessageParts hands every batch except the newest to the caller. It also hands over the
 * newest batch, but only when that batch is non-empty and the clock has moved more than half a
 * second past prevTime; otherwise the batch stays to collect more messages. The PrevTime methods
 * let callers shift that reference time to hold back or allow flushing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EaseFilterApi;

namespace DalneVia.EaseFilter
{
    public class EaseFilterMessageLog
    {
        private List<List<MessageSendData>> items;
        /// <summary>
        /// Latest TransactionTime added, or a time set through the PrevTime methods.
        /// GetMessageParts compares it with DateTime.ToFileTime, so it is treated as 100-nanosecond
        /// file time.
        /// </summary>
        private long prevTime;

        public static bool IsSameTime(long time1, long time2)
        {
            if (Math.Abs(time1 - time2) < 5000000) // 0.5 с.
            {
                return true;
            }
            return false;
        }

        public static bool IsSameTime(DateTime time1, DateTime time2)
        {
            if (Math.Abs((time1 - time2).TotalMilliseconds) < 500)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// One-sided test: true only when time1 is ahead of time2 by more than the threshold, so a
        /// negative difference returns false.
        /// </summary>
        public static bool IsGreaterTime(long time1, long time2)
        {
            if ((time1 - time2) > 5000000) // 0.5 с.
            {
                return true;
            }
            return false;
        }

        public EaseFilterMessageLog()
        {
            items = new List<List<MessageSendData>>();
            prevTime = 0;
        }

        public void Clear()
        {
            items.Clear();
            prevTime = 0;
        }

        public void Add(ref MessageSendData message)
        {
            List<MessageSendData> list = items.Count > 0 ? items[items.Count - 1] : null;
            // After Clear, prevTime is 0, so the first message with a real timestamp exceeds the
            // threshold and opens a new batch.
            if (list == null || (list.Count >= 100000) || IsGreaterTime(message.TransactionTime, prevTime))
            {
                list = new List<MessageSendData>();
                items.Add(list);
            }

            list.Add(message);

            // prevTime only moves forward, so a message with an earlier timestamp does not pull it
            // back.
            if (message.TransactionTime > prevTime)
            {
                prevTime = message.TransactionTime;
            }
        }

        public List<List<MessageSendData>> GetMessageParts()
        {
            List<List<MessageSendData>> result = new List<List<MessageSendData>>();
            for (int i = 0; i < (items.Count - 1); i++)
            {
                result.Add(items[i]);
            }
            List<MessageSendData> lastList = items.Count > 0 ? items[items.Count - 1] : null;
            // The internal list is emptied first, so the newest batch is either put back as the
            // only item or returned to the caller.
            items.Clear();
            if (lastList != null)
            {
                long currentTime = DateTime.Now.ToFileTime();
                if ((lastList.Count <= 0) || !IsGreaterTime(currentTime, prevTime))
                {
                    items.Add(lastList);
                }
                else
                {
                    result.Add(lastList);
                }
            }
            return result;
        }

        public void IncreasePrevTime(long time)
        {
            // Sets the reference ahead of now by the given file-time amount, so GetMessageParts
            // keeps the newest batch until the clock passes that point by more than half a second.
            prevTime = DateTime.Now.ToFileTime() + time;
        }

        public void PrevTimeToCurrent()
        {
            prevTime = DateTime.Now.ToFileTime();
        }

        public void PrevTimeToZero()
        {
            prevTime = 0;
        }

        public List<MessageSendData> LastList
        {
            get
            {
                return (items.Count > 0 ? items[items.Count - 1] : null);
            }
        }
    }
}
