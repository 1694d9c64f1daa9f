using System;
using Mirovex.Core.NLog;

namespace Mirovex.Core.Instrument
{
    /// <summary>
    /// The instrument's commands: CmdProcessor runs each public method as the command of its name.
    /// In simulation mode no hardware is touched.
    /// </summary>
    public class InstrumentController
    {
        public static InstrumentController Current = null;

        private readonly bool _simulationMode;
        private IsoIOBoard _ioBoard;

        public InstrumentController(string configFolder, bool simulationMode, LogLevel logLevel, bool verbose)
        {
            _simulationMode = simulationMode;
            // Verbose raises logging to its most detailed level.
            CoreLogger.UserSetLogLevel = verbose ? LogLevel.Trace : logLevel;
        }

        /// <summary>
        /// Shows value on the seven-segment display of the isolated IO board, opening the board on
        /// first use.
        /// </summary>
        public void IsoIODisplay(int value)
        {
            if (_simulationMode)
            {
                Console.WriteLine("Simulated display: {0}", value);
                return;
            }
            if (_ioBoard == null)
            {
                _ioBoard = new IsoIOBoard();
                _ioBoard.Open();
            }
            _ioBoard.Display(value);
        }

        public void CloseInstrument()
        {
            if (_ioBoard != null)
            {
                _ioBoard.Close();
                _ioBoard = null;
            }
        }

        public void GenerateEvent(string source, string name)
        {
            string text = string.Format("Event {0}: {1}", source, name);
            Console.WriteLine(text);
            CoreLogger.WriteToLog(string.Empty, LogLevel.Info, EventIDs.None.ToString(), "GenerateEvent",
                string.Empty, string.Empty, text, false);
        }
    }
}
