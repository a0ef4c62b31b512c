using System;
using System.Security.Cryptography;
using GarleRen.Coordinator.Protocol;
using Xunit;

namespace AllaRo.Tests
{
    /// <summary>
    /// Covers the coordinator frame format, catalogue signature checking and which identities count
    /// as the same logon or the same connection.
    /// </summary>
    public class CoordinatorProtocolTests
    {
        private const string User = "S-1-5-21-1-2-3-1001", Logon = "S-1-5-5-0-4242";

        [Fact]
        public void WireCodecReadsTheFrameLengthAndRefusesAnInconsistentResponse()
        {
            byte[] frame = CoordinatorWireCodec.EncodeResponse(new UiResponse(Guid.NewGuid(), Guid.NewGuid(), UiOperationState.AwaitingChallenge, UiErrorCode.None, 40, 3, Guid.NewGuid()));
            // The first four bytes alone give the length of the whole frame, so a reader can size
            // its buffer before the rest arrives.
            Assert.Equal(frame.Length, CoordinatorWireCodec.GetFrameLength(new[] { frame[0], frame[1], frame[2], frame[3] }));
            // A response whose challenge id is cleared is inconsistent for AwaitingChallenge.
            Array.Clear(frame, frame.Length - 16, 16);
            Assert.Throws<ProtocolFormatException>(() => CoordinatorWireCodec.DecodeResponse(frame));
        }

        [Fact]
        public void CatalogueWithABadSignatureIsRefused()
        {
            var catalogue = new byte[1024];
            new Random(7).NextBytes(catalogue);
            // The fixed seed gives the same random catalogue on every run, and a bad signature
            // must throw rather than return a result.
            Assert.Throws<CryptographicException>(() => VerifiedGenerationCatalog.Verify(catalogue));
        }

        [Fact]
        public void SameLogonNeedsUserLogonSessionAndGeneration()
        {
            Guid generation = Guid.NewGuid();
            var first = new UiConnectionIdentity(User, Logon, 1, Guid.NewGuid(), generation);
            Assert.True(first.SameLogon(new UiConnectionIdentity(User, Logon, 1, Guid.NewGuid(), generation)));
            // SameLogon ignores the connection id, while SameConnection requires it to match.
            Assert.False(first.SameConnection(new UiConnectionIdentity(User, Logon, 1, Guid.NewGuid(), generation)));
            Assert.False(first.SameLogon(new UiConnectionIdentity(User, "S-1-5-5-0-4243", 1, Guid.NewGuid(), generation)));
            Assert.False(first.SameLogon(new UiConnectionIdentity(User, Logon, 2, Guid.NewGuid(), generation)));
            // Reusing the connection id under a new generation is still another logon.
            Assert.False(first.SameLogon(new UiConnectionIdentity(User, Logon, 1, first.ConnectionId, Guid.NewGuid())));
            // Only an OS logon SID (S-1-5-5-X-Y) is accepted as the logon part.
            Assert.Throws<ArgumentException>(() => new UiConnectionIdentity(User, User, 1, Guid.NewGuid(), generation));
        }
    }
}
