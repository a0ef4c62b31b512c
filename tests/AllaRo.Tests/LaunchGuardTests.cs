using Integrity;
using Xunit;
using StringTable = App.Strings.StringTable;

namespace AllaRo.Tests
{
    public class LaunchGuardTests
    {
        [Fact]
        public void IsUnsafeDropsArgumentsThatLeaveSafePaths()
        {
            // Plain absolute paths and option names pass.
            Assert.False(PathSafety.IsUnsafe(@"C:\Games\client\assets"));
            Assert.False(PathSafety.IsUnsafe("--gameDir"));
            // Parent-directory steps, UNC shares, embedded quotes and line breaks each mark an
            // argument unsafe.
            Assert.True(PathSafety.IsUnsafe(@"..\..\Windows\System32"));
            Assert.True(PathSafety.IsUnsafe(@"-Dlib=\\host\share\x.dll"));
            Assert.True(PathSafety.IsUnsafe("name\" --extra"));
            Assert.True(PathSafety.IsUnsafe("name\n--extra"));
        }

        [Fact]
        public void ValidatePlayerUrlKeepsOnlyPlainHttps()
        {
            Assert.Equal("https://example.org/player/a", DrainDiagnostics.ValidatePlayerUrl("https://example.org/player/a"));
            Assert.Null(DrainDiagnostics.ValidatePlayerUrl("http://example.org/player/a"));
            Assert.Null(DrainDiagnostics.ValidatePlayerUrl("javascript:alert(1)"));
            // An https address with user info before '@' is refused, since the real host comes
            // after the '@'.
            Assert.Null(DrainDiagnostics.ValidatePlayerUrl("https://example.org@127.0.0.1/"));
            Assert.Null(DrainDiagnostics.ValidatePlayerUrl("player/a"));
        }

        [Fact]
        public void ClockOffsetIsDescribedWithItsDirection()
        {
            // A positive offset means the clock is behind and a negative one that it is ahead.
            // Seconds are rounded, so 90.4 becomes 90 and -41.6 becomes 42 ahead.
            ClockSync.ClockSyncResult behind = new ClockSync.ClockSyncResult(true, 90.4, "w");
            Assert.Equal(StringTable.ClockOffsetPromptPrefix() + "90" + StringTable.ClockBehindWords() + StringTable.ClockOffsetPromptSuffix(), ClockSync.DescribeOffset(behind));
            Assert.Equal("42" + StringTable.ClockAheadWords(), ClockSync.DescribeOffsetShort(new ClockSync.ClockSyncResult(true, -41.6, "w")));
            Assert.True(behind.IsOffsetBeyond(20d));
            // A clock that could not be measured never counts as off.
            Assert.False(new ClockSync.ClockSyncResult(false, 90.4, "w").IsOffsetBeyond(20d));
        }
    }
}
