using System;
using System.Collections.Generic;
using UnityEngine;

namespace NativeComm.assets
{
    /// <summary>
    /// Sibling trackers made with the copy constructor share one callback and one list. Each
    /// tracker owns one slot, and the callback gets the average of all slots.
    /// </summary>
    class AssetBundleProgress
    {
        private readonly Action<int> cb;
        private readonly List<int> data;
        private int index = -1;

        /// <summary>
        /// This shares the same list rather than copying it, so the new tracker adds its own slot
        /// to the combined total.
        /// </summary>
        public AssetBundleProgress(AssetBundleProgress p) : this(p.getCB(), p.getData())
        {
        }

        public AssetBundleProgress(Action<int> cb) : this(cb, new List<int>())
        {
        }
        
        private AssetBundleProgress(Action<int> cb, List<int> data)
        {
            this.cb = cb;
            this.data = data;
        }

        private int getTotalProgress()
        {
            float total = data.Count * 100;
            int sum = 0;
            foreach (int progress in data)
            {
                sum += progress;
            }

            if (sum == 0)
            {
                return 0;
            }

            // The slots are averaged as percentages. For example, slots 100 and 50 give a total of
            // 200 and a sum of 150, so 75 is reported.
            return Convert.ToInt32(Math.Round((sum / total) * 100.0f));
        }

        public Action<int> getCB()
        {
            return cb;
        }

        public List<int> getData()
        {
            return data;
        }

        /// <summary>
        /// Stores this instance's progress in the shared list and reports the combined progress
        /// whenever the value changes
        /// </summary>
        public void updateProgress(int progress)
        {
            if (index == -1)
            {
                // if this is first time calling, be sure to capture index so we know where to store progress
                index = data.Count;
                data.Add(0);
            }

            // The callback fires only when this slot's value changes. Repeating the same value
            // reports nothing.
            if (data[index] != progress)
            {
                data[index] = progress;
                cb(getTotalProgress());
            }
        }
    }
}
