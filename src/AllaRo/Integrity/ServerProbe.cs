using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using App.Strings;

namespace Integrity {
	// Status ping to a game server that reads a count from its status response.
	internal static class ServerProbe {
		private const int TimeoutMilliseconds = 5000;
		private const int ProtocolVersion = 47;
		private const int MaximumAnswerBytes = 65536;

		internal static Task<int?> ProbeAsync(string host, int port) {
			return Task.Run(() => {
				try {
					using (var tcp = new TcpClient()) {
						// On timeout the connect task keeps running until the TcpClient is
						// disposed when the using block ends.
						if (!tcp.ConnectAsync(host, port).Wait(TimeoutMilliseconds)) return (int?)null;
						tcp.ReceiveTimeout = TimeoutMilliseconds;
						tcp.SendTimeout = TimeoutMilliseconds;
						var stream = tcp.GetStream();

						var handshake = new MemoryStream();
						WriteVarInt(handshake, 0); // packet id
						WriteVarInt(handshake, ProtocolVersion);
						var hostBytes = Encoding.UTF8.GetBytes(host);
						WriteVarInt(handshake, hostBytes.Length);
						handshake.Write(hostBytes, 0, hostBytes.Length);
						// The port goes out as an unsigned 16-bit big-endian value. Only the low
						// 16 bits of port are sent.
						handshake.WriteByte((byte)(port >> 8));
						handshake.WriteByte((byte)port);
						WriteVarInt(handshake, 1); // next state: status

						var frame = new MemoryStream();
						// The packet is prefixed with its body length as a VarInt. The length
						// counts the packet id, so the id must be written into the body before the
						// length is taken.
						WriteVarInt(frame, (int)handshake.Length);
						handshake.WriteTo(frame);
						frame.WriteTo(stream);
						stream.WriteByte(1); // status request: length 1, packet id 0
						stream.WriteByte(0);
						stream.Flush();

						int packetLength = ReadVarInt(stream);
						// Both lengths are bounded before allocation, so a hostile or corrupt
						// reply cannot force a large buffer.
						if (packetLength <= 0 || packetLength > MaximumAnswerBytes) return (int?)null;
						if (ReadVarInt(stream) != 0) return (int?)null; // status response packet
						int jsonLength = ReadVarInt(stream);
						if (jsonLength <= 0 || jsonLength > MaximumAnswerBytes) return (int?)null;
						var json = new byte[jsonLength];
						int offset = 0;
						// Read may return fewer bytes than asked for, so loop until the whole
						// string has arrived. A return of zero means the peer closed the
						// connection early.
						while (offset < jsonLength) {
							int read = stream.Read(json, offset, jsonLength - offset);
							if (read <= 0) return (int?)null;
							offset += read;
						}
						var match = Regex.Match(Encoding.UTF8.GetString(json), StringTable.xD());
						int count;
						// A missing match, a value that does not parse, or a negative count all
						// give null, the same as a network failure.
						if (!match.Success || !int.TryParse(match.Groups[1].Value, out count) || count < 0) return (int?)null;
						return count;
					}
				} catch { return (int?)null; }
			});
		}

		private static void WriteVarInt(Stream stream, int value) {
			// Negative values are written as their unsigned bits, which always takes five bytes.
			// For example, 300 is written as 0xAC 0x02.
			uint remaining = (uint)value;
			while (remaining >= 0x80u) {
				stream.WriteByte((byte)(remaining | 0x80u));
				remaining >>= 7;
			}
			stream.WriteByte((byte)remaining);
		}

		private static int ReadVarInt(Stream stream) {
			int result = 0;
			int position = 0;
			int current;
			do {
				current = stream.ReadByte();
				if (current < 0) throw new IOException(StringTable.xd());
				result |= (current & 0x7f) << (7 * position);
				// At most five bytes are accepted, which is enough for 32 bits. A sixth byte
				// throws instead of shifting bits out of range.
				if (++position > 5) throw new IOException(StringTable.xE());
			} while ((current & 0x80) != 0);
			return result;
		}
	}
}
