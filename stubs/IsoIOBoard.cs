// Stand-in for the instrument's isolated IO board, a device these machines lack. It has only the
// members that InstrumentController calls, and prints what the board would do instead of driving it.
using System;

namespace Mirovex.Core.Instrument
{
    internal class IsoIOBoard
    {
        public void Open()
        {
            Console.WriteLine("IO board (stand-in): opened");
        }

        public void Display(int value)
        {
            Console.WriteLine("IO board (stand-in) display: {0}", value);
        }

        public void Close()
        {
            Console.WriteLine("IO board (stand-in): closed");
        }
    }
}
