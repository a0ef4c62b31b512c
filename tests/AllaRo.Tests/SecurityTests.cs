using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using App.Security;
using App.Strings;
using Xunit;

namespace AllaRo.Tests
{
    /// <summary>
    /// Covers command-line classification, TCP table parsing, the timed runner, nonce skew and
    /// request throttling.
    /// </summary>
    public class SecurityTests
    {
        [Fact]
        public void CommandLineParserClassifiesTheCommandAndRefusesMalformedLines()
        {
            string report;
            // A known command with its argument is accepted and classified. Another executable, or
            // an unclosed quote, is refused.
            Assert.True(CommandLineParser.TryParseCommandLine(StringTable.Oh() + " " + StringTable.Or(), out report));
            Assert.Equal(StringTable.Ou() + StringTable.oc() + StringTable.Or(), report);
            Assert.False(CommandLineParser.TryParseCommandLine("C:\\other.exe " + StringTable.Or(), out report));
            Assert.False(CommandLineParser.TryParseCommandLine(StringTable.Oh() + " \"" + StringTable.Or(), out report));
        }

        /// <summary>
        /// An IPv4 row is 24 bytes: state at 0, local address at 4, local port at 8–9 high byte
        /// first, remote address at 12, remote port at 16–17, and process id at 20.
        /// </summary>
        private static byte[] Ipv4Row(uint state, byte[] local, int localPort, byte[] remote, int remotePort, uint pid)
        {
            var row = new byte[24];
            BitConverter.GetBytes(state).CopyTo(row, 0);
            local.CopyTo(row, 4); row[8] = (byte)(localPort >> 8); row[9] = (byte)localPort;
            remote.CopyTo(row, 12); row[16] = (byte)(remotePort >> 8); row[17] = (byte)remotePort;
            BitConverter.GetBytes(pid).CopyTo(row, 20);
            return row;
        }

        /// <summary>
        /// An IPv6 row is 56 bytes: local address at 0, port at 20–21, remote address at 24, port
        /// at 44–45, state at 48 and process id at 52. The bytes in between stay zero.
        /// </summary>
        private static byte[] Ipv6Row(uint state, byte[] local, int localPort, byte[] remote, int remotePort, uint pid)
        {
            var row = new byte[56];
            local.CopyTo(row, 0); row[20] = (byte)(localPort >> 8); row[21] = (byte)localPort;
            remote.CopyTo(row, 24); row[44] = (byte)(remotePort >> 8); row[45] = (byte)remotePort;
            BitConverter.GetBytes(state).CopyTo(row, 48);
            BitConverter.GetBytes(pid).CopyTo(row, 52);
            return row;
        }

        /// <summary>
        /// A table is an Int32 row count followed by the rows.
        /// </summary>
        private static byte[] Table(params byte[][] rows)
        {
            var table = new List<byte>(BitConverter.GetBytes(rows.Length));
            foreach (var row in rows) table.AddRange(row);
            return table.ToArray();
        }

