/*
 * Runs one anti-cheat client session on a background thread. The thread loads the native SDK,
 * creates a platform and subscribes to integrity violations, then loops: it ticks the platform and
 * sleeps 50 ms on each pass. StartSession starts that thread and blocks until setup reports
 * success or a failure string. SubmitToken then hands one user token to the loop, which logs in,
 * creates the user when asked, subscribes to messages, begins the session and signals
 * RegistrationComplete. Callers exchange byte arrays through two bounded queues under MessageLock,
 * and a violation or a loop exception runs the violation handler before ProcessGuard.ForceExit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace AntiCheat {
    // EOS Anti-Cheat is tied to pinned platform ABIs (8-byte packing).
    internal static class AntiCheatClient {
        private const string EOS_ANTI_CHEAT = "EOSSDK-Win64-Shipping.dll";
        /// <summary>
        /// Each *_API_LATEST value is written into the ApiVersion field of the options struct it is
        /// paired with below, so a value and its struct layout have to change together.
        /// </summary>
        private const int EOS_INITIALIZE_API_LATEST = 5;
        private const int EOS_PLATFORM_CREATE_OPTIONS_API_LATEST = 15;
        private const int EOS_ANTICHEAT_CLIENT_ADD_NOTIFY_CLIENT_INTEGRITY_VIOLATED_API_LATEST = 1;
        private const int EOS_ANTICHEAT_CLIENT_ADD_NOTIFY_MESSAGE_TO_SERVER_API_LATEST = 1;
        private const int EOS_CONNECT_LOGIN_API_LATEST = 2;
        private const int EOS_CONNECT_CREDENTIALS_API_LATEST = 1;
        private const int EOS_ANTICHEAT_CLIENT_BEGIN_SESSION_API_LATEST = 3;
        private const int EOS_ANTICHEAT_CLIENT_END_SESSION_API_LATEST = 1;
        private const int EOS_ANTICHEAT_CLIENT_RECEIVE_MESSAGE_FROM_SERVER_API_LATEST = 1;
        private const int EOS_CONNECT_CREATE_USER_API_LATEST = 1;
        private const int EOS_EXTERNAL_CREDENTIAL_TYPE = 9;
        private const int EOS_ANTICHEAT_CLIENT_MODE = 1;
        private const ulong EOS_PLATFORM_FLAGS = 6UL;
        /// <summary>
        /// EOS_AlreadyConfigured is accepted from EOS_Initialize as well as EOS_Success, so an SDK
        /// that is already initialized in this process does not fail setup.
        /// </summary>
        private const int EOS_Success = 0;
        private const int EOS_InvalidUser = 3;
        private const int EOS_AlreadyConfigured = 15;
        /// <summary>
        /// StartSession waits up to 20 s for setup in Run, and SubmitToken waits up to 30 s for
        /// login and session start.
        /// </summary>
        private const int SESSION_READY_TIMEOUT_MS = 20000;
        private const int LOGIN_TIMEOUT_MS = 30000;
        /// <summary>
        /// Byte limit for messages in both directions: larger SDK messages are dropped in
        /// OnMessage, and larger caller messages are ignored by EnqueueOutgoingMessage.
        /// </summary>
        internal const int MaxMessageBytes = 512;
        /// <summary>
        /// Capacity of each queue: Outgoing refuses new items once 128 are queued, while Incoming
        /// drops its oldest item to make room.
        /// </summary>
        private const int MAX_TRUSTED_COUNT = 128;
        private const int EOS_EXTERNAL_AUTH_TOKEN_MAX_LENGTH = 2048;
        private const int STATUS_POLL_MS = 50;

        /// <summary>
        /// Each callback receives its info struct by reference and copies what it needs before
        /// returning.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void ViolationCallback(ref ViolationInfo data);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void MessageCallback(ref IncomingMessageInfo data);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void LoginCallback(ref ConnectCallbackInfo data);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void CreateUserCallback(ref UserCallbackInfo data);

        /// <summary>
        /// Sequential layouts with 8-byte packing mirror the native option structs field by field;
        /// reordering, adding or removing a field shifts every later offset the SDK reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct PlatformInitOptions {
            internal int ApiVersion;
            internal IntPtr AllocateMemoryFunction;
            internal IntPtr ReallocateMemoryFunction;
            internal IntPtr ReleaseMemoryFunction;
            internal IntPtr ProductName;
            internal IntPtr ProductVersion;
            internal IntPtr Reserved;
            internal IntPtr SystemInitializeOptions;
            internal IntPtr OverrideThreadAffinity;
        }

        /// <summary>
        /// Run sets only ApiVersion, the string pointers, ClientId, Flags, Options and
        /// CacheDirectory; every other field stays zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct PlatformCreateOptions {
            internal int ApiVersion;
            internal IntPtr Reserved;
            internal IntPtr ProductId;
            internal IntPtr SandboxId;
            internal IntPtr DeploymentId;
            internal IntPtr ClientId;
            internal int Flags;
            internal IntPtr ClientSecret;
            internal IntPtr EncryptionKey;
            internal IntPtr OverrideCountryCode;
            internal IntPtr OverrideLocaleCode;
            internal ulong Options;
            internal IntPtr CacheDirectory;
            internal uint ConfigFlags;
            internal IntPtr IntegrityFlags;
            internal IntPtr RtcOptions;
            internal IntPtr DiagnosticsFlags;
            internal IntPtr ClientCredentialsId;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct NotifyOptions {
            internal int ApiVersion;
        }

        /// <summary>
        /// OnViolation reads this struct: ViolationType becomes the code passed to the violation
        /// handler, and MessageText is read as a native ANSI string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct ViolationInfo {
            internal IntPtr ClientData;
            internal int ViolationType;
            internal IntPtr MessageText;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct BeginSessionOptions {
            internal int ApiVersion;
            internal IntPtr LocalUserId;
            internal int Mode;
        }

        /// <summary>
        /// Carries one caller message to the SDK; DataPointer points into a managed array that
        /// PresentCompleted pins for the duration of the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct SendMessageOptions {
            internal int ApiVersion;
            internal uint DataLength;
            internal IntPtr DataPointer;
        }

        /// <summary>
        /// Delivered to OnMessage; MessageData and MessageLength describe a native buffer that is
        /// copied into a new managed array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct IncomingMessageInfo {
            internal IntPtr ClientData;
            internal IntPtr MessageData;
            internal uint MessageLength;
        }

        /// <summary>
        /// IssueLogin copies this struct into unmanaged memory and passes its address in
        /// LoginOptions.ContinuanceToken.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct IdentityStringOptions {
            internal int ApiVersion;
            internal IntPtr TokenPointer;
            internal int Flags;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct LoginOptions {
            internal int ApiVersion;
            internal IntPtr ContinuanceToken;
            internal IntPtr ClientData;
        }

        /// <summary>
        /// OnLogin uses ResultCode and LocalUserId to detect success, and forwards ContinuanceToken
        /// to user creation when the result is EOS_InvalidUser.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct ConnectCallbackInfo {
            internal int ResultCode;
            internal IntPtr ClientData;
            internal IntPtr LocalUserId;
            internal IntPtr ContinuanceToken;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct CreateUserOptions {
            internal int ApiVersion;
            internal IntPtr ContinuanceToken;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct UserCallbackInfo {
            internal int ResultCode;
            internal IntPtr ClientData;
            internal IntPtr LocalUserId;
        }

        /// <summary>
        /// Serialises StartSession, so only one caller can create Worker.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Guards both queues, Dirty, ConnectionGeneration, PendingToken and TokenRequested.
        /// </summary>
        private static readonly object MessageLock = new object();
        private static readonly Queue<byte[]> Incoming = new Queue<byte[]>();
        private static readonly Queue<byte[]> Outgoing = new Queue<byte[]>();
        /// <summary>
        /// Resolve sets this once, on success or failure. After that IssueLogin does nothing, and
        /// any SubmitToken wait returns at once.
        /// </summary>
        private static readonly ManualResetEventSlim RegistrationComplete = new ManualResetEventSlim();
        /// <summary>
        /// OnViolation writes sanitised text here before the violation handler runs, so the handler
        /// can read it.
        /// </summary>
        internal static volatile string LastViolationMessage = "";

        /// <summary>
        /// Environment.TickCount of the last pass that completed without an exception; 0 before the
        /// first pass. Interlocked keeps the 64-bit read and write whole.
        /// </summary>
        private static long Observed;
        /// <summary>
        /// 0 while login is pending and 1 on success. A failure with result code c is stored as
        /// -(max(1,c)+1): code 5 becomes -6, which IssueLogin decodes as -(-6+1) = 5.
        /// </summary>
        private static int LoginResult;
        private static IntPtr ConnectHandle;
        private static IntPtr LoginHandle;
        /// <summary>
        /// Incremented by ResetQueues. When it is nonzero, the loop ends and restarts the session,
        /// then zeroes it.
        /// </summary>
        private static int Dirty;
        /// <summary>
        /// Incremented on each successful BeginSession. DequeueMessages returns it so callers can
        /// tell which session a batch was drained under.
        /// </summary>
        private static int ConnectionGeneration;
        /// <summary>
        /// Handoff from SubmitToken to the loop; IssueLogin takes it and sets it to null under
        /// MessageLock.
        /// </summary>
        private static string PendingToken;
        private static Thread Worker;
        private static Action<int> ViolationAction;
        private static volatile string ProductUserId;
        /// <summary>
        /// Null after success; after a failure it holds the reason that SubmitToken returns.
        /// </summary>
        private static volatile string TerminalFailure;
        /// <summary>
        /// Once set, later SubmitToken calls never queue another token.
        /// </summary>
        private static bool TokenRequested;
        /// <summary>
        /// These delegates stay referenced in static fields so the garbage collector does not
        /// reclaim them while native code holds their function pointers.
        /// </summary>
        private static ViolationCallback ViolationHandler;
        private static MessageCallback MessageHandler;
        private static LoginCallback LoginHandler;
        private static CreateUserCallback CreateUserHandler;

        /// <summary>
        /// The imports name the DLL by file name only. Run first loads it by full path from the
        /// generation directory.
        /// </summary>
        [DllImport(EOS_ANTI_CHEAT, EntryPoint = "EOS_Initialize", CallingConvention = CallingConvention.StdCall)]
        private static extern int EOS_Initialize(ref PlatformInitOptions Options);

        [DllImport(EOS_ANTI_CHEAT, EntryPoint = "EOS_Platform_Create", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr EOS_Platform_Create(ref PlatformCreateOptions Options);

        [DllImport(EOS_ANTI_CHEAT, EntryPoint = "EOS_Platform_Tick", CallingConvention = CallingConvention.StdCall)]
        private static extern void EOS_Platform_Tick(IntPtr Platform);

        [DllImport(EOS_ANTI_CHEAT, EntryPoint = "EOS_Platform_GetAntiCheatClientInterface", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr EOS_Platform_GetAntiCheatClientInterface(IntPtr Platform);

        [DllImport(EOS_ANTI_CHEAT, EntryPoint = "EOS_Platform_GetConnectInterface", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr EOS_Platform_GetConnectInterface(IntPtr Platform);

        /// <summary>
        /// The returned notification id is checked against 0, which the code treats as a failed
        /// subscription.
        /// </summary>
        [DllImport(EOS_ANTI_CHEAT, EntryPoint = "EOS_AntiCheatClient_AddNotifyClientIntegrityViolated", CallingConvention = CallingConvention.StdCall)]
        private static extern ulong EOS_AntiCheatClient_AddNotifyClientIntegrityViolated(IntPtr Handle, ref NotifyOptions Options, IntPtr ClientData,
            ViolationCallback Notification);

        [DllImport(EOS_ANTI_CHEAT, EntryPoint = "EOS_AntiCheatClient_AddNotifyMessageToServer", CallingConvention = CallingConvention.StdCall)]
        private static extern ulong EOS_AntiCheatClient_AddNotifyMessageToServer(IntPtr Handle, ref NotifyOptions Options, IntPtr ClientData,
            MessageCallback Notification);

        [DllImport(EOS_ANTI_CHEAT, EntryPoint = "EOS_AntiCheatClient_BeginSession", CallingConvention = CallingConvention.StdCall)]
        private static extern int EOS_AntiCheatClient_BeginSession(IntPtr Handle, ref BeginSessionOptions Options);

        [DllImport(EOS_ANTI_CHEAT, EntryPoint = "EOS_AntiCheatClient_EndSession", CallingConvention = CallingConvention.StdCall)]
        private static extern int EOS_AntiCheatClient_EndSession(IntPtr Handle, ref NotifyOptions Options);

        [DllImport(EOS_ANTI_CHEAT, EntryPoint = "EOS_AntiCheatClient_ReceiveMessageFromServer", CallingConvention = CallingConvention.StdCall)]
        private static extern int EOS_AntiCheatClient_ReceiveMessageFromServer(IntPtr Handle, ref SendMessageOptions Options);

        [DllImport(EOS_ANTI_CHEAT, EntryPoint = "EOS_Connect_Login", CallingConvention = CallingConvention.StdCall)]
        private static extern void EOS_Connect_Login(IntPtr Handle, ref LoginOptions Options, IntPtr ClientData,
            LoginCallback CompletionDelegate);

        [DllImport(EOS_ANTI_CHEAT, EntryPoint = "EOS_Connect_CreateUser", CallingConvention = CallingConvention.StdCall)]
        private static extern void EOS_Connect_CreateUser(IntPtr Handle, ref CreateUserOptions Options, IntPtr ClientData,
            CreateUserCallback CompletionDelegate);

        /// <summary>
        /// Writes the id text into OutBuffer and updates InOutBufferLength; IssueLogin validates
        /// that length.
        /// </summary>
        [DllImport(EOS_ANTI_CHEAT, EntryPoint = "EOS_ProductUserId_ToString", CallingConvention = CallingConvention.StdCall)]
        private static extern int EOS_ProductUserId_ToString(IntPtr AccountId, byte[] OutBuffer, ref int InOutBufferLength);
        
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, BestFitMapping = false)]
        private static extern IntPtr LoadLibraryExW(string Path, IntPtr File, uint Flags);

        /// <summary>
        /// Stops changing if the loop blocks or has ended, so callers can compare it with the
        /// current tick count.
        /// </summary>
        internal static long LastHeartbeat {
            get { return Interlocked.Read(ref Observed); }
        }

        /// <summary>
        /// Null until IssueLogin has begun a session; a non-null value means the session is active.
        /// </summary>
        internal static string ActiveUserId {
            get { return ProductUserId; }
        }

        /// <summary>
        /// Creates the worker and blocks the caller, under SyncRoot, until Run sets Ready. Run
        /// reports failure by writing the captured Failure variable before Ready is set. The method
        /// throws on a second call, a timeout or a failure; OnReady runs only after success.
        /// </summary>
        internal static void StartSession(string GenerationDirectory, string ProductId, Action<int> OnViolation, Action<string> OnReady) {
            if (OnViolation == null)
                throw new ArgumentNullException("onViolation");
            // Requires a rooted path, so LibraryPath does not depend on the current directory.
            if (string.IsNullOrWhiteSpace(GenerationDirectory) || !Path.IsPathRooted(GenerationDirectory))
                throw new InvalidDataException("Generation directory is invalid.");
            string LibraryPath = Path.Combine(Path.GetFullPath(GenerationDirectory), EOS_ANTI_CHEAT);
            string Failure;
            lock (SyncRoot) {
                if (Worker != null)
                    throw new InvalidOperationException("Anti-cheat session is one-shot.");
                ViolationAction = OnViolation;
                Failure = null;
                ManualResetEventSlim Ready = new ManualResetEventSlim();
                try {
                    Worker = new Thread(() => Run(LibraryPath, ProductId, Ready, Message => Failure = Message));
                    Worker.Name = "GarleRen anti-cheat session";
                    Worker.IsBackground = true;
                    Worker.Start();
                    // On a timeout the worker thread keeps running and Worker stays set, so no
                    // retry is possible.
                    if (!Ready.Wait(SESSION_READY_TIMEOUT_MS))
                        throw new TimeoutException("Anti-cheat client did not become ready.");
                }
                finally {
                    if (Ready != null) Ready.Dispose();
                }
                // Run writes Failure before setting Ready in its finally block, so the value is in
                // place once Wait has returned true.
                if (Failure != null)
                    throw new InvalidOperationException(Failure);
                // An exception from OnReady is swallowed, and the session stays active.
                try {
                    if (OnReady != null)
                        OnReady("Anti-cheat client interface is active.");
                } catch {
                    return;
                }
            }
        }

        /// <summary>
        /// Returns null on success, otherwise a short reason. A token of 31 characters, or one
        /// containing a space, returns "token"; a call made before StartSession returns "no
        /// interface".
        /// </summary>
        internal static string SubmitToken(string UserToken) {
            // Accepts 32 to 2048 characters.
            if (UserToken == null || UserToken.Length < 32 || UserToken.Length > EOS_EXTERNAL_AUTH_TOKEN_MAX_LENGTH)
                return "token";
            // Only ASCII letters, digits, '-', '_' and '.' pass.
            foreach (char Value in UserToken) if (!((Value >= 'A' && Value <= 'Z') || (Value >= 'a' && Value <= 'z') ||
                (Value >= '0' && Value <= '9') || Value == '-' || Value == '_' || Value == '.')) return "token";
            lock (MessageLock) {
                if (Worker == null) return "no interface";
                // A second call returns null if the first succeeded, and "repeated" while the
                // first is still pending or after it failed, because ProductUserId is still null
                // in both cases.
                if (TokenRequested) return ProductUserId == null ? "repeated" : null;
                TokenRequested = true;
                PendingToken = UserToken;
            }
            // The login can still finish after a timeout; later calls then return null or
            // "repeated".
            if (!RegistrationComplete.Wait(LOGIN_TIMEOUT_MS))
                return "timeout";
            string Cause;
            // IssueLogin sets ProductUserId before Resolve(null), so it is visible once the event
            // is set. "failed" covers an unset event reason.
            if (ProductUserId == null) {
                Cause = TerminalFailure;
                if (Cause == null) return "failed";
            } else Cause = null;
            return Cause;
        }

        /// <summary>
        /// Drains Incoming in FIFO order within both limits and stops at the first message that
        /// would exceed MaxBytes. With queued sizes 300 and 100 and MaxBytes 350, only the 300-byte
        /// message is returned, even though the second would fit alone.
        /// </summary>
        internal static List<byte[]> DequeueMessages(int MaxCount, int MaxBytes, out int Generation)
        {
            List<byte[]> Messages = new List<byte[]>();
            int Total = 0;
            lock (MessageLock)
            {
                // Read under the same lock as the dequeue, so the generation matches the queue
                // state that was drained.
                Generation = ConnectionGeneration;
                while (Incoming.Count != 0 && Messages.Count < MaxCount && Total + Incoming.Peek().Length <= MaxBytes)
                {
                    byte[] Message = Incoming.Dequeue();
                    Total += Message.Length;
                    Messages.Add(Message);
                }
            }
            return Messages;
        }

        /// <summary>
        /// Both properties are snapshots that can change as soon as the lock is released.
        /// </summary>
        internal static bool HasPendingMessages
        {
            get { lock (MessageLock) { return Incoming.Count != 0; } }
        }

        internal static int PendingMessageCount
        {
            get { lock (MessageLock) { return Incoming.Count; } }
        }

        /// <summary>
        /// Null, empty and oversized data is dropped without notice, as is any message arriving
        /// while 128 are queued. The array itself is queued rather than a copy, so the caller must
        /// not change it afterwards.
        /// </summary>
        internal static void EnqueueOutgoingMessage(byte[] Data)
        {
            if (Data == null || Data.Length == 0 || Data.Length > MaxMessageBytes) return;
            lock (MessageLock) if (Outgoing.Count < MAX_TRUSTED_COUNT) Outgoing.Enqueue(Data);
        }

        /// <summary>
        /// The Dirty increment takes effect only once a session is active, because PresentCompleted
        /// returns early before that. A reset requested before login therefore restarts the session
        /// on the first pass after it begins.
        /// </summary>
        internal static void ResetQueues()
        {
            lock (MessageLock) { Dirty++; Incoming.Clear(); Outgoing.Clear(); }
        }

        /// <summary>
        /// Setup runs once in the try block. Each failure goes through Reply and returns, and the
        /// finally block frees the marshalled strings, wipes the credential and sets Ready, so
        /// StartSession is released on every path. After a successful setup the loop runs on this
        /// thread until an exception ends it through CrashExit.
        /// </summary>
        private static void Run(string LibraryPath, string ProductId, ManualResetEventSlim Ready, Action<string> Reply) {
            IntPtr Platform = IntPtr.Zero;
            IntPtr Handle = IntPtr.Zero;
            // Collects every CString allocation; all of them are freed when setup ends, so they
            // are used only by the initialise and create calls.
            List<IntPtr> Strings = new List<IntPtr>();
            byte[] Credential = null;
            GCHandle CredentialHandle = new GCHandle();
            try {
                // Loads the SDK from its full path before any import is called; the Win32 error
                // code is included in the failure text.
                if (!File.Exists(LibraryPath) || LoadLibraryExW(LibraryPath, IntPtr.Zero, 8) == IntPtr.Zero) {
                    Reply("anti-cheat SDK is unavailable (" + Marshal.GetLastWin32Error().ToString() + ")");
                    return;
                }
                PlatformInitOptions Init = new PlatformInitOptions {
                    ApiVersion = EOS_INITIALIZE_API_LATEST,
                    ProductName = CString("", Strings),
                    ProductVersion = CString("", Strings)
                };
                int Initialized = EOS_Initialize(ref Init);
                if (Initialized != EOS_Success && Initialized != EOS_AlreadyConfigured) {
                    Reply("anti-cheat SDK initialization failed (" + Initialized.ToString() + ")");
                    return;
                }
                Credential = PlatformCredential.GetClientCredential();
                // The credential is pinned so that ClientId can point into it. The finally block
                // unpins and zeroes it right after platform creation.
                CredentialHandle = GCHandle.Alloc(Credential, GCHandleType.Pinned);
                PlatformCreateOptions Create = new PlatformCreateOptions {
                    ApiVersion = EOS_PLATFORM_CREATE_OPTIONS_API_LATEST,
                    ProductId = CString("", Strings),
                    SandboxId = CString("", Strings),
                    OverrideLocaleCode = CString("", Strings),
                    DeploymentId = CString("", Strings),
                    ClientId = CredentialHandle.AddrOfPinnedObject(),
                    Flags = 0,
                    Options = EOS_PLATFORM_FLAGS,
                    CacheDirectory = string.IsNullOrEmpty(ProductId) ? IntPtr.Zero : CString(ProductId, Strings)
                };
                Platform = EOS_Platform_Create(ref Create);
                if (Platform == IntPtr.Zero) {
                    Reply("anti-cheat platform could not be created");
                    return;
                }
                Handle = EOS_Platform_GetAntiCheatClientInterface(Platform);
                if (Handle == IntPtr.Zero) {
                    Reply("the game was not started under the anti-cheat");
                    return;
                }
                // Stored in a static field before being passed, so the delegate outlives this
                // call.
                ViolationHandler = OnViolation;
                NotifyOptions Options = new NotifyOptions {
                    ApiVersion = EOS_ANTICHEAT_CLIENT_ADD_NOTIFY_CLIENT_INTEGRITY_VIOLATED_API_LATEST
                };
                if (EOS_AntiCheatClient_AddNotifyClientIntegrityViolated(Handle, ref Options, IntPtr.Zero,
                        ViolationHandler) == 0) {
                    Reply("anti-cheat violation subscription failed");
                    return;
                }
                // May be zero; IssueLogin checks for that when a token arrives and fails with
                // "identity service is unavailable".
                ConnectHandle = EOS_Platform_GetConnectInterface(Platform);
                LoginHandler = OnLogin;
                CreateUserHandler = OnCreateUser;
                // Assigned here, but subscribed only after a valid identity exists, in IssueLogin.
                MessageHandler = OnMessage;
            } catch (Exception Problem) {
                Reply("anti-cheat client failed: " + Problem.GetType().Name);
                return;
            } finally {
                if (CredentialHandle.IsAllocated) CredentialHandle.Free();
                if (Credential != null) Array.Clear(Credential, 0, Credential.Length);
                foreach (IntPtr String in Strings) Marshal.FreeHGlobal(String);
                Ready.Set();
            }
            // Each pass advances the login, hands queued caller messages to the SDK, then ticks
            // the platform. Any exception calls CrashExit(-1).
            while (true) {
                try {
                    IssueLogin(Handle);
                    PresentCompleted(Handle);
                    EOS_Platform_Tick(Platform);
                } catch {
                    CrashExit(-1);
                    break;
                }
                // The heartbeat is updated only after a pass completes.
                Interlocked.Exchange(ref Observed, Environment.TickCount);
                Thread.Sleep(STATUS_POLL_MS);
            }
        }

        /// <summary>
        /// Runs on each pass until RegistrationComplete is set. A pending token starts
        /// EOS_Connect_Login, and that pass ends there. Later passes poll LoginResult, which the
        /// callbacks fill in. Success leads to id validation, message subscription and
        /// BeginSession, and every outcome ends in Resolve.
        /// </summary>
        private static void IssueLogin(IntPtr Handle) {
            if (RegistrationComplete.IsSet) return;
            string Token;
            // Take-and-clear under the lock, so one token starts exactly one login.
            lock (MessageLock) { Token = PendingToken; PendingToken = null; }
            if (Token != null) {
                if (ConnectHandle == IntPtr.Zero) { Resolve("identity service is unavailable"); return; }
                IntPtr TokenText = IntPtr.Zero;
                IntPtr LoginOption = IntPtr.Zero;
                try {
                    // The token text and the credentials block are in unmanaged memory freed in
                    // the finally block once EOS_Connect_Login returns.
                    TokenText = Marshal.StringToHGlobalAnsi(Token);
                    LoginOption = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IdentityStringOptions)));
                    IdentityStringOptions LoginInfo = new IdentityStringOptions { ApiVersion = EOS_CONNECT_CREDENTIALS_API_LATEST, TokenPointer = TokenText, Flags = EOS_EXTERNAL_CREDENTIAL_TYPE };
                    // fDeleteOld is false because LoginOption is fresh memory from AllocHGlobal
                    // that holds no earlier structure.
                    Marshal.StructureToPtr(LoginInfo, LoginOption, false);
                    LoginOptions Options = new LoginOptions {
                        ApiVersion = EOS_CONNECT_LOGIN_API_LATEST,
                        ContinuanceToken = LoginOption,
                        ClientData = IntPtr.Zero
                    };
                    EOS_Connect_Login(ConnectHandle, ref Options, IntPtr.Zero, LoginHandler);
                } finally {
                    if (LoginOption != IntPtr.Zero) Marshal.FreeHGlobal(LoginOption);
                    if (TokenText != IntPtr.Zero) Marshal.FreeHGlobal(TokenText);
                }
                return;
            }
            int Result = LoginResult;
            // 0 means neither callback has reported yet.
            if (Result == 0) return;
            // Decodes the stored failure: -4 is reported as "identity was refused (3)".
            if (Result < 0) { Resolve("identity was refused (" + (-(Result + 1)).ToString(CultureInfo.InvariantCulture) + ")"); return; }
            byte[] Account = new byte[64];
            int Length = Account.Length;
            // Requires a non-zero handle, EOS_Success, and a reported length between 33 and 64
            // bytes; only the first 32 bytes are then taken as the id.
            if (LoginHandle == IntPtr.Zero || EOS_ProductUserId_ToString(LoginHandle, Account, ref Length) != EOS_Success || Length < 33 || Length > Account.Length) { Resolve("identity is invalid"); return; }
            string Value = Encoding.ASCII.GetString(Account, 0, 32);
            // Only lowercase hexadecimal passes; an uppercase letter or any other character
            // resolves as invalid.
            foreach (char Letter in Value) if (!((Letter >= '0' && Letter <= '9') || (Letter >= 'a' && Letter <= 'f'))) { Resolve("identity is invalid"); return; }
            NotifyOptions Options2 = new NotifyOptions { ApiVersion = EOS_ANTICHEAT_CLIENT_ADD_NOTIFY_MESSAGE_TO_SERVER_API_LATEST };
            if (EOS_AntiCheatClient_AddNotifyMessageToServer(Handle, ref Options2, IntPtr.Zero, MessageHandler) == 0) { Resolve("message subscription failed"); return; }
            int Begun = BeginSession(Handle);
            if (Begun != EOS_Success) { Resolve("session could not begin (" + Begun.ToString(CultureInfo.InvariantCulture) + ")"); return; }
            // Set before Resolve(null), so SubmitToken reports success once the event is set.
            ProductUserId = Value;
            Resolve(null);
        }

        /// <summary>
        /// TerminalFailure is written before the event is set, so a waiting SubmitToken reads the
        /// matching reason. There is no retry after a failure, because TokenRequested stays true.
        /// </summary>
        private static void Resolve(string Failure) {
            TerminalFailure = Failure;
            RegistrationComplete.Set();
        }

        /// <summary>
        /// Uses the LoginHandle filled in by a callback. The generation is bumped under MessageLock
        /// only when BeginSession returns EOS_Success.
        /// </summary>
        private static int BeginSession(IntPtr Handle) {
            BeginSessionOptions Options = new BeginSessionOptions {
                ApiVersion = EOS_ANTICHEAT_CLIENT_BEGIN_SESSION_API_LATEST,
                LocalUserId = LoginHandle,
                Mode = EOS_ANTICHEAT_CLIENT_MODE
            };
            int Result = EOS_AntiCheatClient_BeginSession(Handle, ref Options);
            if (Result == EOS_Success) {
                lock (MessageLock) { ConnectionGeneration++; }
            }
            return Result;
        }

        /// <summary>
        /// Does nothing until a session has begun. Under the lock it either consumes the Dirty flag
        /// or drains Outgoing, never both in one pass. A reset ends the session, clears the queues
        /// and begins a new one, which bumps ConnectionGeneration; the result of that BeginSession
        /// is not checked.
        /// </summary>
        private static void PresentCompleted(IntPtr Handle) {
            if (ProductUserId == null) return;
            bool Reset;
            List<byte[]> Messages = new List<byte[]>();
            lock (MessageLock) {
                Reset = Dirty != 0;
                Dirty = 0;
                // The drained list is handed to the SDK outside the lock, so callers enqueueing
                // messages are not held up by native calls.
                if (!Reset) while (Outgoing.Count != 0) Messages.Add(Outgoing.Dequeue());
            }
            if (Reset) {
                NotifyOptions EndOptions = new NotifyOptions {
                    ApiVersion = EOS_ANTICHEAT_CLIENT_END_SESSION_API_LATEST
                };
                EOS_AntiCheatClient_EndSession(Handle, ref EndOptions);
                // Clears the queues again because items queued after ResetQueues but before this
                // point belong to the ended session.
                lock (MessageLock) { Incoming.Clear(); Outgoing.Clear(); }
                BeginSession(Handle);
                return;
            }
            foreach (byte[] Message in Messages) {
                // Each message is pinned only for its own call and unpinned in the finally block.
                // The result of ReceiveMessageFromServer is not checked.
                GCHandle Pin = GCHandle.Alloc(Message, GCHandleType.Pinned);
                try {
                    SendMessageOptions Present = new SendMessageOptions {
                        ApiVersion = EOS_ANTICHEAT_CLIENT_RECEIVE_MESSAGE_FROM_SERVER_API_LATEST,
                        DataLength = (uint)Message.Length,
                        DataPointer = Pin.AddrOfPinnedObject()
                    };
                    EOS_AntiCheatClient_ReceiveMessageFromServer(Handle, ref Present);
                } finally { Pin.Free(); }
            }
        }

        /// <summary>
        /// Uses the same LoginResult encoding as OnLogin: a zero result with a user id stores 1; a
        /// zero result with no id stores -(1+1) = -2.
        /// </summary>
        private static void OnCreateUser(ref UserCallbackInfo Data) {
            if (Data.ResultCode == 0 && Data.LocalUserId != IntPtr.Zero) {
                LoginHandle = Data.LocalUserId;
                LoginResult = 1;
                return;
            }
            LoginResult = -(Math.Max(1, Data.ResultCode) + 1);
        }

        /// <summary>
        /// An EOS_InvalidUser result with a continuance token starts user creation, and LoginResult
        /// stays 0 until OnCreateUser reports.
        /// </summary>
        private static void OnLogin(ref ConnectCallbackInfo Data) {
            if (Data.ResultCode == 0 && Data.LocalUserId != IntPtr.Zero) {
                LoginHandle = Data.LocalUserId;
                LoginResult = 1;
                return;
            }
            if (Data.ResultCode == EOS_InvalidUser && Data.ContinuanceToken != IntPtr.Zero) {
                CreateUserOptions Options = new CreateUserOptions { ApiVersion = EOS_CONNECT_CREATE_USER_API_LATEST, ContinuanceToken = Data.ContinuanceToken };
                EOS_Connect_CreateUser(ConnectHandle, ref Options, IntPtr.Zero, CreateUserHandler);
                return;
            }
            // Result code 3 without a continuance token stores -4, which IssueLogin reports as 3.
            LoginResult = -(Math.Max(1, Data.ResultCode) + 1);
        }

        /// <summary>
        /// Copies the native buffer at once and drops null, empty or oversized messages. When 128
        /// are queued the oldest is evicted, and exceptions are swallowed so none reach native
        /// code.
        /// </summary>
        private static void OnMessage(ref IncomingMessageInfo Data) {
            try {
                if (Data.MessageData == IntPtr.Zero || Data.MessageLength == 0 || Data.MessageLength > MaxMessageBytes) return;
                byte[] Bytes = new byte[Data.MessageLength];
                Marshal.Copy(Data.MessageData, Bytes, 0, Bytes.Length);
                lock (MessageLock) {
                    if (Incoming.Count >= MAX_TRUSTED_COUNT) Incoming.Dequeue();
                    Incoming.Enqueue(Bytes);
                }
            } catch { }
        }

        /// <summary>
        /// Keeps at most 240 characters and replaces anything outside printable ASCII 32 to 126
        /// with '_', so "bad\tx" becomes "bad_x". It then calls CrashExit with ViolationType.
        /// </summary>
        private static void OnViolation(ref ViolationInfo Data) {
            try {
                string Raw = Data.MessageText == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(Data.MessageText) ?? "";
                StringBuilder Safe = new StringBuilder();
                foreach (char Character in Raw) {
                    if (Safe.Length >= 240) break;
                    Safe.Append(Character >= 32 && Character <= 126 ? Character : '_');
                }
                LastViolationMessage = Safe.ToString();
            } catch { LastViolationMessage = ""; }
            CrashExit(Data.ViolationType);
        }

        /// <summary>
        /// The handler is read once into a local. ProcessGuard.ForceExit(89) sits in the finally
        /// block, so it runs whether or not the handler throws.
        /// </summary>
        private static void CrashExit(int Code) {
            Action<int> Handler = ViolationAction;
            try { if (Handler != null) Handler(Code); }
            finally { ProcessGuard.ForceExit(89); }
        }

        /// <summary>
        /// Encodes the value as UTF-8 with one trailing zero byte and records the pointer in
        /// Strings for the caller to free; "" allocates a single zero byte.
        /// </summary>
        private static IntPtr CString(string Value, List<IntPtr> Strings) {
            byte[] Bytes = Encoding.UTF8.GetBytes(Value);
            IntPtr Pointer = Marshal.AllocHGlobal(Bytes.Length + 1);
            Marshal.Copy(Bytes, 0, Pointer, Bytes.Length);
            Marshal.WriteByte(Pointer, Bytes.Length, 0);
            Strings.Add(Pointer);
            return Pointer;
        }
    }
}
