/*
 * Runs a TCP command server for the controllers. A listener thread accepts clients and starts one
 * thread per client. That thread collects incoming bytes into a growing MessageBuffer and cuts it
 * into header-prefixed frames, each unpacked into a CmdObject. ProcessCmd looks up each command
 * name by reflection in three static tables, built from the public methods of the instrument,
 * config and system controllers, and invokes the matching method. The result or error is packed
 * and written back under a lock, inline or from the thread pool. Memory use and
 * performance-counter peaks are logged to the console as commands run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Text;
using System.IO;
using Mirovex.Core.Interface;
using Mirovex.Core.Interface.Data;
using Mirovex.Core.Instrument;

namespace Mirovex.Core.Server
{
    /// <summary>
    /// The three command tables and the memory-trace counters are static, so every instance shares
    /// them; constructing another instance clears and rebuilds the same tables.
    /// </summary>
    class CmdProcessor 
    {
        public static CmdProcessor Current = null;
        /// <summary>
        /// Created in Start and stopped in Stop; Stop checks only _listenThread for null, so Stop
        /// before Start does nothing to the listener.
        /// </summary>
        private TcpListener _tcpListener;          
        private Thread _listenThread;
        private static int READ_BUFFER_SIZE = 80000; // Enough room for a 10,000 well plate transfer 
        private static int WRITE_BUFFER_SIZE = 80000; // Enough room for a 10,000 well plate transfer 
        private string EOM = '\n'.ToString();
        /// <summary>
        /// TraceMemoryUsage(false) logs only when its call count reaches this value; each written
        /// response adds one call, so roughly every 100th response is logged.
        /// </summary>
        private const int MaxCommandsBeforeMemoryTrace = 100;
        /// <summary>
        /// Static, so it is shared by all client threads; it measures the time between successive
        /// instrument commands that are trace-logged, and ProcessCmd restarts it after each one.
        /// </summary>
        private static System.Diagnostics.Stopwatch _debugStopWatchRemoveMe = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Parallel to perfCounterMaxValues and perfCountersToMonitor: element i of each list
        /// describes the same counter. Both lists stay null until the first TraceMemoryUsage call
        /// and are never built in simulation mode.
        /// </summary>
        private List<System.Diagnostics.PerformanceCounter> perfCounters = null;
        private List<float> perfCounterMaxValues = null;
        /// <summary>
        /// Each tuple is (category, counter name); the instance name is built from the process id
        /// in TraceMemoryUsage. Peak values are matched to counters purely by index, which is why
        /// the order must not change.
        /// </summary>
        private List<Tuple<string, string>> perfCountersToMonitor = new List<Tuple<string, string>>
        {
            { new Tuple<string, string>("Process", "Thread Count") },       // must stay in this order
            { new Tuple<string, string>("Process", "Virtual Bytes") },
            { new Tuple<string, string>("Process", "Working Set") },
            { new Tuple<string, string>("Process", "Private Bytes") },
            { new Tuple<string, string>("Mono Memory", "Allocated Objects") },
            { new Tuple<string, string>("Mono Memory", "Total Physical Memory") },
            { new Tuple<string, string>("Mono Memory", "Available Physical Memory") },
            { new Tuple<string, string>(".NET CLR Memory", "Gen 0 heap size") },
            { new Tuple<string, string>(".NET CLR Memory", "Gen 1 heap size") },
            { new Tuple<string, string>(".NET CLR Memory", "Gen 2 heap size") },
            { new Tuple<string, string>(".NET CLR Memory", "Large Object Heap size") },
            { new Tuple<string, string>(".NET CLR Memory", "Finalization Survivors") },
            { new Tuple<string, string>(".NET CLR Memory", "# GC Handles") },
            { new Tuple<string, string>(".NET CLR Memory", "# Bytes in all Heaps") },
            { new Tuple<string, string>(".NET CLR Memory", "# Total committed Bytes") },
            { new Tuple<string, string>(".NET CLR Memory", "# Total reserved Bytes") },
            { new Tuple<string, string>(".NET CLR Memory", "# of Pinned Objects") },
            { new Tuple<string, string>(".NET CLR Memory", "# of Sink Blocks in use") },
            { new Tuple<string, string>(".NET CLR Remoting", "Channels") },
            { new Tuple<string, string>(".NET CLR Remoting", "Context Proxies") },
            { new Tuple<string, string>(".NET CLR Remoting", "Context-Bound Classes Loaded") },
            { new Tuple<string, string>(".NET CLR Remoting", "Contexts") },
            { new Tuple<string, string>(".NET CLR Loading", "Current Classes Loaded") },
            { new Tuple<string, string>(".NET CLR Loading", "Total Classes Loaded") },
            { new Tuple<string, string>(".NET CLR Loading", "Total Appdomains") },
            { new Tuple<string, string>(".NET CLR Loading", "Total Assemblies") },
            { new Tuple<string, string>(".NET CLR Loading", "Bytes in Loader Heap") },
            { new Tuple<string, string>(".NET CLR LocksAndThreads", "Current Queue Length") },
            { new Tuple<string, string>(".NET CLR LocksAndThreads", "# of current logical Threads") },
            { new Tuple<string, string>(".NET CLR LocksAndThreads", "# of current physical Threads") },
            { new Tuple<string, string>(".NET CLR LocksAndThreads", "# of current recognized threads") },
            { new Tuple<string, string>(".NET CLR LocksAndThreads", "# of total recognized threads") },
            { new Tuple<string, string>(".NET CLR Interop", "# of CCWs") },
            { new Tuple<string, string>(".NET CLR Interop", "# of Stubs") },
            { new Tuple<string, string>("Mono Threadpool", "# of Threads") },
            { new Tuple<string, string>("Mono Threadpool", "# of IO Threads") },
        };
        /// <summary>
        /// One lock per processor, held while a whole response is written and flushed, so responses
        /// from thread-pool commands and inline commands never interleave their bytes on a stream.
        /// </summary>
        private object tcpLock;

        /// <summary>
        /// Set false when the accept loop starts and true by Stop; the accept loop checks it once
        /// per accepted client or failed accept.
        /// </summary>
        public bool IsStopped { get; set; }
        public string ErrorString { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// When true, no performance counters are created or read; only the process working set and
        /// private memory are logged.
        /// </summary>
        public static bool SimulationMode { get; set; }
        
        // Holds a Dictionary of command strings that reference methods in the controller classes
        private static Dictionary<string, MethodInfo> InstrumentCommands = new Dictionary<string, MethodInfo>();
        /// <summary>
        /// Keys are method names and values the MethodInfo to invoke on the matching controller's
        /// Current. ProcessCmd checks the instrument table first, then config, then system, so a
        /// name found in more than one table always runs the earlier one.
        /// </summary>
        private static Dictionary<string, MethodInfo> ConfigCommands = new Dictionary<string, MethodInfo>();
        private static Dictionary<string, MethodInfo> SystemCommands = new Dictionary<string, MethodInfo>();

        /// <summary>
        /// InstrumentController.Current, ConfigController.Current and SystemController.Current must
        /// all be set before construction; a null one, or a controller with two public methods of
        /// the same name, makes the constructor throw.
        /// </summary>
        public CmdProcessor()
        {
            tcpLock = new object();
            
            InitializeSystemMethodDictionary();
            InitializeCommandMethodDictionary();
            InitializeConfigMethodDictionary();
                       
        }

        /// <summary>
        /// Start returns at once; the port is only opened when the new thread runs
        /// ListenForClients, so a client connecting immediately afterwards may be refused. Port
        /// must be set first.
        /// </summary>
        public void Start()
        {
            _tcpListener = new TcpListener(IPAddress.Any, Port);
            _listenThread = new Thread(new ThreadStart(ListenForClients));
            _listenThread.Priority = ThreadPriority.AboveNormal;
            _listenThread.Start();       
        }

        /// <summary>
        /// IsStopped is set before the listener stops so the loop exits instead of accepting again.
        /// Stopping the listener makes a blocked AcceptTcpClient throw. Any exception here is
        /// ignored, and client threads already running are not touched.
        /// </summary>
        public void Stop()
        {
            IsStopped = true;
            try
            {
                if (_listenThread != null)
                {
                    _tcpListener.Stop();
                    _listenThread.Abort();                    
                }
            }
            catch (Exception)
            {
                // squelch
            }
        }

        /// <summary>
        /// Accept loop on the listener thread; each accepted client is handed to its own thread
        /// running HandleClientComm, and accept failures are ignored so the loop simply rechecks
        /// IsStopped.
        /// </summary>
        private void ListenForClients()
        {
            _tcpListener.Start();
            IsStopped = false;
            // Passing true logs immediately, and this first call also creates the performance
            // counters.
            TraceMemoryUsage(true);

            while (!IsStopped)
            {
                try
                {
                    // Wait for a client to connect        
                    TcpClient client = _tcpListener.AcceptTcpClient();

                    // Create a thread to listen for commands
                    Thread clientListener = new Thread(new ParameterizedThreadStart(HandleClientComm));
                    clientListener.Start(client);
                }
                catch (Exception)
                {
                    // squelch
                }
            }
        }

        /// <summary>
        /// Listed commands block until hardware or a program finishes, so they run on the thread
        /// pool while the client thread keeps reading; for example a status query can be answered
        /// while a MoveTo is still waiting. Responses may therefore come back in a different order
        /// from their requests.
        /// </summary>
        private bool IsAsyncCommand(string commandName)
        {
            // do not add commands that rely on StatusMask
            switch (commandName)
            {
                // Script stops
                case "ReleaseAllAsyncCaptureBuffers":
                case "CollectSampledData":
                case "WaitForProgramToComplete":
                case "GetDaqMipStatus":
                case "WaitForCaptureDataReady":

                // These are the blocking script motions
                case "MoveTo":
                case "MoveToAdvanced":
                case "MoveToLocation":
                case "MoveOffTeachpoint":
                case "MoveToTeachpoint":
                case "MoveRelative":
                case "MotionWait":
                case "MotionWaitForGivenAxes":
                case "HomeAxis":
                case "WaitForIO":
                    // All the case labels above fall through to here.
                    return true;

                default:
                    return false;
            }
        }

        // The stream that a client's commands are read from and answered on; a subclass may wrap it.
        protected virtual Stream GetClientStream(TcpClient client)
        {
            return client.GetStream();
        }

        /// <summary>
        /// Per-client loop. Each frame is a 12-byte header of three Int32 values (payload Length,
        /// SegCount, Flags) read with BitConverter in the machine's byte order, followed by Length
        /// payload bytes. A read may hold part of a frame or several frames, so bytes accumulate in
        /// data until whole frames can be cut off.
        /// </summary>
        private void HandleClientComm(object client)
        {
            const int headerSize = MessageHeader.Size; // MessageHeader struct uses 3 ints = 12 bytes

            TcpClient tcpClient = (TcpClient)client;
            MessageHeader header;
            Stream readStream = GetClientStream(tcpClient);
            // Both buffered streams wrap the same client stream: reads go through readBuffer, and
            // responses go through writeBuffer, which inline and thread-pool commands share under
            // tcpLock.
            BufferedStream readBuffer = new BufferedStream(readStream, READ_BUFFER_SIZE);
            BufferedStream writeBuffer = new BufferedStream(readStream, WRITE_BUFFER_SIZE);
            // Reused for every read and overwritten each time, so its bytes are appended to data
            // before the next read.
            Byte[] buffer = new byte[READ_BUFFER_SIZE];
            int bytesRead;
            MessageBuffer data = null;

            TraceMemoryUsage(true);

            // Each loop is a command request sequence
            // This loop ends when the connection/stream ends
            while (true)
            {
                bytesRead = 0;

                // Read from the incoming stream into the data buffer
                try
                {
                    // Blocking call to read bytes from client
                    bytesRead = readBuffer.Read(buffer, 0, buffer.Length);
                }
                catch
                {
                    // the client has disconnected
                    break;
                }

                try
                {
                    // A zero-byte read means the client closed its side of the connection.
                    if (bytesRead == 0)
                    {
                        // the client has disconnected
                        break;
                    }

                    // Add the new data to an ever-growing data buffer
                    if (data == null)
                    {
                        data = new MessageBuffer();
                        data.Add(buffer, bytesRead);
                    }
                    else
                    {
                        data.Add(buffer, bytesRead);
                    }

                    // Process any complete commands that are stored in the buffer
                    // A complete command sequence starts with a header and ends with the correct number of bytes of data
                    // Keep processing complete command sequences until buffer is empty
                    while (data.Length > headerSize)
                    {
                        // The header is always read from the start of data, because each handled
                        // frame is cut from the front before the next pass. The loop condition
                        // needs more than 12 bytes, so a frame that is exactly a header with
                        // Length 0 waits until more bytes arrive.
                        byte[] headerBytes = data.Read(0, headerSize);
                        header.Length = BitConverter.ToInt32(headerBytes, 0);
                        header.SegCount = BitConverter.ToInt32(headerBytes, 4);
                        header.Flags = BitConverter.ToInt32(headerBytes, 8);

                        // if this was a complete message add up the byte total to see if there are more bytes left for the next command
                        int bytesLeft = data.Length - (headerSize + header.Length);

                        // if there are not enough bytes, go back to reading more data. The sequence will be read in its entirety
                        if (bytesLeft >= 0)
                        {
                            // bytesLeft counts what follows this frame. For example, with Length
                            // 100 and 130 bytes buffered, 130 - (12 + 100) = 18 bytes belong to
                            // the next frame; with only 90 buffered the result is -22, and the
                            // loop breaks to read more.
                            CmdObject cobj = new CmdObject();

                            // As soon as an exception occurs with an Unpackage, we throw away all the data, so the header info is no more
                            // good and we should close the command processor and client connection
                            if (cobj.UnpackageData(data))
                            {
                                // Keeps only the bytes after this frame: bytesLeft bytes from
                                // offset 12 + Length. The old buffer is disposed, so the next pass
                                // starts with the next header at offset 0.
                                MessageBuffer reduced = data.ReadIntoMsgBuffer(headerSize + header.Length, bytesLeft);
                                data.Dispose();
                                data = reduced;
                                reduced = null;

                                // Async commands are usually scripting operations
                                if (IsAsyncCommand(cobj.Command))
                                {
                                    try
                                    {
                                        // Both objects travel as one object array because a
                                        // WaitCallback takes a single state argument. If queuing
                                        // fails, the failure is logged and the command gets no
                                        // response.
                                        ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessCmdAndReturnResponseThread), new object[] { writeBuffer, cobj });
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine("HandleClientComm failed creating asynchronous command: {0}", ex.Message);
                                        TraceMemoryUsage(true);
                                    }
                                }
                                else
                                {
                                    // Runs on this client thread, so the next frame in data is not
                                    // parsed until this command's response has been written.
                                    ProcessCmdAndReturnResponse(writeBuffer, cobj);
                                }
                            }
                            cobj = null;
                        }
                        else
                        {
                            // this command isn't complete yet, read more bytes
                            break;
                        }
                    }
                }
                catch (Exception ex1)
                {
                    // Other parsing or dispatch errors are logged and the read loop continues with
                    // data as it stands.
                    Console.WriteLine("HandleClientComm failed: {0}", ex1.Message);
                    TraceMemoryUsage(true);
                }
            }

            Console.WriteLine("Command Processor Disconnected.");

            // Reached only after a disconnect or read failure; commands still running on the
            // thread pool keep their reference to writeBuffer.
            if (data != null)
            {
                data.Dispose();
            }

            tcpClient.Close();
            tcpClient = null;
            readBuffer = null;
            writeBuffer = null;
            buffer = null;
        }

        /// <summary>
        /// Samples every counter once and keeps a running peak per counter. Stored peaks start as
        /// NaN, so the first sample is always stored, but it is printed only if non-zero. For
        /// example, a stored peak of 40 and a reading of 42 prints "40-&gt;42" and stores 42. The
        /// timestamp is formatted at most once per pass.
        /// </summary>
        private void TraceMaxCounters()
        {
            // Check perf counters to see if any max values went up.  If so, log a console message
            if (perfCounters != null && !SimulationMode)
            {
                int index = 0;
                string timeStamp = null;
                foreach (var counter in perfCounters)
                {
                    var counterVal = counter.NextValue();
                    if (Single.IsNaN(perfCounterMaxValues[index]) || counterVal > perfCounterMaxValues[index])
                    {
                        if (timeStamp == null)
                        {
                            timeStamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                        }
                        if (counterVal != 0)
                        {
                            Console.WriteLine("{0} {1},{2}: MAX {3}->{4}", timeStamp, counter.CategoryName, counter.CounterName, perfCounterMaxValues[index], counterVal);
                        }
                        perfCounterMaxValues[index] = counterVal;
                    }
                    index++;
                }
            }
        }

        /// <summary>
        /// Both are static and shared by every instance and client thread: the highest private
        /// memory seen so far, and the responses counted since the last periodic log.
        /// </summary>
        private static double PeakPrivateMemMb = 0;
        private static int NumCmdsSinceMemoryDisplay = 0;
        /// <summary>
        /// With always true it logs at once; with false it counts calls and logs only on every
        /// MaxCommandsBeforeMemoryTrace-th one. The first call outside simulation mode also creates
        /// the read-only performance counters for this process's instance name.
        /// </summary>
        private void TraceMemoryUsage(bool always)
        {
            if (perfCounters == null && !SimulationMode)
            {
                perfCounters = new List<System.Diagnostics.PerformanceCounter>();
                perfCounterMaxValues = new List<float>();
                string procId = string.Format("{0}/mono", System.Diagnostics.Process.GetCurrentProcess().Id);
                foreach (var counter in perfCountersToMonitor)
                {
                    System.Diagnostics.PerformanceCounter monoCounter = new System.Diagnostics.PerformanceCounter(counter.Item1, counter.Item2, procId, true);
                    perfCounters.Add(monoCounter);
                    perfCounterMaxValues.Add(Single.NaN);
                }
            }

            // When always is true the short-circuit skips the increment and just resets the count.
            // For example, after 99 calls with false, the 100th raises the count to 100, which
            // meets the limit, so it logs and resets to 0.
            if (always || ++NumCmdsSinceMemoryDisplay >= MaxCommandsBeforeMemoryTrace)
            {
                NumCmdsSinceMemoryDisplay = 0;
                System.Diagnostics.Process p = System.Diagnostics.Process.GetCurrentProcess();
                // Dividing by 1048576 (2^20) converts bytes to megabytes.
                double WSMb = p.WorkingSet64 / 1048576.0D;						// pysical memory in RAM
                double PMMb = p.PrivateMemorySize64 / 1048576.0D;				// private bytes will differ from windows task mgr way of calculating working memory
                if (PMMb > PeakPrivateMemMb) { PeakPrivateMemMb = PMMb; }

                Console.WriteLine("{0} MEM Usage: Working set: {1:n0} MB, Private memory: {2:n0} MB, Peak private memory: {3:n0} MB",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), WSMb, PMMb, PeakPrivateMemMb);

                // Counter peaks are only checked on the same schedule as the memory line.
                TraceMaxCounters();
            }
        }

        /// <summary>
        /// Thread-pool entry point; element 0 is the shared write stream and element 1 the command,
        /// in the order HandleClientComm packs them.
        /// </summary>
        private void ProcessCmdAndReturnResponseThread(object parms)
        {
            object[] array = parms as object[];
            ProcessCmdAndReturnResponse((BufferedStream)array[0], (CmdObject)array[1]);
        }

        
        /// <summary>
        /// Runs the command, then always tries to send cobj.Result, whether it holds a value or an
        /// error. The segments are written and flushed as one unit under tcpLock. If packaging or
        /// writing fails, for example because the client has gone, the failure is logged and that
        /// response is lost.
        /// </summary>
        private void ProcessCmdAndReturnResponse(BufferedStream writeStream, CmdObject cobj)
        {
            bool bStatusSuccess = false;

            try
            {
                bStatusSuccess = ProcessCmd(cobj);
            }
            catch (Exception ex)
            {
                // there was a critical error when running the instrument command. 
                // actually, this is the catch-all; InstrumentController catches most exceptions and returns them here
                cobj.Result.ErrorMessage = ex.Message;
                cobj.Result.CommandResponse = new Alert(ex);
                bStatusSuccess = false;
            }

            // Failures are echoed to the console in addition to whatever ProcessCmd logged.
            if (!bStatusSuccess)
            {
                Console.WriteLine("Command Error: Client sent: [{0}] {1}", cobj.Command, cobj.Result.ErrorMessage);
            }

            try
            {
                // transform the response object into an XML string, then convert to a byte stream
                using (MessageBuffer buffer = cobj.Result.PackageData())
                {
                    lock (tcpLock)
                    {
                        foreach (MessageBufferSegment segment in buffer.Segments)
                        {
                            writeStream.Write(segment.Buffer, 0, segment.Length);
                        }
                        writeStream.Flush();
                    }
                    buffer.Dispose();

                    // Counts one response toward the periodic memory trace.
                    TraceMemoryUsage(false);
                }
            }
            catch (Exception ex)
            {
                string errStackTrace = string.Empty;
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    errStackTrace = ex.StackTrace;
                }
                Console.WriteLine("Exception from PackageData: Client sent: [{0}]. Exception: {1} Call Stack: {2}", cobj.Command, ex.Message, errStackTrace);
            }
        }

        /// <summary>
        /// Packs each int into 4 bytes in BitConverter's byte order; for example, two ints give an
        /// 8-byte array, with the second at offset 4.
        /// </summary>
        public byte[] CreateDataPacketIntArray(int[] parameters)
        {
            byte[] buf = new byte[parameters.Length * 4];
            for (int i = 0; i < parameters.Length; i++)
                Array.Copy(BitConverter.GetBytes(parameters[i]), 0, buf, i * 4, 4);
            return buf;
        }

        /// <summary>
        /// Length / 4 truncates, so trailing bytes that don't make a whole int are ignored; for
        /// example, 10 bytes decode to 2 ints. An empty array gives an empty result.
        /// </summary>
        public int[] DecodeDataPacketIntArray(byte[] buf)
        {
            int[] parms = new int[buf.Length / 4];
            for (int i = 0; i < parms.Length; i++)
                parms[i] = BitConverter.ToInt32(buf, i * 4);
            return parms;
        }

        /// <summary>
        /// Packs each double into 8 bytes, so element i starts at offset i * 8.
        /// </summary>
        public byte[] CreateDataPacketDoubleArray(double[] parameters)
        {
            byte[] buf = new byte[parameters.Length * 8];
            for (int i = 0; i < parameters.Length; i++)
                Array.Copy(BitConverter.GetBytes(parameters[i]), 0, buf, i * 8, 8);
            return buf;
        }

        /// <summary>
        /// Reads buf.Length / 8 doubles; any remainder bytes are ignored.
        /// </summary>
        public double[] DecodeDataPacketDoubleArray(byte[] buf)
        {
            double[] parms = new double[buf.Length / 8];
            for (int i = 0; i < parms.Length; i++)
                parms[i] = BitConverter.ToDouble(buf, i * 8);
            return parms;
        }

        /// <summary>
        /// Each tuple becomes a 12-byte record: the int at offset 0 and the double at offset 4. For
        /// example, two tuples give 24 bytes, with the second int at 12 and its double at 16.
        /// </summary>
        public byte[] CreateDataPacketIntDoubleMatrix(Tuple<int,double>[] parameters)
        {
            byte[] buf = new byte[parameters.Length * 12];
            for (int i = 0; i < parameters.Length; i++)
            {
                Array.Copy(BitConverter.GetBytes(parameters[i].Item1), 0, buf, i * 12, 4);
                Array.Copy(BitConverter.GetBytes(parameters[i].Item2), 0, buf, i * 12+4, 8);
            }
                
            return buf;
        }

        /// <summary>
        /// Reverses CreateDataPacketIntDoubleMatrix, reading buf.Length / 12 records of Item1 then
        /// Item2; a trailing partial record is ignored.
        /// </summary>
        public Tuple<int, double>[] DecodeDataPacketIntDoubleMatrix(byte[] buf)
        {
            Tuple<int, double>[] parms = new Tuple<int, double>[buf.Length / 12];
            for (int i = 0; i < parms.Length; i++)
            {
                int mantissa = BitConverter.ToInt32(buf, i * 12);
                double exponent = BitConverter.ToDouble(buf, i * 12 + 4);
                parms[i] = new Tuple<int, double>(mantissa, exponent);
            }
                
            return parms;
        }

        /// <summary>
        /// Each tuple becomes a 16-byte record, with Item1 at offset 0 and Item2 at offset 8.
        /// </summary>
        public byte[] CreateDataPacketDoubleDoubleMatrix(Tuple<double, double>[] parameters)
        {
            byte[] buf = new byte[parameters.Length * 16];
            for (int i = 0; i < parameters.Length; i++)
            {
                Array.Copy(BitConverter.GetBytes(parameters[i].Item1), 0, buf, i * 16, 8);
                Array.Copy(BitConverter.GetBytes(parameters[i].Item2), 0, buf, i * 16 + 8, 8);
            }

            return buf;
        }

        /// <summary>
        /// Reads buf.Length / 16 records back into tuples; a trailing partial record is ignored.
        /// </summary>
        public Tuple<double, double>[] DecodeDataPacketDoubleDoubleMatrix(byte[] buf)
        {
            Tuple<double, double>[] parms = new Tuple<double, double>[buf.Length / 16];
            for (int i = 0; i < parms.Length; i++)
            {
                double mantissa = BitConverter.ToDouble(buf, i * 16);
                double exponent = BitConverter.ToDouble(buf, i * 16 + 8);
                parms[i] = new Tuple<double, double>(mantissa, exponent);
            }

            return parms;
        }

        

        /// <summary>
        /// Registers every public method of the instrument controller's runtime type, including
        /// inherited public instance methods, under its bare name. Overloads share a name, so the
        /// second Add throws; that is logged and rethrown, which fails construction. Clearing first
        /// lets a second instance rebuild the static table without duplicate keys.
        /// </summary>
        private void InitializeCommandMethodDictionary()
        {
            Type myType = InstrumentController.Current.GetType();
            // Get the public methods.
            MethodInfo[] myArrayMethodInfo = myType.GetMethods();

            InstrumentCommands.Clear();

            // Build a dictionary for the command methods we can perform.
            for (int i2 = 0; i2 < myArrayMethodInfo.Length; i2++)
            {
                try
                {
                    InstrumentCommands.Add(myArrayMethodInfo[i2].Name, myArrayMethodInfo[i2]);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to add InstrumentCommands {0}: {1}", myArrayMethodInfo[i2].Name, ex.Message);
                    throw ex;   // this failure should just stop the core server
                }
            }
        }

        /// <summary>
        /// Same pattern as the instrument table, built from ConfigController.Current; duplicate
        /// method names also fail construction.
        /// </summary>
        private void InitializeConfigMethodDictionary()
        {
            ConfigCommands.Clear();

            Type myType = ConfigController.Current.GetType();
            // Get the public methods.
            MethodInfo[] myArrayMethodInfo = myType.GetMethods();

            // Build a dictionary for the command methods we can perform.
            for (int i2 = 0; i2 < myArrayMethodInfo.Length; i2++)
            {
                try
                {
                    ConfigCommands.Add(myArrayMethodInfo[i2].Name, myArrayMethodInfo[i2]);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to add config method {0}: {1}", myArrayMethodInfo[i2].Name, ex.Message);
                    throw ex;   // this failure should just stop the core server
                }
            }
        }

        
        /// <summary>
        /// Same pattern, built from SystemController.Current; it runs first in the constructor.
        /// </summary>
        private void InitializeSystemMethodDictionary()
        {
            SystemCommands.Clear();
            
            Type myType = SystemController.Current.GetType();
            // Get the public methods.
            MethodInfo[] myArrayMethodInfo = myType.GetMethods();

            // Build a dictionary for the command methods we can perform.
            for (int i2 = 0; i2 < myArrayMethodInfo.Length; i2++)
            {
                try
                {
                    SystemCommands.Add(myArrayMethodInfo[i2].Name, myArrayMethodInfo[i2]);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to add SystemCommands {0}: {1}", myArrayMethodInfo[i2].Name, ex.Message);
                    throw ex;   // this failure should just stop the core server
                }
            }
        }

        /// <summary>
        /// Empties the static table, which every CmdProcessor instance shares.
        /// </summary>
        private void ClearCommandMethodDictionary()
        {
            InstrumentCommands.Clear();
        }

        private void ClearConfigMethodDictionary()
        {
            ConfigCommands.Clear();
        }
        private void ClearSystemMethodDictionary()
        {
            SystemCommands.Clear();
        }

        // Processes the request command, and returns a boolean with success or failure
        internal bool ProcessCmd(CmdObject cobj)
        {
            // Returns true unless the name is unknown or the lookup or invocation throws. A null
            // cobj returns true without doing anything.
            bool bSuccess = true;

            if (cobj != null)
            {
                // ErrorString is a single property per processor, so when commands run
                // concurrently it holds whichever command set it last.
                ErrorString = String.Empty;

                // Convert the command parameters to an array of objects
                // A null parameter list is read as no parameters
                Object[] CommandParams = cobj.CommandParams == null ? new Object[0] : cobj.CommandParams.ToArray();

                // Create a response to the command
                CmdResult cresult = new CmdResult(cobj.Command, cobj.ID);
                // The result is attached before the try, so both the error path below and the
                // caller can fill it in.
                cobj.Result = cresult;

                try
                {
                    // Figure out what command was requested
                    if (InstrumentCommands.ContainsKey(cobj.Command))
                    {
                        // Perform the requested command
                        ParameterInfo[] paraminfo = InstrumentCommands[cobj.Command].GetParameters();

                        // Only when logging is enabled, this writes a trace entry with the time
                        // since the previous traced instrument command, then restarts the timer.
                        if (Core.NLog.CoreLogger.UserSetLogLevel != Core.NLog.LogLevel.Off)
                        {
                            if (!_debugStopWatchRemoveMe.IsRunning)
                            {
                                _debugStopWatchRemoveMe.Start();
                            }

                            Core.NLog.CoreLogger.WriteToLog(
                                string.Empty,
                                Core.NLog.LogLevel.Trace,
                                Core.NLog.EventIDs.None.ToString(),
                                "ProcessCmd_1",
                                    _debugStopWatchRemoveMe.ElapsedTicks.ToString(),
                                    _debugStopWatchRemoveMe.ElapsedMilliseconds.ToString(),
                                    cobj.Command,
                                    false);

                            _debugStopWatchRemoveMe.Restart();          // same object is reused to avoid lots of heap thrashing

                        }

                        // Sized from the method's own signature and filled by position from the
                        // client's list. Extra client parameters are ignored; too few cause an
                        // index exception, which the catch below reports as a command error. For
                        // example, a two-parameter method sent three values drops the third, but
                        // sent one it fails.
                        object[] invokeparams = new object[paraminfo.Length];

                        for (int i2 = 0; i2 < paraminfo.Length; i2++)
                        {
                            invokeparams[i2] = CommandParams[i2];
                        } // for(i2)

                        // Invoke wraps any exception thrown by the controller method in a
                        // TargetInvocationException, so the controller's own message reaches the
                        // error text through the inner-exception part added below.
                        object methodResult = InstrumentCommands[cobj.Command].Invoke(InstrumentController.Current, invokeparams);

                        if (methodResult != null)
                        {
                            // Objects the message layer supports are sent as they are; anything
                            // else is serialized to an XML string. A null result leaves
                            // CommandResponse as CmdResult set it.
                            if (CoreHelper.IsMessageSupported(methodResult))
                            {
                                cresult.CommandResponse = methodResult;
                            }
                            else
                            {
                                cresult.CommandResponse = CoreHelper.ToXMLString(methodResult, false);
                            }
                        }

                        paraminfo = null;
                        invokeparams = null;
                        methodResult = null;
                    }
                    else if (ConfigCommands.ContainsKey(cobj.Command))
                    {
                        // Perform the requested command
                        ParameterInfo[] paraminfo = ConfigCommands[cobj.Command].GetParameters();

                        // Same positional parameter mapping as the instrument branch, with the
                        // same handling of extra or missing values, but without trace timing.
                        object[] invokeparams = new object[paraminfo.Length];

                        for (int i2 = 0; i2 < paraminfo.Length; i2++)
                        {
                            invokeparams[i2] = CommandParams[i2];
                        } // for(i2)

                        var methodResult = ConfigCommands[cobj.Command].Invoke(ConfigController.Current, invokeparams);
                        if (methodResult != null)
                        {
                            if (CoreHelper.IsMessageSupported(methodResult))
                            {
                                cresult.CommandResponse = methodResult;
                            }
                            else
                            {
                                cresult.CommandResponse = CoreHelper.ToXMLString(methodResult, false);
                            }
                        }

                        paraminfo = null;
                        invokeparams = null;
                        methodResult = null;
                    }
                    else if (SystemCommands.ContainsKey(cobj.Command))
                    {
                        // Perform the requested command
                        ParameterInfo[] paraminfo = SystemCommands[cobj.Command].GetParameters();

                        // Same positional parameter mapping again, invoked on
                        // SystemController.Current.
                        object[] invokeparams = new object[paraminfo.Length];

                        for (int i2 = 0; i2 < paraminfo.Length; i2++)
                        {
                            invokeparams[i2] = CommandParams[i2];
                        } // for(i2)

                        object methodResult = SystemCommands[cobj.Command].Invoke(SystemController.Current, invokeparams);
                        if (methodResult != null)
                        {
                            if (CoreHelper.IsMessageSupported(methodResult))
                            {
                                cresult.CommandResponse = methodResult;
                            }
                            else
                            {
                                cresult.CommandResponse = CoreHelper.ToXMLString(methodResult, false);
                            }
                        }

                        paraminfo = null;
                        invokeparams = null;
                        methodResult = null;
                    }
                    else
                    {
                        // An unknown name is not an exception: it is logged at Error level, put
                        // into the result's ErrorMessage, and reported as failure.
                        string errorString = string.Format("Invalid command: [{0}]", cobj.ToCommandString());
                        ErrorString = errorString;

                        // Write to the log
                        Core.NLog.CoreLogger.WriteToLog(
                            String.Empty, Core.NLog.LogLevel.Error, Core.NLog.EventIDs.None.ToString(),
                            String.Empty, String.Empty, String.Empty, errorString, false);

                        // Reset before the return
                        cresult.ErrorMessage = errorString;
                        bSuccess = false;
                    }
                }
                catch (Exception ex)
                {
                    // Builds a comma-separated list of the parameters for the error text. An
                    // element whose ToString throws, such as a null element, adds nothing, but its
                    // separator is still added; for example, ["a", null, 3] gives "a, , 3".
                    var cmdObjectParams = string.Empty;

                    // Occasionally the CommandParams are null ('variable parameter list', not 'no params' is the issue)
                    if (cobj.CommandParams != null)
                    {
                        for (int i = 0; i < cobj.CommandParams.Count; i++)
                        {
                            try
                            {
                                cmdObjectParams += cobj.CommandParams[i].ToString();
                            }
                            catch
                            {
                            }
                            if (i < cobj.CommandParams.Count - 1)
                            {
                                cmdObjectParams += ", ";
                            }
                        }
                    }

                    string errorString = String.Format("Command [{0}({1})] caused error: {2}.", cobj.Command, cmdObjectParams, ex.Message);
                    // Appending the inner message matters for invoked methods, whose own exception
                    // arrives wrapped as the inner exception.
                    if (ex.InnerException != null)
                    {
                        errorString += String.Format(" Inner exception: {0}", ex.InnerException.Message);
                    }
                    ErrorString = errorString;

                    // Reset before the return
                    cresult.ErrorMessage = errorString;

                    // Write to the log
                    Core.NLog.CoreLogger.WriteToLog(
                        String.Empty, Core.NLog.LogLevel.Error, Core.NLog.EventIDs.None.ToString(),
                        String.Empty, String.Empty, String.Empty, errorString, false);

                    // The Alert replaces any response set before the failure, so the client
                    // receives the error rather than a partial result.
                    cobj.Result.CommandResponse = new Alert(ex);
                    bSuccess = false;
                }            

                CommandParams = null;
                cresult = null;

            }
            return bSuccess;
            
        }

    }
}
