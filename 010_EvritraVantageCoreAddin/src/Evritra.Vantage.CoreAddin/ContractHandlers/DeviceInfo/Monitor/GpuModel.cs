/*
 * Holds a graphics adapter's name, its locally unique identifier and a selection rank. The
 * identifier is rendered in the luid_ text form that GpuMonitor searches for inside counter
 * instance names.
 */
namespace Evritra.Vantage.CoreAddin.ContractHandlers.DeviceInfo.Monitor
{
    internal class Luid
    {
        public Luid(uint lowPart, int highPart)
        {
            LowPart = lowPart;
            HighPart = highPart;
        }

        public uint LowPart { get; }

        public int HighPart { get; }

        public override string ToString()
        {
            return $"luid_0x{HighPart:X8}_0x{LowPart:X8}";
        }
    }

    internal class GpuInfo
    {
        public GpuInfo(string name, long localId)
        {
            Name = name;
            var lowerName = name.ToLowerInvariant();

            // Splits the 64-bit id into its low 32 bits as unsigned and its high 32 bits as
            // signed.
            LocalId = new Luid(System.Convert.ToUInt32(localId & 0xFFFFFFFF), System.Convert.ToInt32(localId >> 32));

            // A lower Priority wins in PickByPriority. The checks run in order, so a name
            // containing both nvidia and amd gets 0, and a name such as "Intel UHD" gets 2.
            if (lowerName.Contains("nvidia"))
                Priority = 0;
            else if (lowerName.Contains("amd"))
                Priority = 1;
            else if (lowerName.Contains("intel"))
                Priority = 2;
            else if (lowerName.Contains("microsoft"))
                Priority = 99;
            else
                Priority = 3;
        }

        public string Name { get; }
        public Luid LocalId { get; }
        public int Priority { get; }
    }
}
