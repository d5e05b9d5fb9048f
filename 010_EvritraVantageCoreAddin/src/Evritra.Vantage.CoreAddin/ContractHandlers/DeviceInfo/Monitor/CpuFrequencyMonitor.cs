/*
 * Estimates the current average CPU frequency in GHz from the kernel's per-processor
 * performance-state hit counters. The constructor reads the processor count, each processor's
 * maximum MHz and a first snapshot of the state distributions. Each Update takes a new snapshot
 * and weights every state's percentage of maximum frequency by the hits it gained since the
 * previous snapshot. It then keeps the new snapshot as the baseline for the next call. The nested
 * classes parse the raw buffer: a header holding a count and per-processor offsets, then for each
 * processor a state count followed by fixed-size hit records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.DeviceInfo.Monitor
{
    public class CpuFrequencyMonitor
    {
        private readonly uint[] _maxFrequencies;
        private readonly int _processCount;
        private StateDistribution[] _prevDistributions;

        public CpuFrequencyMonitor()
        {
            var array = GetPerformanceDistribution();
            var dis = new PerformanceDistribution(array);
            _processCount = dis.ProcessorCount;
            _maxFrequencies = GetMaxFrequency(_processCount);
            _prevDistributions = GetStateDistributions(array).ToArray();
        }

        public double Update()
        {
            var curDistributions = GetStateDistributions(GetPerformanceDistribution()).ToArray();
            // Example: one processor with MaxMhz 3000 that gains 10 hits at 100% and 10 hits at
            // 50% gives (10*100*3000 + 10*50*3000)/(100*20) = 2250 MHz, which is returned as 2.25.
            var fraction = CalculateFraction(curDistributions, _prevDistributions) / 1000.0; //GHz
            _prevDistributions = curDistributions;
            return fraction;
        }

        private static byte[] GetPerformanceDistribution()
        {
            IntPtr buffer = IntPtr.Zero;
            var returnLength = 0;
            // Called first with a zero length only to learn the required size in returnLength; the
            // second call fills a buffer of that size, which is then copied to managed memory and
            // freed.
            NativeMethods.NtQuerySystemInformation(NativeMethods.SystemProcessorPerformanceDistribution, buffer,
                returnLength, out returnLength);
            buffer = Marshal.AllocHGlobal(returnLength);
            NativeMethods.NtQuerySystemInformation(NativeMethods.SystemProcessorPerformanceDistribution, buffer,
                returnLength, out returnLength);
            var array = new byte[returnLength];
            Marshal.Copy(buffer, array, 0, returnLength);
            Marshal.FreeHGlobal(buffer);
            return array;
        }

        private static uint[] GetMaxFrequency(int procCount)
        {
            var infos = new NativeMethods.ProcessorPowerInformation[procCount];
            // Requests one ProcessorPowerInformation record per processor and keeps only MaxMhz,
            // indexed in the same processor order as the distributions.
            NativeMethods.NtPowerInformation(NativeMethods.ProcessorInformation, IntPtr.Zero, 0, infos,
                infos.Length *
                Marshal.SizeOf(typeof(NativeMethods.ProcessorPowerInformation)));
            return infos.Select(it => it.MaxMhz).ToArray();
        }

        private static IEnumerable<StateDistribution> GetStateDistributions(byte[] array)
        {
            var dis = new PerformanceDistribution(array);
            for (var i = 0; i < dis.ProcessorCount; i++)
            {
                // Each processor's block starts with its processor number and state count. The
                // slice taken is that 8-byte header plus StateCount 16-byte records, but never
                // less than StateDistribution.Size bytes.
                var stateCount = BitConverter.ToInt32(array, dis.OffSets[i] + 4);
                var state = new StateDistribution(array.Skip(dis.OffSets[i])
                    .Take(Math.Max(StateDistribution.Size, 8 + HitCount.Size * stateCount)).ToArray());
                yield return state;
            }
        }

        private double CalculateFraction(StateDistribution[] curDistribution, StateDistribution[] prevDistributions)
        {
            ulong hits = 0;
            double freq = 0;
            for (var cpu = 0; cpu < _processCount; cpu++)
                for (var i = 0; i < curDistribution[cpu].StateCount; i++)
                {
                    // Loops over the current snapshot's StateCount and relies on the previous
                    // snapshot having at least that many states for the same processor.
                    var curHitCount = curDistribution[cpu].States[i].Hits - prevDistributions[cpu].States[i].Hits;
                    var curFrequency = curDistribution[cpu].States[i].PercentFrequency;
                    hits += curHitCount;
                    freq += curHitCount * curFrequency * _maxFrequencies[cpu];
                }
            // Returns 0 when no new hits were recorded, for example when Update runs again before
            // any counter has advanced.
            return hits == 0 ? 0 : freq / (100 * hits);
        }

        internal static class NativeMethods
        {
            internal static readonly int ProcessorInformation = 11;

            internal static readonly int SystemProcessorPerformanceDistribution = 100;

            private const string NtDll = "ntdll.dll";

            [DllImport(NtDll)]
            internal static extern uint NtPowerInformation
            (
                int level,
                IntPtr lpInputBuffer,
                int nInputBufferSize,
                [Out] ProcessorPowerInformation[] lpOutputBuffer,
                int nOutputBufferSize
            );

            [DllImport(NtDll)]
            internal static extern uint NtQuerySystemInformation
            (
                int systemInformationClass,
                IntPtr systemInformation,
                int systemInformationLength,
                out int returnLength
            );

            internal struct ProcessorPowerInformation
            {
                public uint Number;
                public uint MaxMhz;
                public uint CurrentMhz;
                public uint MhzLimit;
                public uint MaxIdleState;
                public uint CurrentIdleState;
            }
        }

        internal class PerformanceDistribution
        {
            public PerformanceDistribution(byte[] array)
            {
                // Reads the buffer as 32-bit integers: element 0 is the processor count, and the
                // next ProcessorCount elements are the byte offsets of each processor's block.
                var intArray = new int[array.Length / 4];
                Buffer.BlockCopy(array, 0, intArray, 0, array.Length);
                ProcessorCount = intArray[0];
                OffSets = intArray.Skip(1).Take(ProcessorCount).ToArray();
            }

            public int ProcessorCount { get; }

            public int[] OffSets { get; }
        }

        internal class StateDistribution
        {
            public const int Size = 40;

            public StateDistribution(byte[] array)
            {
                var intArray = new int[2];
                // Bytes 0-3 hold the processor number and bytes 4-7 hold the state count; the hit
                // records follow from byte 8.
                Buffer.BlockCopy(array, 0, intArray, 0, 2 * 4);
                ProcessorNumber = intArray[0];
                StateCount = intArray[1];
                var hitList = new List<HitCount>();
                for (var i = 0; i < StateCount; i++)
                    hitList.Add(new HitCount(array.Skip(8 + HitCount.Size * i).Take(HitCount.Size).ToArray()));
                States = hitList.ToArray();
            }

            public int ProcessorNumber { get; }

            public int StateCount { get; }

            public HitCount[] States { get; }
        }

        internal class HitCount
        {
            public const int Size = 16;

            public HitCount(byte[] array)
            {
                var uintArray = new ulong[1];
                // Hits comes from the first four bytes of the 16-byte record, and PercentFrequency
                // comes from byte 8.
                Buffer.BlockCopy(array, 0, uintArray, 0, 4);
                Hits = uintArray[0];
                PercentFrequency = array[8];
            }

            public ulong Hits { get; }

            public byte PercentFrequency { get; }
        }
    }
}
