using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using App.Strings;

namespace App.Security {
	internal static class SecureDirectory {
		internal const Int32 MaxFileCount = 512;
		internal const Int32 MaxEntries = 1024;
		internal const Int64 MaxTotalBytes = 16L * 1024L * 1024L;
		internal const Int64 MaxFileBytes = 28L * 1024L;
		private static readonly TimeSpan StaleAge = TimeSpan.FromMinutes(15.0);
		private const Int32 MaxJournalScan = 1024;
		private static readonly Regex JournalPattern = new Regex(StringTable.nO(), RegexOptions.CultureInvariant);
		private static readonly Regex BackupPattern = new Regex(StringTable.no(), RegexOptions.CultureInvariant);

		internal static String GetSecureDataPath() {
			String data = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			// Fails rather than building a path relative to the current directory.
			if (String.IsNullOrWhiteSpace(data))
				throw new InvalidDataException(StringTable.nk());
			return Path.Combine(Path.Combine(Path.GetFullPath(data), StringTable.nL()), StringTable.nl());
		}
		internal static Boolean TryGetSecureDataPath(out String safe) {
			safe = null;
			try { return TryResolveSecureDirectory(GetSecureDataPath(), out safe); } catch { safe = null; return false; }
		}
		internal static Boolean TryResolveSecureDirectory(String path, out String safe) {
			safe = null;
			try {
				String fullPath = Path.GetFullPath(path);
				String parent = Path.GetDirectoryName(fullPath);
				if (String.IsNullOrWhiteSpace(parent))
					return false;
				using (DirectoryGuard.FileTransaction guard = new DirectoryGuard.FileTransaction(true)) {
					guard.Pin(parent);
					guard.Pin(fullPath);
					DirectoryGuard.RequireDirectory(fullPath);
					ApplyOwnerOnlyAcl(fullPath);
					// The guard is rechecked after each phase (ACL, cleanup, size scan). Any false
					// result rejects the folder, and no path is returned.
					if (!guard.IsUnchanged())
						return false;
					DateTime cutoff = DateTime.UtcNow - StaleAge;
					Int32 seen = 0;
					foreach (String journal in Directory.EnumerateFiles(fullPath, StringTable.nM(), SearchOption.TopDirectoryOnly)) {
						// The scan is capped so that a flooded folder cannot stall startup; files
						// past the first 1024 are left for a later run.
						if (++seen > MaxJournalScan)
							break;
						String name = Path.GetFileName(journal);
						if (JournalPattern.IsMatch(name) || BackupPattern.IsMatch(name)) {
							// Each journal or backup file is opened before its age is checked and
							// the stream is held during the check. Files written in the last 15
							// minutes are left alone. Any failure on one file is ignored, so
							// cleanup never blocks resolution.
							try {
								DirectoryGuard.FileIdentity identity;
								using (FileStream stream = DirectoryGuard.OpenFile(journal)) {
									identity = DirectoryGuard.Identify(stream);
									if (File.GetLastWriteTimeUtc(journal) >= cutoff)
										continue;
								}
								DirectoryGuard.DeleteIfSame(journal, identity);
							} catch { }
						}
					}
					if (!guard.IsUnchanged())
						return false;
					Int32 entries = 0;
					foreach (String _ in Directory.EnumerateFileSystemEntries(fullPath, StringTable.nM(), SearchOption.TopDirectoryOnly)) {
						if (++entries > MaxEntries)
							return false;
					}
					Int32 payloadCount = 0;
					Int64 payloadBytes = 0;
					foreach (String payload in Directory.EnumerateFiles(fullPath, StringTable.nm(), SearchOption.TopDirectoryOnly)) {
						if (++payloadCount > MaxFileCount)
							return false;
						using (FileStream stream = DirectoryGuard.OpenFile(payload)) {
							Int64 length = stream.Length;
							// An empty payload file fails the whole folder, just like an oversized
							// one.
							if (length <= 0L || length > MaxFileBytes)
								return false;
							payloadBytes += length;
							if (payloadBytes > MaxTotalBytes)
								return false;
						}
					}
					// After the scan, the folder must still have room for one more maximum-size
					// file. With 16 MiB = 16777216 and 28 KiB = 28672, existing payload may total
					// at most 16748544 bytes, with fewer than 1024 entries and 512 payload files.
					if (entries >= MaxEntries || payloadCount >= MaxFileCount || payloadBytes + MaxFileBytes > MaxTotalBytes || !guard.IsUnchanged())
						return false;
				}
				safe = fullPath;
				return true;
			} catch { safe = null; return false; }
		}
		internal static Boolean TryGetValidatedDirectory(out String safe) {
			safe = null;
			try { return TryValidateDirectory(GetSecureDataPath(), out safe); } catch { safe = null; return false; }
		}
		internal static Boolean TryValidateDirectory(String path, out String safe) {
			safe = null;
			try {
				String fullPath = Path.GetFullPath(path);
				String parent = Path.GetDirectoryName(fullPath);
				// Validation only inspects the folder; unlike TryResolveSecureDirectory, it never
				// changes the ACL or deletes files.
				if (String.IsNullOrWhiteSpace(parent) || !IsRealDirectory(parent) || !IsRealDirectory(fullPath) || !HasOwnerOnlyAcl(fullPath))
					return false;
				DirectoryGuard.RequireDirectory(fullPath);
				safe = fullPath;
				return true;
			} catch { safe = null; return false; }
		}
		private static Boolean IsRealDirectory(String path) {
			if (String.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
				return false;
			FileAttributes attributes = File.GetAttributes(path);
			// Junctions and symbolic links carry the ReparsePoint attribute and are rejected even
			// though they report as directories.
			return (attributes & FileAttributes.Directory) != 0
				&& (attributes & FileAttributes.ReparsePoint) == 0;
		}
		private static void ApplyOwnerOnlyAcl(String path) {
			SecurityIdentifier currentUser = WindowsIdentity.GetCurrent().User;
			if (currentUser == null)
				throw new InvalidDataException(StringTable.nN());
			DirectorySecurity security = new DirectorySecurity();
			// Protection on with inherited rules discarded, so only the three explicit rules below
			// remain. Each one also inherits to files and subfolders.
			security.SetAccessRuleProtection(true, false);
			security.SetOwner(currentUser);
			security.AddAccessRule(new FileSystemAccessRule(
				currentUser,
				FileSystemRights.FullControl,
				InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
				PropagationFlags.None,
				AccessControlType.Allow));
			security.AddAccessRule(new FileSystemAccessRule(
				new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
				FileSystemRights.FullControl,
				InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
				PropagationFlags.None,
				AccessControlType.Allow));
			security.AddAccessRule(new FileSystemAccessRule(
				new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
				FileSystemRights.FullControl,
				InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
				PropagationFlags.None,
				AccessControlType.Allow));
			Directory.SetAccessControl(path, security);
			// The ACL is read back after it is written, and a mismatch throws rather than leaving
			// a folder that might be open to others.
			if (!HasOwnerOnlyAcl(path))
				throw new InvalidDataException(StringTable.nn());
		}
		private static Boolean HasOwnerOnlyAcl(String path) {
			try {
				SecurityIdentifier currentUser = WindowsIdentity.GetCurrent().User;
				if (currentUser == null)
					return false;
				DirectorySecurity security = Directory.GetAccessControl(
					path,
					AccessControlSections.Access | AccessControlSections.Owner);
				// Deny rules and inherited rules are not checked. Only explicit allow rules must
				// name the current user, SYSTEM or Administrators, and the owner must be the
				// current user.
				if (!security.AreAccessRulesProtected
					|| !currentUser.Equals(security.GetOwner(typeof(SecurityIdentifier))))
					return false;
				String allowedUser = currentUser.Value;
				String allowedSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Value;
				String allowedAdmins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Value;
				foreach (FileSystemAccessRule rule in security.GetAccessRules(true, false, typeof(SecurityIdentifier))) {
					if (rule.AccessControlType != AccessControlType.Allow)
						continue;
					String identity = ((SecurityIdentifier)rule.IdentityReference).Value;
					if (identity != allowedUser
						&& identity != allowedSystem
						&& identity != allowedAdmins)
						return false;
				}
				return true;
			} catch { return false; }
		}
	}

