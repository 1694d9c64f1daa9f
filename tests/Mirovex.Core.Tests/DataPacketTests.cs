/*
 * Round-trips each kind of data packet through CmdProcessor's create and decode methods. Extreme
 * values check that nothing is lost in encoding.
 */
using System;
using Mirovex.Core.Server;
using Xunit;

namespace Mirovex.Core.Tests
{
    public class DataPacketTests
    {
        [Fact]
        public void DataPacketsDecodeToWhatWasCreated()
        {
            CmdProcessor cp = TestSupport.NewCmdProcessor();

            int[] ints = { 1, -2, int.MaxValue };
            double[] doubles = { 0.5, -1e300 };
            Tuple<int, double>[] intDoubles = { Tuple.Create(3, 2.5), Tuple.Create(-4, 1e-9) };
            Tuple<double, double>[] doubleDoubles = { Tuple.Create(1.25, -7.0) };

            // Three ints take 12 bytes, 4 per int, with no header. Two int-double pairs take 24
            // bytes, 4 + 8 per pair.
            Assert.Equal(12, cp.CreateDataPacketIntArray(ints).Length);
            Assert.Equal(ints, cp.DecodeDataPacketIntArray(cp.CreateDataPacketIntArray(ints)));
            Assert.Equal(doubles, cp.DecodeDataPacketDoubleArray(cp.CreateDataPacketDoubleArray(doubles)));
            Assert.Equal(24, cp.CreateDataPacketIntDoubleMatrix(intDoubles).Length);
            Assert.Equal(intDoubles, cp.DecodeDataPacketIntDoubleMatrix(cp.CreateDataPacketIntDoubleMatrix(intDoubles)));
            Assert.Equal(doubleDoubles, cp.DecodeDataPacketDoubleDoubleMatrix(cp.CreateDataPacketDoubleDoubleMatrix(doubleDoubles)));
        }
    }
}