        [Fact]
        public void TcpTableRowsFindTheProcessThatOwnsALocalEndpoint()
        {
            byte[] loopback = { 127, 0, 0, 1 }, remote = { 10, 1, 2, 3 };
            byte[] ipv6Loopback = new byte[16], ipv6Remote = new byte[16];
            ipv6Loopback[15] = 1; ipv6Remote[0] = 0xfd; ipv6Remote[15] = 7;
            // Keys 2 and 23 are the Windows address-family values for IPv4 and IPv6.
            var tables = new Dictionary<int, byte[]>
            {
                { 2, Table(Ipv4Row(5, loopback, 8080, remote, 5555, 77), Ipv4Row(5, remote, 5555, loopback, 9090, 88)) },
                { 23, Table(Ipv6Row(5, ipv6Loopback, 9090, ipv6Remote, 8080, 99)) },
            };
            TcpTableReader.TcpTableInvoker invoker = (IntPtr table, ref int size, bool order, int domain, int tableClass, int reserved) =>
            {
                byte[] bytes = tables[domain];
                // 122 is ERROR_INSUFFICIENT_BUFFER. The reader must retry with the size it was
                // given.
                if (table == IntPtr.Zero || size < bytes.Length) { size = bytes.Length; return 122U; }
                Marshal.Copy(bytes, 0, table, bytes.Length);
                size = bytes.Length;
                return 0U;
            };
            IList<TcpRow> rows; string failure;
            Assert.True(TcpTableReader.TryReadTcpTableWith(invoker, out rows, out failure), failure);
            // Two IPv4 rows and one IPv6 row make three.
            Assert.Equal(3, rows.Count);

            TcpLookupResult ipv4 = new TcpEndpoint("127.0.0.1", 8080).FindMatch(rows, 42);
            Assert.True(ipv4.HasPartialMatch);
            Assert.Equal(77U, ipv4.Row.ProcessId);
            TcpLookupResult ipv6 = new TcpEndpoint("::1", 9090).FindMatch(rows, 42);
            Assert.Equal(99U, ipv6.Row.ProcessId);
            Assert.Null(new TcpEndpoint("127.0.0.1", 9090).FindMatch(rows, 42).Row);

            // A count of 9 with no row bytes is a table shorter than it claims. The read fails and
            // yields no rows at all, not a partial list.
            tables[23] = new byte[] { 9, 0, 0, 0 };
            Assert.False(TcpTableReader.TryReadTcpTableWith(invoker, out rows, out failure));
            Assert.Null(rows);
        }

        [Fact]
        public void TimedRunnerStopsWaitingAtTheTimeoutAndRunsOneActionAtATime()
        {
            // 250 ms is the longest timeout accepted.
            Assert.True(TimedRunner.RunWithTimeout(() => { }, 250));
            // With the runner free, a timeout past 250 ms is refused.
            Assert.False(TimedRunner.RunWithTimeout(() => { }, 251));
            using (var release = new ManualResetEventSlim())
            {
                // The blocked action keeps the runner busy after its timeout, so the next call is
                // refused without running its action.
                Assert.False(TimedRunner.RunWithTimeout(() => release.Wait(5000), 50));
                bool ran = false;
                Assert.False(TimedRunner.RunWithTimeout(() => ran = true, 250));
                Assert.False(ran);
                // Lets the blocked action finish so the runner is free for later tests.
                release.Set();
            }
        }

        [Fact]
        public void TimestampedNonceAcceptsSkewUpToFifteenSeconds()
        {
            DateTime issued = DateTime.UtcNow.AddSeconds(-1);
            // Issued at 1000 ms. Checked at 16000 ms, the skew is 16000 − 1000 = 15000, the most
            // allowed. At 16001 the skew is 15001 and is refused.
            var nonce = new TimestampedNonce("n", issued, 1000);
            long skew;
            Assert.True(nonce.TryValidate(issued, 16000, out skew));
            Assert.Equal(15000, skew);
            Assert.False(nonce.TryValidate(issued, 16001, out skew));
            // A check before the issue time is refused and reports a skew of -1.
            Assert.False(nonce.TryValidate(issued, 999, out skew));
            Assert.Equal(-1, skew);
            Assert.False(nonce.TryValidate(issued.AddMilliseconds(1), 1000, out skew));
            // A local-kind issue time is refused even with identical values.
            Assert.False(new TimestampedNonce("n", DateTime.SpecifyKind(issued, DateTimeKind.Local), 0).TryValidate(issued, 0, out skew));
        }

        [Fact]
        public void RequestThrottleRisesWithEachValueAndGateCarriesTheClientIdAboveLow()
        {
            var throttle = new RequestThrottle();
            Assert.Equal(Level.Medium, throttle.Check("a"));
            Assert.Equal(Level.High, throttle.Check("b"));
            // An empty value checks as Low even right after a High.
            Assert.Equal(Level.Low, throttle.Check(""));
            Assert.Equal(Level.Medium, throttle.Check("c"));
            // At Low the gate carries no client id. Above Low it carries a fixed text, not the key
            // that was passed in.
            Assert.Equal(string.Empty, new RequestGate(Level.Low, "k").ClientId);
            Assert.Equal(StringTable.LO(), new RequestGate(throttle.Check("d"), "k").ClientId);
        }
    }
}