	internal static class TimedRunner {
		private static Int32 busy;
		internal static Boolean RunWithTimeout(Action action, Int32 timeoutMs) {
			// Only one action runs at a time, and the timeout must be 0 to 250 ms. A call made
			// while another is still running returns false at once instead of waiting.
			if (action == null || timeoutMs < 0 || timeoutMs > 250
				|| Interlocked.CompareExchange(ref busy, 1, 0) != 0)
				return false;
			Boolean started = false;
			try {
				Boolean success = false;
				Thread thread = new Thread(() => {
					try { action(); success = true; }
					catch { }
					finally { Interlocked.Exchange(ref busy, 0); }
				});
				thread.IsBackground = true;
				thread.Name = StringTable.nP();
				thread.Start();
				// Once the thread has started, the worker owns the busy flag. The catch below
				// resets the flag only if the start itself failed; otherwise both could clear it.
				started = true;
				// The result is true only if the action finished within the timeout and did not
				// throw. A timed-out thread is background, so it cannot keep the process alive.
				return thread.Join(timeoutMs) && success;
			} catch {
				if (!started)
					Interlocked.Exchange(ref busy, 0);
				return false;
			}
		}
	}

	internal sealed class TcpEndpoint {
		private readonly System.Net.IPAddress address;
		private readonly Int32 port;

