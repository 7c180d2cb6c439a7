/*
 * Groups register offsets into runs of consecutive values, so that each run can be read in one
 * request. Range holds a run's bounds, both inclusive, and derives its length from them.
 * ExtractRanges sorts a copy of the offsets and grows the last run while each next offset touches
 * it.
 */
using System;
using System.Collections.Generic;

namespace ET1120
{
    /// <summary>A run of consecutive register offsets, read in one request.</summary>
    public class Range
    {
        public Range(ushort min, ushort max)
        {
            Min = min;
            Max = max;
        }

        public ushort Min { get; private set; }
        public ushort Max { get; private set; }

        public ushort Len
        {
            // Both bounds count, so a run from 3 to 5 has length 5 - 3 + 1 = 3.
            get { return (ushort)(Max - Min + 1); }
        }
    }

    public static class Utils
    {
        /// <summary>The runs of consecutive offsets among those given, in ascending order.</summary>
        public static List<Range> ExtractRanges(ushort[] offsets)
        {
            // The copy is sorted, so the caller's array keeps its order.
            ushort[] sorted = (ushort[])offsets.Clone();
            Array.Sort(sorted);
            List<Range> ranges = new List<Range>();
            foreach (ushort offset in sorted) {
                Range last = ranges.Count > 0 ? ranges[ranges.Count - 1] : null;
                // An offset equal to the last one also meets this test, so duplicates join the
                // run. The + 1 is done in int, so 65535 does not wrap. For example, {9, 3, 5, 4,
                // 9} gives runs 3–5 and 9–9, and an empty array gives an empty list.
                if (last != null && offset <= last.Max + 1)
                    ranges[ranges.Count - 1] = new Range(last.Min, Math.Max(last.Max, offset));
                else
                    ranges.Add(new Range(offset, offset));
            }
            return ranges;
        }
    }
}
