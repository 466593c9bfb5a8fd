/*
 * Checks how UnitService.ParseDate turns an rdat file name into Unix seconds.
 */
using System;
using ObriNor.Extensions;
using ObriNor.Model.Services;
using Xunit;

namespace ObriNor.Tests
{
    public class ParseDateTests
    {
        private static int Seconds(int year, int month, int day, int hour, int minute, int second)
        {
            return (int)new DateTime(year, month, day, hour, minute, second).ToUnixTimestamp();
        }

        [Fact]
        public void NameGivesSecondsSince1970WithFieldsCapped()
        {
            Assert.Equal(Seconds(2014, 3, 15, 9, 30, 0), UnitService.ParseDate("rdat140315_093000.dat"));
            // Out-of-range fields are clamped: day 31 of February 2015 becomes 28, hour 99 becomes
            // 23, and minute 77 and second 99 both become 59.
            Assert.Equal(Seconds(2015, 2, 28, 23, 59, 59), UnitService.ParseDate("rdat150231_997799.dat"));
            Assert.Equal(Seconds(2014, 12, 5, 0, 0, 0), UnitService.ParseDate("rdat141305_000000.dat"));
        }

        [Fact]
        public void NamesWithoutAUsableTimeGiveMaxValue()
        {
            Assert.Equal(int.MaxValue, UnitService.ParseDate("counter.dat"));
            // A well-formed name can still give int.MaxValue: year 12, month 00 and letters in the
            // date all do, as does a name with no date at all.
            Assert.Equal(int.MaxValue, UnitService.ParseDate("rdat120101_000000.dat"));
            Assert.Equal(int.MaxValue, UnitService.ParseDate("rdat140015_093000.dat"));
            Assert.Equal(int.MaxValue, UnitService.ParseDate("rdatAB0315_093000.dat"));
            Assert.Throws<ArgumentNullException>(() => UnitService.ParseDate(""));
        }
    }
}
