/*
 * Defines the messages a UI exchanges with the coordinator, a length-prefixed binary codec for
 * them, the operating-system identity tied to a UI connection, a monotonic clock and a one-shot
 * signal that retires an operation. Requests can only be built through validating factories on
 * UiRequest, and responses through a constructor that checks their state, so anything encoded
 * already meets the rules the decoders check again. CoordinatorWireCodec writes a fixed 28-byte
 * header and then a body for each command. Decoding rebuilds objects through those same factories
 * and turns any validation or truncation failure into ProtocolFormatException. GetFrameLength lets
 * a stream reader turn the four-byte prefix into the full frame size before it reads the rest.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace GarleRen.Coordinator.Protocol
{
    /// <summary>
    /// Immutable launch settings. The constructor rejects values outside the ranges below, so every
    /// instance fits the ushort fields the codec writes (16384, 7680 and 4320 are all below 65536).
    /// </summary>
    public sealed class PlayPreferences
    {
        public int MemoryMiB { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public bool Fullscreen { get; private set; }
        public PlayPreferences(int memoryMiB, int width, int height, bool fullscreen)
        {
            if (memoryMiB < 512 || memoryMiB > 16384) throw new ArgumentOutOfRangeException("memoryMiB");
            if (width < 640 || width > 7680) throw new ArgumentOutOfRangeException("width");
            if (height < 480 || height > 4320) throw new ArgumentOutOfRangeException("height");
            MemoryMiB = memoryMiB; Width = width; Height = height; Fullscreen = fullscreen;
        }
    }
    /// <summary>
    /// A single message from the UI. Only the properties its Command uses are set, and the rest
    /// keep their defaults (Guid.Empty, null or 0). Instances exist only through the static
    /// factories, and each factory validates its inputs.
    /// </summary>
    public sealed class UiRequest
    {
        public UiCommand Command { get; private set; }
        public Guid RequestId { get; private set; }
        public Guid OperationId { get; private set; }
        public string Username { get; private set; }
        public PlayPreferences Preferences { get; private set; }
        public Guid ChallengeId { get; private set; }
        public string ChallengeResponse { get; private set; }
        public long LastEventSequence { get; private set; }
        /// <summary>
        /// Every request needs a non-empty request id, whatever its command.
        /// </summary>
        private UiRequest(UiCommand command, Guid requestId) { RequireId(requestId, "requestId"); Command = command; RequestId = requestId; }
        public static UiRequest BeginPlay(Guid requestId, string username, PlayPreferences preferences)
        {
            if (username == null || username.Length < 3 || username.Length > 16) throw new ArgumentException("Username length is invalid.", "username");
            // Only ASCII letters, digits and underscore pass. The UTF-8 byte count therefore
            // equals the character count, so a valid name is at most 16 bytes, the limit
            // ReadString uses when decoding.
            foreach (char c in username) if (!(c >= 'A' && c <= 'Z') && !(c >= 'a' && c <= 'z') && !(c >= '0' && c <= '9') && c != '_') throw new ArgumentException("Username is not canonical ASCII.", "username");
            if (preferences == null) throw new ArgumentNullException("preferences");
            return new UiRequest(UiCommand.BeginPlay, requestId) { Username = username, Preferences = preferences };
        }
        public static UiRequest SubmitChallenge(Guid requestId, Guid operationId, Guid challengeId, string response)
        {
            RequireId(operationId, "operationId"); RequireId(challengeId, "challengeId");
            if (response == null || response.Length == 0 || response.Length > 4096) throw new ArgumentException("Challenge response length is invalid.", "response");
            // Each character must be printable ASCII from '!' to '~', which excludes space and
            // control characters. The 4096-character cap is therefore also a 4096-byte cap on the
            // wire.
            foreach (char c in response) if (c < 0x21 || c > 0x7E) throw new ArgumentException("Challenge response encoding is invalid.", "response");
            return new UiRequest(UiCommand.SubmitChallenge, requestId) { OperationId = operationId, ChallengeId = challengeId, ChallengeResponse = response };
        }
        /// <summary>
        /// Zero is accepted here. UiResponse allows a sequence of zero only for the None state, so
        /// zero is below every sequence a live operation reports.
        /// </summary>
        public static UiRequest ReadStatus(Guid requestId, Guid operationId, long lastEventSequence) { RequireId(operationId, "operationId"); if (lastEventSequence < 0) throw new ArgumentOutOfRangeException("lastEventSequence"); return new UiRequest(UiCommand.ReadStatus, requestId) { OperationId = operationId, LastEventSequence = lastEventSequence }; }
        public static UiRequest Cancel(Guid requestId, Guid operationId) { RequireId(operationId, "operationId"); return new UiRequest(UiCommand.Cancel, requestId) { OperationId = operationId }; }
        public static UiRequest ReturnToGame(Guid requestId, Guid operationId) { RequireId(operationId, "operationId"); return new UiRequest(UiCommand.ReturnToGame, requestId) { OperationId = operationId }; }
        /// <summary>
        /// Shared empty-GUID check, also used by UiResponse, the codec header and
        /// UiConnectionIdentity. It throws ArgumentException, which the decoders convert to
        /// ProtocolFormatException.
        /// </summary>
        internal static void RequireId(Guid id, string name) { if (id == Guid.Empty) throw new ArgumentException("Identifier cannot be empty.", name); }
    }
    public sealed class UiResponse
    {
        public Guid RequestId { get; private set; }
        public Guid OperationId { get; private set; }
        public UiOperationState State { get; private set; }
        public UiErrorCode Error { get; private set; }
        public byte ProgressPercent { get; private set; }
        public long EventSequence { get; private set; }
        public Guid ChallengeId { get; private set; }
        public UiResponse(Guid requestId, Guid operationId, UiOperationState state, UiErrorCode error, byte progressPercent, long eventSequence, Guid challengeId)
        {
            UiRequest.RequireId(requestId, "requestId");
            if (!Enum.IsDefined(typeof(UiOperationState), state) || !Enum.IsDefined(typeof(UiErrorCode), error)) throw new ArgumentException("Unknown response enum.");
            if (progressPercent > 100 || eventSequence < 0) throw new ArgumentException("Invalid response bounds.");
            // Enforced pairings: the state is None exactly when there is no operation id, and None
            // needs sequence 0 and progress 0. Any other state needs a nonzero sequence. A
            // challenge id is present exactly when the state is AwaitingChallenge, so, for
            // example, Running-like states with sequence 0, or AwaitingChallenge with an empty
            // challenge id, are rejected.
            if ((state == UiOperationState.None) != (operationId == Guid.Empty) || (state == UiOperationState.None && (eventSequence != 0 || progressPercent != 0) || state != UiOperationState.None && eventSequence == 0) || (state == UiOperationState.AwaitingChallenge) != (challengeId != Guid.Empty)) throw new ArgumentException("Inconsistent response state.");
            RequestId = requestId; OperationId = operationId; State = state; Error = error; ProgressPercent = progressPercent; EventSequence = eventSequence; ChallengeId = challengeId;
        }
    }
    /// <summary>
    /// One exception type for every malformed frame; it carries no detail about which check failed.
    /// </summary>
    public sealed class ProtocolFormatException : Exception { public ProtocolFormatException() : base("Invalid coordinator protocol frame.") { } }
    /// <summary>
    /// Frames are little-endian, as BinaryWriter writes them. Each holds a uint length that
    /// excludes itself, then the magic, a ushort version, a kind byte (1 for a request, 2 for a
    /// response), a command byte and the request id, and then the body.
    /// </summary>
    public static class CoordinatorWireCodec
    {
        /// <summary>
        /// MinFrameBytes is exactly the header size: 4 length + 4 magic + 2 version + 1 kind + 1
        /// command + 16 id = 28. The encoding throws on invalid bytes instead of substituting them,
        /// so malformed UTF-8 surfaces as DecoderFallbackException, which is an ArgumentException.
        /// </summary>
        public const int MinFrameBytes = 28, MaxFrameBytes = 8192; public const ushort ProtocolVersion = 1; private const uint Magic = 0x31435A4D; private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Converts the prefix into the size of the whole frame, prefix included. The prefix must
        /// be between 24 and 8188, so the result is 28 to 8192, the same bounds as MinFrameBytes
        /// and MaxFrameBytes. For example, a prefix of 40 gives 44, the size of a Cancel frame
        /// (28-byte header plus a 16-byte operation id).
        /// </summary>
        public static int GetFrameLength(byte[] fourBytePrefix)
        {
            if (fourBytePrefix == null || fourBytePrefix.Length != 4) throw new ProtocolFormatException();
            // The value is assembled byte by byte, so it reads as little-endian whatever the
            // machine's byte order.
            uint length = (uint)(fourBytePrefix[0] | (fourBytePrefix[1] << 8) | (fourBytePrefix[2] << 16) | (fourBytePrefix[3] << 24));
            if (length < 24 || length > 8188) throw new ProtocolFormatException();
            return checked((int)length + 4);
        }
        public static byte[] EncodeRequest(UiRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            using (MemoryStream ms = new MemoryStream()) using (BinaryWriter writer = new BinaryWriter(ms, StrictUtf8, true))
            {
                // Kind 1 marks a request, and the command byte is the enum value itself.
                WriteHeader(writer, 1, (byte)request.Command, request.RequestId);
                switch (request.Command)
                {
                    // The ushort casts don't truncate because PlayPreferences keeps all three
                    // values below 65536. The fullscreen flag goes out as exactly 0 or 1, which
                    // the decoder requires.
                    case UiCommand.BeginPlay: WriteString(writer, request.Username); writer.Write((ushort)request.Preferences.MemoryMiB); writer.Write((ushort)request.Preferences.Width); writer.Write((ushort)request.Preferences.Height); writer.Write((byte)(request.Preferences.Fullscreen ? 1 : 0)); break;
                    case UiCommand.SubmitChallenge: WriteGuid(writer, request.OperationId); WriteGuid(writer, request.ChallengeId); WriteString(writer, request.ChallengeResponse); break;
                    case UiCommand.ReadStatus: WriteGuid(writer, request.OperationId); writer.Write(request.LastEventSequence); break;
                    case UiCommand.Cancel: case UiCommand.ReturnToGame: WriteGuid(writer, request.OperationId); break;
                    default: throw new ArgumentException("Unknown command.", "request");
                }
                // Finish fills in the length prefix that WriteHeader left as zero.
                return Finish(ms, writer);
            }
        }
        /// <summary>
        /// Decodes by running the same UiRequest factories the sender used, so a frame yields an
        /// object only if it passes every construction rule. Argument exceptions from those
        /// factories or from strict UTF-8 decoding, and EndOfStreamException from a truncated body,
        /// are all rethrown as ProtocolFormatException.
        /// </summary>
        public static UiRequest DecodeRequest(byte[] frame)
        {
            try
            {
                using (BinaryReader reader = CreateReader(frame))
                {
                    byte command; Guid id; ReadHeader(reader, 1, out command, out id); UiRequest result;
                    switch ((UiCommand)command)
                    {
                        // Any fullscreen byte other than 0 or 1 is rejected rather than read as
                        // true, so each value has a single byte form.
                        case UiCommand.BeginPlay: string username = ReadString(reader, 16); int memory = reader.ReadUInt16(), width = reader.ReadUInt16(), height = reader.ReadUInt16(); byte fullscreen = reader.ReadByte(); if (fullscreen > 1) throw new ProtocolFormatException(); result = UiRequest.BeginPlay(id, username, new PlayPreferences(memory, width, height, fullscreen == 1)); break;
                        case UiCommand.SubmitChallenge: Guid operation = ReadGuid(reader), challenge = ReadGuid(reader); result = UiRequest.SubmitChallenge(id, operation, challenge, ReadString(reader, 4096)); break;
                        case UiCommand.ReadStatus: result = UiRequest.ReadStatus(id, ReadGuid(reader), reader.ReadInt64()); break;
                        case UiCommand.Cancel: result = UiRequest.Cancel(id, ReadGuid(reader)); break;
                        case UiCommand.ReturnToGame: result = UiRequest.ReturnToGame(id, ReadGuid(reader)); break;
                        default: throw new ProtocolFormatException();
                    }
                    // Trailing bytes after a complete body make the whole frame invalid.
                    RequireEnd(reader); return result;
                }
            }
            catch (ArgumentException) { throw new ProtocolFormatException(); }
            catch (EndOfStreamException) { throw new ProtocolFormatException(); }
        }
        public static byte[] EncodeResponse(UiResponse response)
        {
            if (response == null) throw new ArgumentNullException("response");
            using (MemoryStream ms = new MemoryStream()) using (BinaryWriter writer = new BinaryWriter(ms, StrictUtf8, true))
            {
                // Every response has the same 71-byte layout. It holds the 28-byte header with
                // command 0, then the operation id, the state, error and progress bytes, an 8-byte
                // sequence and the challenge id, which is empty unless a challenge is awaited.
                WriteHeader(writer, 2, 0, response.RequestId); WriteGuid(writer, response.OperationId); writer.Write((byte)response.State); writer.Write((byte)response.Error); writer.Write(response.ProgressPercent); writer.Write(response.EventSequence); WriteGuid(writer, response.ChallengeId); return Finish(ms, writer);
            }
        }
        public static UiResponse DecodeResponse(byte[] frame)
        {
            try
            {
                using (BinaryReader reader = CreateReader(frame))
                {
                    byte command; Guid id; ReadHeader(reader, 2, out command, out id); if (command != 0) throw new ProtocolFormatException();
                    // Enum bytes are cast here without checks. The UiResponse constructor then
                    // rejects unknown values through Enum.IsDefined and the consistency rules, and
                    // its ArgumentException becomes ProtocolFormatException. C# evaluates the
                    // arguments left to right, which matches the order EncodeResponse writes the
                    // fields.
                    UiResponse result = new UiResponse(id, ReadGuid(reader), (UiOperationState)reader.ReadByte(), (UiErrorCode)reader.ReadByte(), reader.ReadByte(), reader.ReadInt64(), ReadGuid(reader)); RequireEnd(reader); return result;
                }
            }
            catch (ArgumentException) { throw new ProtocolFormatException(); }
            catch (EndOfStreamException) { throw new ProtocolFormatException(); }
        }
        /// <summary>
        /// Checks that the array is within the size bounds and that its own prefix matches its real
        /// length. It then places the reader just past the prefix, so parsing starts at the magic.
        /// </summary>
        private static BinaryReader CreateReader(byte[] frame)
        {
            if (frame == null || frame.Length < MinFrameBytes || frame.Length > MaxFrameBytes) throw new ProtocolFormatException();
            byte[] lengthBytes = new byte[4]; Buffer.BlockCopy(frame, 0, lengthBytes, 0, 4); if (GetFrameLength(lengthBytes) != frame.Length) throw new ProtocolFormatException();
            return new BinaryReader(new MemoryStream(frame, false) { Position = 4 }, StrictUtf8, false);
        }
        /// <summary>
        /// Writes a zero placeholder for the length, because the body size isn't known yet.
        /// </summary>
        private static void WriteHeader(BinaryWriter writer, byte kind, byte command, Guid requestId) { writer.Write(0u); writer.Write(Magic); writer.Write(ProtocolVersion); writer.Write(kind); writer.Write(command); WriteGuid(writer, requestId); }
        /// <summary>
        /// Checks the magic, the version and the kind in that order and stops at the first
        /// mismatch. The command byte is passed back unchecked for the caller to validate, and an
        /// empty request id is rejected.
        /// </summary>
        private static void ReadHeader(BinaryReader reader, byte expectedKind, out byte command, out Guid requestId) { if (reader.ReadUInt32() != Magic || reader.ReadUInt16() != ProtocolVersion || reader.ReadByte() != expectedKind) throw new ProtocolFormatException(); command = reader.ReadByte(); requestId = ReadGuid(reader); UiRequest.RequireId(requestId, "requestId"); }
        /// <summary>
        /// Checks the size limit before patching, so a frame over 8192 bytes is never returned. It
        /// then writes the total minus 4 at offset 0, so the prefix counts only the bytes after
        /// itself.
        /// </summary>
        private static byte[] Finish(MemoryStream stream, BinaryWriter writer) { writer.Flush(); if (stream.Length > MaxFrameBytes) throw new ProtocolFormatException(); long total = stream.Length; stream.Position = 0; writer.Write((uint)(total - 4)); writer.Flush(); return stream.ToArray(); }
        private static void WriteGuid(BinaryWriter writer, Guid id) { writer.Write(id.ToByteArray()); }
        /// <summary>
        /// ReadBytes returns a shorter array at the end of the stream instead of throwing, so the
        /// length is checked here.
        /// </summary>
        private static Guid ReadGuid(BinaryReader reader) { byte[] bytes = reader.ReadBytes(16); if (bytes.Length != 16) throw new ProtocolFormatException(); return new Guid(bytes); }
        /// <summary>
        /// A two-byte byte count comes before the UTF-8 bytes. Callers only pass strings already
        /// limited to 4096 bytes, so the count always fits.
        /// </summary>
        private static void WriteString(BinaryWriter writer, string value) { byte[] bytes = StrictUtf8.GetBytes(value); writer.Write((ushort)bytes.Length); writer.Write(bytes); }
        /// <summary>
        /// Before reading, rejects an empty string, one longer than the caller's limit, and a count
        /// larger than the bytes left. Invalid UTF-8 then throws from the strict decoder.
        /// </summary>
        private static string ReadString(BinaryReader reader, int maxBytes) { int length = reader.ReadUInt16(); if (length == 0 || length > maxBytes || length > reader.BaseStream.Length - reader.BaseStream.Position) throw new ProtocolFormatException(); return StrictUtf8.GetString(reader.ReadBytes(length)); }
        private static void RequireEnd(BinaryReader reader) { if (reader.BaseStream.Position != reader.BaseStream.Length) throw new ProtocolFormatException(); }
    }
    /// <summary>
    /// The operating-system identity of a UI connection, plus the coordinator's ids for the
    /// connection and for the service instance. All five values are validated at construction.
    /// </summary>
    public sealed class UiConnectionIdentity
    {
        public string UserSid { get; private set; }
        public string LogonSid { get; private set; }
        public int SessionId { get; private set; }
        public Guid ConnectionId { get; private set; }
        public Guid ServiceGeneration { get; private set; }
        public UiConnectionIdentity(string userSid, string logonSid, int sessionId, Guid connectionId, Guid serviceGeneration)
        {
            if (string.IsNullOrEmpty(userSid) || string.IsNullOrEmpty(logonSid)) throw new ArgumentException("Missing OS identity.");
            SecurityIdentifier user = new SecurityIdentifier(userSid), logon = new SecurityIdentifier(logonSid);
            // Parsing through SecurityIdentifier and requiring the same text back rejects
            // non-canonical spellings. That keeps the ordinal comparisons in SameLogon from
            // treating two spellings of one SID as different.
            if (!string.Equals(user.Value, userSid, StringComparison.Ordinal) || !string.Equals(logon.Value, logonSid, StringComparison.Ordinal)) throw new ArgumentException("Identity must use canonical SID text.");
            // The logon SID must have exactly the form S-1-5-5-X-Y, where X and Y are plain
            // unsigned decimal numbers. NumberStyles.None refuses signs, spaces and other
            // decoration.
            string[] parts = logonSid.Split('-'); uint unused; if (parts.Length != 6 || parts[0] != "S" || parts[1] != "1" || parts[2] != "5" || parts[3] != "5" || !uint.TryParse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture, out unused) || !uint.TryParse(parts[5], NumberStyles.None, CultureInfo.InvariantCulture, out unused)) throw new ArgumentException("Identity must contain an OS logon SID.");
            if (sessionId <= 0) throw new ArgumentOutOfRangeException("sessionId"); UiRequest.RequireId(connectionId, "connectionId"); UiRequest.RequireId(serviceGeneration, "serviceGeneration");
            UserSid = userSid; LogonSid = logonSid; SessionId = sessionId; ConnectionId = connectionId; ServiceGeneration = serviceGeneration;
        }
        /// <summary>
        /// Matches on service generation, session, user SID and logon SID, but ignores the
        /// connection id. SameConnection adds that id, so two connections from one logon are
        /// SameLogon but not SameConnection.
        /// </summary>
        internal bool SameLogon(UiConnectionIdentity other) { return other != null && ServiceGeneration == other.ServiceGeneration && SessionId == other.SessionId && string.Equals(UserSid, other.UserSid, StringComparison.Ordinal) && string.Equals(LogonSid, other.LogonSid, StringComparison.Ordinal); }
        internal bool SameConnection(UiConnectionIdentity other) { return SameLogon(other) && ConnectionId == other.ConnectionId; }
    }
    /// <summary>
    /// Reports the elapsed time since this instance was created, measured by a Stopwatch, so
    /// changes to the wall clock don't affect it.
    /// </summary>
    public sealed class CoordinatorMonotonicClock : IMonotonicClock
    {
        private readonly System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
        public long Milliseconds { get { return watch.ElapsedMilliseconds; } }
    }
    /// <summary>
    /// A one-shot retirement signal for an operation, exposed both as a task that carries the
    /// reason and as a cancellation token.
    /// </summary>
    public sealed class OperationLease
    {
        private readonly CancellationTokenSource retirementCancellation = new CancellationTokenSource();
        /// <summary>
        /// RunContinuationsAsynchronously stops awaiters of Retirement from running inline on the
        /// thread that calls SignalRetirement.
        /// </summary>
        private readonly System.Threading.Tasks.TaskCompletionSource<UiErrorCode> retirement = new System.Threading.Tasks.TaskCompletionSource<UiErrorCode>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        private int retirementSignalled;
        public Guid OperationId { get; private set; }
        public Guid ServiceGeneration { get; private set; }
        internal OperationLease(Guid operationId, Guid serviceGeneration) { OperationId = operationId; ServiceGeneration = serviceGeneration; }
        internal CancellationToken CancellationToken { get { return retirementCancellation.Token; } }
        internal System.Threading.Tasks.Task<UiErrorCode> Retirement { get { return retirement.Task; } }
        internal void SignalRetirement(UiErrorCode reason)
        {
            // Only the first call takes effect. Later calls, even with a different reason, return
            // at once, so the reason reported is always the first one.
            if (Interlocked.Exchange(ref retirementSignalled, 1) != 0) return;
            // The task completes before cancellation is requested, so code reacting to the token
            // already finds Retirement finished.
            retirement.TrySetResult(reason);
            // Cancel runs registered callbacks synchronously, so it is queued on the thread pool
            // to keep them off the caller's thread. An AggregateException from failing callbacks
            // is caught and dropped there.
            ThreadPool.QueueUserWorkItem(delegate { try { retirementCancellation.Cancel(); } catch (AggregateException) { } });
        }
    }
}