		internal TcpEndpoint(String listen, Int32 port) {
			System.Net.IPAddress parsed;
			if (!System.Net.IPAddress.TryParse(listen, out parsed))
				throw new ArgumentException(StringTable.np(), StringTable.nQ());
			if (port < 1 || port > 65535)
				throw new ArgumentOutOfRangeException(StringTable.nq());
			address = NormalizeAddress(parsed);
			this.port = port;
		}

		internal TcpLookupResult FindMatch(IList<TcpRow> rows, Int32 ownerPid) {
			if (rows == null)
				throw new ArgumentNullException(StringTable.nR());
			if (ownerPid <= 0)
				throw new ArgumentOutOfRangeException(StringTable.lm());
			TcpRow duplicateMatch = null;
			foreach (TcpRow row in rows) {
				if (row == null || row.LocalPort != port) continue;
				Boolean sameAddress = address.Equals(NormalizeAddress(row.LocalAddress));
				// Rows owned by the given process end the search only when the row is in state 3,
				// 4 or 5 and bound to a different address on the same port. Its rows on the same
				// address are passed over.
				if ((Int32)row.ProcessId == ownerPid) {
					if (!IsActiveState(row.State) || sameAddress) continue;
					return new TcpLookupResult(true, false, ownerPid, row, address, port);
				}
				// For other processes, only the first established (state 5) row on the same
				// address and port is kept, and it is reported as a partial match.
				if (row.State == 5U && sameAddress && duplicateMatch == null)
					duplicateMatch = row;
			}
			return new TcpLookupResult(false, duplicateMatch != null, ownerPid, duplicateMatch, address, port);
		}

