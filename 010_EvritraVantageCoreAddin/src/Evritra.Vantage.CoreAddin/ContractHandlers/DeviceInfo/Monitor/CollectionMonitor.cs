/*
 * Supplies PDH query handling for monitors that read wildcard counters. The constructor opens one
 * query, and subclasses add their counters to Query and call PdhCollectQueryData. The Sample
 * methods then turn a counter's instance array into a dictionary from instance name to value.
 * Dispose closes and releases the query, so a subclass disposes its own counters first and then
 * calls the base.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Vanara.Extensions;
using Vanara.PInvoke;
using static Vanara.PInvoke.Pdh;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.DeviceInfo.Monitor
{
    internal abstract class CollectionMonitor : IDisposable
    {
        private readonly SafePDH_HQUERY _query;

        protected CollectionMonitor()
        {
            PdhOpenQuery(null, IntPtr.Zero, out _query);
        }

        protected SafePDH_HQUERY Query => _query;

        public virtual void Dispose()
        {
            var query = new PDH_HQUERY(_query.DangerousGetHandle());
            PdhCloseQuery(query);
            _query.Dispose();
        }

        /// <summary>
        /// Same as Sample, but keeps only entries whose value is above zero, so idle or negative
        /// instances never appear in the result.
        /// </summary>
        protected Dictionary<string, double> SampleSkipZero(SafePDH_HCOUNTER counter)
        {
            uint bufferSize = 0;
            // The first call passes no buffer, so PDH only reports the byte size needed for all
            // items and their name strings; the second call fills a buffer of that size.
            PdhGetFormattedCounterArray(counter, PDH_FMT.PDH_FMT_DOUBLE, ref bufferSize,
                out var itemCount, IntPtr.Zero);
            var buffer = Marshal.AllocHGlobal((int)bufferSize);
            PdhGetFormattedCounterArray(counter, PDH_FMT.PDH_FMT_DOUBLE, ref bufferSize,
                out itemCount, buffer);

            var dic = new Dictionary<string, double>();

            for (var index = 0; index < itemCount; index++)
            {
                // Items lie back to back at ItemSize stride, and szName is marshalled into a
                // managed string here, before the buffer is freed.
                var item = buffer.ToStructure<PDH_FMT_COUNTERVALUE_ITEM>(default, index * ItemSize);
                if (item.FmtValue.doubleValue > 0) dic[item.szName] = item.FmtValue.doubleValue;
            }

            Marshal.FreeHGlobal(buffer);

            return dic;
        }

        protected Dictionary<string, double> Sample(SafePDH_HCOUNTER counter)
        {
            uint bufferSize = 0;
            PdhGetFormattedCounterArray(counter, PDH_FMT.PDH_FMT_DOUBLE, ref bufferSize,
                out var itemCount, IntPtr.Zero);
            var buffer = Marshal.AllocHGlobal((int)bufferSize);
            PdhGetFormattedCounterArray(counter, PDH_FMT.PDH_FMT_DOUBLE, ref bufferSize,
                out itemCount, buffer);

            var dic = new Dictionary<string, double>();

            for (var index = 0; index < itemCount; index++)
            {
                var item = buffer.ToStructure<PDH_FMT_COUNTERVALUE_ITEM>(default, index * ItemSize);
                // A repeated instance name overwrites the value stored earlier.
                dic[item.szName] = item.FmtValue.doubleValue;
            }

            Marshal.FreeHGlobal(buffer);

            return dic;
        }

        private static readonly int ItemSize = Marshal.SizeOf<PDH_FMT_COUNTERVALUE_ITEM>();
    }
}
