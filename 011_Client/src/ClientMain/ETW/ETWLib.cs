/*
 * Registers an Event Tracing for Windows provider and writes string messages as events through it.
 * Init registers the provider with an empty enable callback and wraps the returned registration
 * handle in a SafeHandle that unregisters it when released. LogMessage copies the string into
 * unmanaged memory as null-terminated UTF-16 and sends it as the single payload field of one fixed
 * event descriptor. Init must run before LogMessage, because until then the handle field is null
 * and LogMessage dereferences it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;

namespace Tvsu.ETW
{
    public sealed class ETWLib
    {
        /// <summary>
        /// Holds the ulong registration handle in its own field and passes IntPtr.Zero to the base,
        /// so validity depends on that field and not on the SafeHandle's handle slot; ownsHandle is
        /// true, so ReleaseHandle runs when the handle is disposed or finalized.
        /// </summary>
        private sealed class EventRegSafeHandle : 
            SafeHandle
        {
            private readonly ulong evtRegHandle;
            public EventRegSafeHandle(ulong handle) : 
                base(IntPtr.Zero, true)
            {
                this.evtRegHandle = handle;
            }
            
            public override bool IsInvalid => this.evtRegHandle == 0UL;
            
            internal ulong UnsafeValue => this.evtRegHandle;
            
            /// <summary>
            /// A zero handle has nothing to unregister and counts as a successful release;
            /// otherwise success means EventUnregister returned 0.
            /// </summary>
            protected override bool ReleaseHandle()
            {
                if (this.IsInvalid)
                {
                    return true;
                }
                return EtwNativeMethods.EventUnregister(this.evtRegHandle) == 0U;
            }
        }

        private EventRegSafeHandle evtRegHandle = null;
        internal Guid ProviderGuid = new Guid("B7775B99-C98C-4E9F-B2BA-AD07DE2B8EB0");
        private EventDescriptor TransferEvent = new EventDescriptor(1, 0, 0, 4, 0, 0, 0x5UL);

        public ETWLib()
        {
        }

        // Init
        public int Init()
        {
            ulong evtRegLocalHandle = 0;
            // The callback is empty, so the provider does not react when sessions enable or
            // disable it; the handle is wrapped whatever result EventRegister returns, and that
            // result goes back to the caller.
            int result = EtwNativeMethods.EventRegister(ref this.ProviderGuid, (ref Guid sourceId, uint isEnabled, byte level, ulong matchAnyKeywords, ulong matchAllKeywords, ref EventFilterDescriptor filterData, IntPtr callbackContext) =>
             {
             }, IntPtr.Zero, out evtRegLocalHandle);
            this.evtRegHandle = new EventRegSafeHandle(evtRegLocalHandle);

            return result;
        }
  
        unsafe public int LogMessage(String param)
        {
            EventDataDescriptor* eventData = stackalloc EventDataDescriptor[1];
            if (eventData == null)
            {
                return 1; 
            }

            // One extra char for the terminator, so "abc" gives length 4 and an 8-byte buffer.
            int length = param.Length + 1;

            EventDataDescriptor* pathDesc = eventData;
            IntPtr path = IntPtr.Zero;
            path = Marshal.AllocHGlobal(length * 2);

            char[] buffer = new char[length];
            param.CopyTo(sourceIndex: 0, destination: buffer, destinationIndex: 0, count: param.Length);
            buffer[length - 1] = '\0';

            // Copies all length chars, terminator included, into the unmanaged buffer that the
            // descriptor points at.
            Marshal.Copy(buffer, 0, path, length);
            pathDesc->DataPointer = (ulong)(long)path;
            pathDesc->Size = (uint)(length * 2);
            // A count of 1 matches the single descriptor in the stack array.
            int result = EtwNativeMethods.EventWrite(this.evtRegHandle.UnsafeValue, ref this.TransferEvent, 1, (IntPtr)eventData);
            // The unmanaged copy is freed only after EventWrite has returned.
            Marshal.FreeHGlobal(path);
            return result;
        }
    }

    /// <summary>
    /// Passed by ref to native EventWrite, so field order and sizes must match the native event
    /// descriptor layout.
    /// </summary>
    internal struct EventDescriptor
    {
        public ushort Id;
        public byte Version;
        public byte Channel;
        public byte Level;
        public byte Opcode;
        public ushort Task;
        public ulong Keyword;

        internal EventDescriptor(ushort id, byte ver, byte chan, byte level, byte opcode, ushort task, ulong keyword)
        {
            this.Id = id;
            this.Version = ver;
            this.Channel = chan;
            this.Level = level;
            this.Opcode = opcode;
            this.Task = task;
            this.Keyword = keyword;
        }
    }
}