		internal String FormatMessage(Int32 pid, String identity) {
			return StringTable.nr() + pid.ToString(System.Globalization.CultureInfo.InvariantCulture)
				+ StringTable.EL() + identity + StringTable.nS() + FormatAddress(address)
				+ StringTable.ns() + port.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		internal static Boolean IsActiveState(UInt32 state) {
			// The MIB_TCP_STATE values SYN_SENT, SYN_RCVD and ESTAB; LISTEN (2) is not included.
			return state == 3U || state == 4U || state == 5U;
		}
		internal static System.Net.IPAddress NormalizeAddress(System.Net.IPAddress value) {
			if (value == null) throw new ArgumentNullException(StringTable.nT());
			return value.IsIPv4MappedToIPv6 ? value.MapToIPv4() : value;
		}
		internal static String FormatAddress(System.Net.IPAddress value) {
			return NormalizeAddress(value).ToString().Replace(StringTable.nt(), StringTable.nU()).ToLowerInvariant();
		}
	}

	internal sealed class TcpRow {
		internal readonly System.Net.IPAddress LocalAddress;
		internal readonly Int32 LocalPort;
		internal readonly UInt32 State;
		internal readonly UInt32 ProcessId;
		internal readonly Int32 AddressFamily;
		internal TcpRow(System.Net.IPAddress address, Int32 port, UInt32 state, UInt32 pid, Int32 domain) {
			if (address == null) throw new ArgumentNullException(StringTable.nu());
			// Port 0 is accepted here, unlike in TcpEndpoint, so that unbound rows from the table
			// can still be stored.
			if (port < 0 || port > 65535) throw new ArgumentOutOfRangeException(StringTable.nV());
			LocalAddress = address; LocalPort = port; State = state; ProcessId = pid; AddressFamily = domain;
		}
	}

	internal sealed class TcpLookupResult {
		internal readonly Boolean IsExact;
		internal readonly Boolean HasPartialMatch;
		internal readonly TcpRow Row;
		private readonly Int32 requestedPid;
		private readonly System.Net.IPAddress endpoint;
		private readonly Int32 port;
		internal TcpLookupResult(Boolean exact, Boolean partial, Int32 requestedPid, TcpRow match,
				System.Net.IPAddress endpoint, Int32 port) {
			IsExact = exact; HasPartialMatch = partial; this.requestedPid = requestedPid; Row = match; this.endpoint = endpoint; this.port = port;
		}
		internal String Describe() {
			if (Row == null) return StringTable.nv();
			return StringTable.nW() + (IsExact ? StringTable.nX() : StringTable.nw()) + StringTable.nx()
				+ requestedPid.ToString(System.Globalization.CultureInfo.InvariantCulture) + StringTable.nY()
				+ Row.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture) + StringTable.ny()
				+ TcpEndpoint.FormatAddress(Row.LocalAddress) + StringTable.nZ() + Row.LocalPort.ToString(System.Globalization.CultureInfo.InvariantCulture)
				+ StringTable.nz() + StateName(Row.State) + StringTable.GetText323() + Row.State.ToString(System.Globalization.CultureInfo.InvariantCulture)
				+ StringTable.OA() + (Row.AddressFamily == 23 ? StringTable.OB() : StringTable.Oa()) + StringTable.nS()
				+ TcpEndpoint.FormatAddress(endpoint) + StringTable.ns() + port.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}
		private static String StateName(UInt32 state) {
			switch (state) {
				case 3U: return StringTable.Ob();
				case 4U: return StringTable.OC();
				case 5U: return StringTable.Oc();
				default: return StringTable.eg();
			}
		}
	}

