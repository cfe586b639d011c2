using System;

namespace Stubs
{
    class Program
    {
        // LyutikDevice <порт> <bootloader|modbus|console> [серийный номер]
        static void Main(string[] args)
        {
            uint? serialNum = (args.Length > 2) ? uint.Parse(args[2]) : (uint?)null;
            new LyutikDevice(args[0], args[1], serialNum).Run();
        }
    }
}
