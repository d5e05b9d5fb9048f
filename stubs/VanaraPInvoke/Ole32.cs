// Stand-in for the parts of Vanara.PInvoke.Ole32 / PropSys (package Vanara.PInvoke.Ole, not served) that the audio
// endpoint calls name: class contexts, property keys and a property store.
using System;

namespace Vanara.PInvoke
{
    public static class Ole32
    {
        [Flags]
        public enum CLSCTX : uint
        {
            CLSCTX_INPROC_SERVER = 0x1,
            CLSCTX_INPROC_HANDLER = 0x2,
            CLSCTX_LOCAL_SERVER = 0x4,
            CLSCTX_REMOTE_SERVER = 0x10,
            CLSCTX_ALL = CLSCTX_INPROC_SERVER | CLSCTX_INPROC_HANDLER | CLSCTX_LOCAL_SERVER | CLSCTX_REMOTE_SERVER
        }

        public struct PROPERTYKEY
        {
            public PROPERTYKEY(Guid fmtid, uint pid)
            {
                FormatId = fmtid;
                PropertyId = pid;
            }

            public Guid FormatId { get; }
            public uint PropertyId { get; }
        }

        public interface IPropertyStore
        {
            object GetValue(PROPERTYKEY key);
        }
    }
}
