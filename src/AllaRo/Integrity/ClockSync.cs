using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using App.Strings;

namespace Integrity
{
    /// <summary>
    /// Measures the local clock against the named time source (one SNTP request) and offers to
    /// set it right.
    /// </summary>
    internal static class ClockSync
    {
        private const int TimeoutMilliseconds = 3000;
        private static readonly DateTime NtpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        [StructLayout(LayoutKind.Sequential)]
        private struct SystemTime
        {
            public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetSystemTime(ref SystemTime time);

        internal sealed class ClockSyncResult
        {
            internal readonly bool Measured;
            /// <summary>Seconds to add to the local clock: positive when it is behind the source.</summary>
            internal readonly double Offset;
            internal readonly string Words;

            internal ClockSyncResult(bool measured, double offset, string words)
            {
                Measured = measured;
                Offset = offset;
                Words = words;
            }

            /// <summary>False when nothing was measured, so a failed measurement never prompts.</summary>
            internal bool IsOffsetBeyond(double seconds)
            {
                return Measured && Math.Abs(Offset) > seconds;
            }
        }

        internal static ClockSyncResult MeasureClockOffset(Action<string> log)
        {
            try
            {
                byte[] request = new byte[48];
                request[0] = 0x1B; // leap 0, version 3, mode 3 (client)
                using (UdpClient udp = new UdpClient())
                {
                    udp.Client.SendTimeout = TimeoutMilliseconds;
                    udp.Client.ReceiveTimeout = TimeoutMilliseconds;
                    udp.Connect(StringTable.ClockSourceHost(), 123);
                    DateTime sent = DateTime.UtcNow;
                    udp.Send(request, request.Length);
                    IPEndPoint from = null;
                    byte[] answer = udp.Receive(ref from);
                    DateTime received = DateTime.UtcNow;
                    // A server answer has mode 4; stratum 0 is a refusal (kiss-o'-death).
                    if (answer.Length < 48 || (answer[0] & 7) != 4 || answer[1] == 0)
                        throw new InvalidDataException();
                    // The offset of the standard four-timestamp exchange; the network delay cancels
                    // out when it is the same both ways.
                    double offset = ((ReadTimestamp(answer, 32) - sent).TotalSeconds + (ReadTimestamp(answer, 40) - received).TotalSeconds) / 2d;
                    return new ClockSyncResult(true, offset, StringTable.ClockOffsetWords() + offset.ToString("+0.000;-0.000", CultureInfo.InvariantCulture)
                        + StringTable.ClockRoundTripWords() + ((received - sent).TotalMilliseconds).ToString("0", CultureInfo.InvariantCulture));
                }
            }
            catch (Exception ex)
            {
                string words = StringTable.ClockNotMeasured() + ex.GetType().Name;
                log?.Invoke(words);
                return new ClockSyncResult(false, 0d, words);
            }
        }

        private static DateTime ReadTimestamp(byte[] packet, int offset)
        {
            ulong seconds = (uint)(packet[offset] << 24 | packet[offset + 1] << 16 | packet[offset + 2] << 8 | packet[offset + 3]);
            ulong fraction = (uint)(packet[offset + 4] << 24 | packet[offset + 5] << 16 | packet[offset + 6] << 8 | packet[offset + 7]);
            return NtpEpoch.AddTicks((long)(seconds * TimeSpan.TicksPerSecond + fraction * TimeSpan.TicksPerSecond / 0x100000000UL));
        }

        /// <summary>The prompt that offers to set the clock.</summary>
        internal static string DescribeOffset(ClockSyncResult result)
        {
            return StringTable.ClockOffsetPromptPrefix() + DescribeOffsetShort(result) + StringTable.ClockOffsetPromptSuffix();
        }

        /// <summary>Whole seconds and the direction: a positive offset means the clock is behind.</summary>
        internal static string DescribeOffsetShort(ClockSyncResult result)
        {
            return Math.Round(Math.Abs(result.Offset)).ToString("0", CultureInfo.InvariantCulture)
                + (result.Offset > 0d ? StringTable.ClockBehindWords() : StringTable.ClockAheadWords());
        }

        /// <summary>The prompt that offers the Windows date and time settings instead.</summary>
        internal static string DescribeSettingsPrompt(ClockSyncResult result)
        {
            return StringTable.ClockSettingsPrompt() + DescribeOffsetShort(result);
        }

        /// <summary>
        /// Sets the system clock by the measured offset. SetSystemTime enables the system-time
        /// privilege itself, so it fails (1314) on a token that does not hold it; outcome tells
        /// what happened.
        /// </summary>
        internal static bool TrySetSystemTime(ClockSyncResult result, Action<string> log, out string outcome)
        {
            if (result == null || !result.Measured)
            {
                outcome = StringTable.ClockNotMeasured();
                return false;
            }
            DateTime target = DateTime.UtcNow.AddSeconds(result.Offset);
            SystemTime time = new SystemTime
            {
                Year = (ushort)target.Year, Month = (ushort)target.Month, DayOfWeek = (ushort)target.DayOfWeek, Day = (ushort)target.Day,
                Hour = (ushort)target.Hour, Minute = (ushort)target.Minute, Second = (ushort)target.Second, Milliseconds = (ushort)target.Millisecond
            };
            bool applied = false;
            try
            {
                applied = SetSystemTime(ref time);
                outcome = applied ? StringTable.ClockSetApplied() : StringTable.ClockSetFailed() + Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                outcome = StringTable.ClockSetFailed() + ex.GetType().Name;
            }
            log?.Invoke(outcome);
            return applied;
        }

        internal static void OpenDateTimeSettings(Action<string> log)
        {
            try
            {
                using (Process.Start(new ProcessStartInfo(StringTable.DateTimeSettingsUri()) { UseShellExecute = true })) { }
            }
            catch (Exception ex)
            {
                log?.Invoke(StringTable.DateTimeSettingsFailed() + ex.GetType().Name);
            }
        }
    }
}
