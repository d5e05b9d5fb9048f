namespace Evritra.TELREVEX.IA.IA
{
    /// <summary>
    /// ia.exe: the command line of the inventory agent.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            IAMain.GatherMachineInfo(args);
        }
    }
}
