using System;
using TorveNix;
using Xunit;

namespace Suite.Tests.TorveNix
{
    public class KjTimeTests
    {
        static readonly long T = new DateTime(2011, 9, 2, 6, 5, 4).Ticks;

        [Fact]
        public void TicksAreFormattedWithTheGivenSeparatorsOrNone()
        {
            Assert.Equal(new[] { "2011/09/02", "06:05:04" }, KjTime.convTicksToString(T, "//", "::"));
            Assert.Equal(new[] { "20110902", "060504" }, KjTime.convTicksToString(T, null, null));
            Assert.Equal("2011/09/02 06:05:04", KjTime.convTicksToString(T, "?"));
            Assert.Equal("?", KjTime.convTicksToString(-5, "?"));
            Assert.Equal(new[] { 2011, 9, 2, 6, 5, 4 }, KjTime.convTicksToYMDHMS(T));
            Assert.Equal(T, KjTime.convYMDHMS_to_Ticks(new[] { 0, 2011, 9, 2, 6, 5, 4 }, 1, DateTimeKind.Local));
            Assert.Equal(new DateTime(2012, 1, 2).Ticks, KjTime.convYMDHMS_to_Ticks(new[] { 2011, 12, 32, 24, 0, 0 }, 0, DateTimeKind.Local));
            Assert.Equal("Fri, 02 Sep 2011 06:05:04 JST", KjTime.createRfc822string(new[] { 2011, 9, 2, 6, 5, 4 }, "JST"));
        }

        [Fact]
        public void MailDatesAreReadIntoTheWantedZone()
        {
            long loc, utc;
            int[] a = KjTime.convTime_fromStr_toYMDHMS("Fri, 2 Sep 2011 06:05:04 +0000 (GMT)", "JST", out loc, out utc);
            Assert.Equal(new[] { 2011, 9, 2, 15, 5, 4 }, a);
            Assert.Equal(T, utc);
            Assert.Equal(T + KjTime.convSecToTicks(9 * 3600), loc);
            Assert.Equal("2011/09/02 06:05:04", KjTime.convTime_fromStr_toYMDHMSstr("Date: Fri, 02 Sep 2011 15:05:04 JST", "+0000"));
            Assert.Null(KjTime.convTime_fromStr_toYMDHMS("no date here", "JST", out loc, out utc));
        }

        [Fact]
        public void ZonesAreNamesOrOffsets()
        {
            int m;
            Assert.Equal("+0900", KjTime.convTime_tZone("JST", "tZone?", out m));
            Assert.Equal(540, m);
            Assert.Equal("-0530", KjTime.convTime_tZone("-05:30", "tZone?", out m));
            Assert.Equal(-330, m);
            Assert.Equal("tZone?", KjTime.convTime_tZone("XYZ", "tZone?", out m));
            Assert.Equal(0, m);
            Assert.Equal("+0900", KjTime.convTime_tZoneToOffstr("jst", null));
        }

        [Fact]
        public void ElapsedTimeAndPackedTimeKeys()
        {
            Assert.InRange(KjTime.getDiff_tik2sec(KjTime.Now - KjTime.convSecToTicks(5)), 5, 6);
            var ml = new MonitoredLong(0);
            Assert.InRange(ml.readPastSec(), 60L * 60 * 24 * 365 * 2000, long.MaxValue);
            ml.setTimeNow();
            Assert.InRange(ml.readPastSec(), 0, 1);
            int key = KjTime.hmsmSetOptionalValue(KjTime.hmsmTime(), 5);
            Assert.Equal(5, KjTime.hmsmOptionalValue(key));
            Assert.Matches(@"^\d\d:\d\d:\d\d\.\d\d\d$", KjTime.hmsmTimeString(key));
        }
    }
}