	internal static class TcpTableReader {
		private const UInt32 ErrorInsufficientBuffer = 122U;
		private const Int32 MaxTableBytes = 16 * 1024 * 1024;
		private const Int32 MaxAttempts = 3;
		[DllImport("iphlpapi.dll", EntryPoint = "GetExtendedTcpTable")]
		private static extern UInt32 GetExtendedTcpTable(IntPtr table, ref Int32 size, Boolean order,
			Int32 domain, Int32 tableClass, Int32 reserved);
		internal delegate UInt32 TcpTableInvoker(IntPtr table, ref Int32 size, Boolean order,
			Int32 domain, Int32 tableClass, Int32 reserved);
		internal static Boolean TryReadTcpTable(out IList<TcpRow> rows, out String failure) {
			return TryReadTcpTableWith(GetExtendedTcpTable, out rows, out failure);
		}
		internal static Boolean TryReadTcpTableWith(TcpTableInvoker invoker, out IList<TcpRow> rows, out String failure) {
			rows = null; failure = null;
			if (invoker == null) throw new ArgumentNullException(StringTable.OD());
			List<TcpRow> collected = new List<TcpRow>();
			try {
				// 2 and 23 are the IPv4 and IPv6 address families. Both tables must read
				// successfully, or no rows are returned at all.
				foreach (Int32 domain in new Int32[] { 2, 23 }) {
					if (!ReadTable(invoker, domain, collected, out failure)) return false;
				}
				rows = collected;
				return true;
			} catch (Exception exception) {
				failure = StringTable.Od() + exception.GetType().Name;
				return false;
			}
		}
		private static Boolean ReadTable(TcpTableInvoker invoker, Int32 domain, List<TcpRow> output, out String failure) {
			failure = null;
			String label = StringTable.OE() + (domain == 23 ? StringTable.OB() : StringTable.Oa()) + StringTable.EL();
			Int32 size = 0;
			// The first call passes no buffer, only to learn the size needed. Table class 5 asks
			// for rows that carry the owning process id.
			UInt32 result = invoker(IntPtr.Zero, ref size, false, domain, 5, 0);
			if (result != ErrorInsufficientBuffer && result != 0U) { failure = label + StringTable.Oe() + result.ToString(System.Globalization.CultureInfo.InvariantCulture); return false; }
			// The table can grow between the size query and the copy. ERROR_INSUFFICIENT_BUFFER
			// updates size, so the loop retries with a larger buffer, at most three times.
			for (Int32 attempt = 0; attempt < MaxAttempts; attempt++) {
				// An empty or oversized size (under the 4-byte count header, or over 16 MiB) is
				// refused before allocating.
				if (size < 4 || size > MaxTableBytes) { failure = label + StringTable.OF(); return false; }
				Int32 capacity = size;
				IntPtr table = Marshal.AllocHGlobal(capacity);
				try {
					result = invoker(table, ref size, false, domain, 5, 0);
					if (result == ErrorInsufficientBuffer) continue;
					if (result != 0U) { failure = label + StringTable.Of() + result.ToString(System.Globalization.CultureInfo.InvariantCulture); return false; }
					// The size reported back must fit in what was allocated; anything else is
					// treated as a corrupt read.
					if (size < 4 || size > capacity) { failure = label + StringTable.OG(); return false; }
					UInt32 count = unchecked((UInt32)Marshal.ReadInt32(table));
					// Row layouts: an IPv4 row is state, local address, local port, remote
					// address, remote port and pid (24 bytes). An IPv6 row is 16-byte local
					// address, scope, port, remote address, remote scope, remote port, state and
					// pid (56 bytes). The offsets below read the local fields of these layouts.
					Int32 stride = domain == 23 ? 56 : 24;
					// The row count must fit in the returned bytes. For example, an IPv4 table of
					// 100 bytes holds at most (100 - 4) / 24 = 4 rows.
					if (count > unchecked((UInt32)((size - 4) / stride))) { failure = label + StringTable.Og(); return false; }
					Byte[] bytes = new Byte[size];
					Marshal.Copy(table, bytes, 0, size);
					for (Int32 i = 0; i < unchecked((Int32)count); i++) {
						Int32 offset = 4 + i * stride;
						Int32 addressOffset = offset + (domain == 23 ? 0 : 4);
						Int32 portOffset = offset + (domain == 23 ? 20 : 8);
						Byte[] addressBytes = new Byte[domain == 23 ? 16 : 4];
						Buffer.BlockCopy(bytes, addressOffset, addressBytes, 0, addressBytes.Length);
						System.Net.IPAddress address;
						if (domain == 23) {
							UInt32 scope = unchecked((UInt32)System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, offset + 16)));
							address = new System.Net.IPAddress(addressBytes, scope);
						} else address = new System.Net.IPAddress(addressBytes);
						// Ports are stored in network byte order in the low two bytes, so the
						// first byte is the high one. For example, bytes 0x1F 0x90 give port 8080.
						Int32 port = (bytes[portOffset] << 8) | bytes[portOffset + 1];
						UInt32 state = BitConverter.ToUInt32(bytes, offset + (domain == 23 ? 48 : 0));
						UInt32 pid = BitConverter.ToUInt32(bytes, offset + (domain == 23 ? 52 : 20));
						output.Add(new TcpRow(address, port, state, pid, domain));
					}
					return true;
				} finally { Marshal.FreeHGlobal(table); }
			}
			failure = label + StringTable.OH();
			return false;
		}
	}
	internal static class CommandLineParser {
		internal const Int32 MaxCommandLineLength = 32767;
		private const Int32 MaxTokens = 512;

		internal static Boolean TryParseCommandLine(String commandLine, out String report) {
			report = null;
			List<String> tokens;
			// At least an executable and one more token are required.
			if (!TryTokenize(commandLine, out tokens) || tokens.Count < 2) return false;
			String executable = tokens[0];
			// Both separators are accepted; a name with no separator gives -1, so the whole token
			// is used.
			Int32 nameStart = Math.Max(executable.LastIndexOf('\\'), executable.LastIndexOf('/'));
			String executableName = executable.Substring(nameStart + 1);
			if (!executableName.Equals(StringTable.Oh(), StringComparison.OrdinalIgnoreCase)
				&& !executableName.Equals(StringTable.OI(), StringComparison.OrdinalIgnoreCase)
				&& !executableName.Equals(StringTable.Oi(), StringComparison.OrdinalIgnoreCase)
				&& !executableName.Equals(StringTable.OJ(), StringComparison.OrdinalIgnoreCase)) return false;
			for (Int32 i = 1; i < tokens.Count; i++) if (tokens[i].StartsWith(StringTable.Oj(), StringComparison.Ordinal)) return false;
			Int32 commandIndex = -1;
			// Options run until the first token without a leading dash, which is the command. An
			// empty token anywhere in that range rejects the line.
			for (Int32 i = 1; i < tokens.Count; i++) {
				String token = tokens[i];
				if (token.Length == 0) return false;
				if (token[0] != '-') { commandIndex = i; break; }
				if (token == StringTable.OK() || token == StringTable.Ok() || token == StringTable.OL()
					|| token.StartsWith(StringTable.Ol(), StringComparison.Ordinal) || token == StringTable.OM()
					|| token.StartsWith(StringTable.Om(), StringComparison.Ordinal) || token == StringTable.ON()
					|| token == StringTable.On() || token == StringTable.OO() || token == StringTable.Oo()
					|| token == StringTable.OP() || token == StringTable.Op() || token == StringTable.OQ()
					|| token == StringTable.Oq() || token == StringTable.OR()) return false;
				// An option that takes a value consumes the next token. That value must exist, be
				// non-empty and not start with a dash.
				if (TakesValue(token)) { if (++i >= tokens.Count || tokens[i].Length == 0 || tokens[i][0] == '-') return false; }
				else if (!IsAllowedOption(token)) return false;
			}
			// A line made only of options has no command and is rejected.
			if (commandIndex < 0) return false;
			String command = tokens[commandIndex];
			if (command == StringTable.Or()) report = StringTable.Ou();
			else if (command == StringTable.OS()) report = StringTable.OV();
			else if (command == StringTable.Os() || command == StringTable.OT()) report = StringTable.Ov();
			else if (command == StringTable.Ot()) report = StringTable.OW();
			else if (command == StringTable.OU()) {
				String subcommand = null;
				// The subcommand comes either as a separate token after a marker option or joined
				// to a prefix. Only the first occurrence counts.
				for (Int32 i = commandIndex + 1; i < tokens.Count; i++) {
					if (tokens[i] == StringTable.Ow()) { if (++i >= tokens.Count) return false; subcommand = tokens[i]; break; }
					if (tokens[i].StartsWith(StringTable.OX(), StringComparison.Ordinal)) { subcommand = tokens[i].Substring(StringTable.OX().Length); break; }
				}
				if (subcommand == StringTable.Ox()) report = StringTable.oa();
				else if (subcommand == StringTable.OY() || subcommand == StringTable.Oy()) report = StringTable.oB();
				else if (subcommand == StringTable.OZ() || subcommand == StringTable.Oz()) report = StringTable.ob();
				else if (subcommand == StringTable.oA()) report = StringTable.oC();
				else return false;
				report = report + StringTable.oc() + command + StringTable.oD() + subcommand;
				return true;
			} else return false;
			report = report + StringTable.oc() + command;
			return true;
		}

		private static Boolean TakesValue(String token) {
			if (token == null) { } else { switch (token.Length) { case 4: case 5: case 6: case 7: case 8: case 9: break; case 13: switch (token[6]) { case 'l': if (token == StringTable.of()) return true; break; case 'm': if (token == StringTable.oG()) return true; break; case 'e': if (token == StringTable.og()) return true; break; } break; case 11: switch (token[6]) { case 'o': if (token == StringTable.oI()) return true; break; case 'r': if (token == StringTable.oi()) return true; break; } break; case 3: if (token == StringTable.od()) return true; break; case 10: if (token == StringTable.oE()) return true; break; case 12: if (token == StringTable.oe()) return true; break; case 2: if (token == StringTable.oF()) return true; break; case 21: if (token == StringTable.oH()) return true; break; case 15: if (token == StringTable.oh()) return true; break; case 14: if (token == StringTable.oJ()) return true; break; case 22: if (token == StringTable.oj()) return true; break; } }
			return false;
		}
		private static Boolean IsAllowedOption(String token) {
			Int32 equals = token.IndexOf('=');
			// The joined form key=value is accepted only when the key itself takes a value and
			// both sides of the equals sign are non-empty.
			if (equals > 0 && equals < token.Length - 1 && TakesValue(token.Substring(0, equals)) && token.StartsWith(StringTable.oK(), StringComparison.Ordinal)) return true;
			if (token.StartsWith(StringTable.ok(), StringComparison.Ordinal)) return token.Length > 2;
			foreach (String prefix in new String[] { StringTable.oL(), StringTable.ol(), StringTable.oM(), StringTable.om(), StringTable.oN(), StringTable.on(), StringTable.oO(), StringTable.oo(), StringTable.oP(), StringTable.op(), StringTable.oQ(), StringTable.oq(), StringTable.oR(), StringTable.@or(), StringTable.oS(), StringTable.os(), StringTable.oT(), StringTable.ot(), StringTable.oU(), StringTable.ou(), StringTable.oV(), StringTable.ov() })
				if (token.StartsWith(prefix, StringComparison.Ordinal) && token.Length > prefix.Length) return true;
			if (token != null) { switch (token.Length) { case 7: switch (token[2]) { case 'l': if (token == StringTable.oW()) return true; break; case 'e': if (token == StringTable.ow()) return true; break; case 'm': if (token == StringTable.oX()) return true; break; case 'b': if (token == StringTable.ox()) return true; break; case 'd': if (token == StringTable.oY()) return true; break; } break; case 4: switch (token[2]) { case '3': if (token == StringTable.oy()) return true; break; case '6': if (token == StringTable.oZ()) return true; break; case 's': if (token == StringTable.oz() || token == StringTable.PA()) return true; break; case 'r': if (token == StringTable.Pa()) return true; break; } break; case 3: switch (token[1]) { case 'e': if (token == StringTable.PB()) return true; break; case 'd': if (token == StringTable.Pb()) return true; break; } break; case 14: switch (token[1]) { case '-': if (token == StringTable.Pe()) return true; break; case 'X': if (token == StringTable.PF()) return true; break; } break; case 8: switch (token[1]) { case 'v': if (token == StringTable.Pf()) return true; break; case 'X': if (token == StringTable.PG()) return true; break; } break; case 6: switch (token[2]) { case 'c': if (token == StringTable.PH()) return true; break; case 'd': if (token == StringTable.Ph()) return true; break; case 'p': if (token == StringTable.PI()) return true; break; } break; case 11: switch (token[2]) { case 'c': if (token == StringTable.PJ()) return true; break; case 'n': if (token == StringTable.Pi()) return true; break; } break; case 16: switch (token[2]) { case 'e': if (token == StringTable.PK()) return true; break; case 'd': if (token == StringTable.Pk()) return true; break; } break; case 17: if (token == StringTable.PC()) return true; break; case 18: if (token == StringTable.Pc()) return true; break; case 23: if (token == StringTable.PD()) return true; break; case 24: if (token == StringTable.Pd()) return true; break; case 12: if (token == StringTable.PE()) return true; break; case 5: if (token == StringTable.Pg()) return true; break; case 9: if (token == StringTable.Pj()) return true; break; } }
			return false;
		}
		private static Boolean TryTokenize(String commandLine, out List<String> tokens) {
			tokens = null;
			// Control characters other than tab are refused, so newlines and NULs cannot split or
			// hide arguments. 32767 is the Windows command-line length limit.
			if (String.IsNullOrWhiteSpace(commandLine) || commandLine.Length > MaxCommandLineLength) return false; foreach (Char ch in commandLine) if (Char.IsControl(ch) && ch != '\t') return false;
			List<String> output = new List<String>();
			Int32 index = 0;
			while (true) {
				while (index < commandLine.Length && (commandLine[index] == ' ' || commandLine[index] == '\t')) index++;
				if (index == commandLine.Length) break;
				// More than 512 tokens rejects the line.
				if (output.Count >= MaxTokens) return false;
				StringBuilder token = new StringBuilder();
				Boolean quoted = false;
				while (index < commandLine.Length) {
					Char ch = commandLine[index];
					if (!quoted && (ch == ' ' || ch == '\t')) break;
					// Backslashes follow the Windows argument rules. 2n backslashes before a quote
					// give n backslashes and toggle quoting; 2n+1 give n backslashes and a literal
					// quote. For example, a\\\"b becomes a\"b. Backslashes not before a quote are
					// kept as they are.
					if (ch == '\\') {
						Int32 start = index;
						while (index < commandLine.Length && commandLine[index] == '\\') index++;
						Int32 count = index - start;
						if (index < commandLine.Length && commandLine[index] == '"') {
							token.Append('\\', count / 2);
							if ((count & 1) != 0) { token.Append('"'); index++; }
							else if (quoted && index + 1 < commandLine.Length && commandLine[index + 1] == '"') { token.Append('"'); index += 2; }
							else { quoted = !quoted; index++; }
						} else token.Append('\\', count);
						continue;
					}
					if (ch == '"') {
						// Inside quotes, a doubled quote yields one literal quote and does not end
						// the quoted part.
						if (quoted && index + 1 < commandLine.Length && commandLine[index + 1] == '"') { token.Append('"'); index += 2; }
						else { quoted = !quoted; index++; }
						continue;
					}
					token.Append(ch);
					index++;
				}
				// An unterminated quote rejects the whole line instead of guessing where the token
				// ends.
				if (quoted) return false;
				output.Add(token.ToString());
			}
			tokens = output;
			return true;
		}

	}
}
