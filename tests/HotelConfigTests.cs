/*
 * Exercises the hotel plugin's config persistence, its timestamp, overlap and dorm helpers, and
 * its tariff pricing through their static entry points. HotelConfigServiceTests gives each test
 * instance its own temp folder and a database path inside it. Save writes the config file beside
 * that path and Load reads it back. Dispose removes the folder after each test, since xUnit builds
 * a new instance per test. HotelFieldMapTests and TariffEngineTests hold no state and check pure
 * calculations on fixed inputs, including edge cases such as touching intervals, null genders,
 * reversed stays and an absent slot list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HotelPlugin.Data;
using Xunit;

namespace HotelPlugin.Tests {
    public class HotelConfigServiceTests : IDisposable {
        /// <summary>
        /// A GUID per instance keeps repeated or parallel runs from sharing a config file. The
        /// folder is not created here, so a test needs Save or an explicit CreateDirectory before
        /// anything exists on disk.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "hotel-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The database file itself is never created; only its directory matters, because the
        /// config path is derived from it.
        /// </summary>
        private string DbPath => Path.Combine(_dir, "company.bdb");

        /// <summary>
        /// The recursive delete clears whatever Save left behind, and the existence check covers
        /// tests that never wrote anything.
        /// </summary>
        public void Dispose() {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public void Load_WithNoFile_GivesDefaults() {
            // Loading from a folder that doesn't exist must not throw; the result falls back to a
            // fresh default config.
            var config = HotelConfigService.Load(DbPath);

            Assert.Equal(1, config.Version);
            Assert.Equal("14:00", config.DefaultCheckInTime);
            Assert.Equal("11:00", config.DefaultCheckOutTime);
            Assert.True(config.AutoDirtyOnCheckOut);
            // There are seven default booking sources; a later test shows that a saved list
            // replaces them rather than adding to them.
            Assert.Equal(7, config.BookingSources.Count);
        }

        [Fact]
        public void Save_CreatesTheFolderBesideTheDatabase_AndLoadReadsItBack() {
            var config = new HotelPluginConfig { DefaultCheckInTime = "12:30", AutoDirtyOnCheckOut = false };
            config.UserRoles["alice"] = "Admin";
            config.Categories.Add(new RoomCategoryTariff { CategoryName = "Deluxe", WeekdayRate = 100m });

            HotelConfigService.Save(DbPath, config);
            var loaded = HotelConfigService.Load(DbPath);

            // The file must land in the database's own directory under ConfigFileName, so Save has
            // to create that directory.
            Assert.True(File.Exists(Path.Combine(_dir, HotelConfigService.ConfigFileName)));
            Assert.Equal("12:30", loaded.DefaultCheckInTime);
            Assert.False(loaded.AutoDirtyOnCheckOut);
            Assert.Equal("Admin", loaded.UserRoles["alice"]);
            Assert.Equal(100m, Assert.Single(loaded.Categories).WeekdayRate);
        }

        /// <summary>
        /// A literal JSON null deserializes to no object, and a Version of 0 is below the minimum
        /// of one. Both must raise InvalidDataException instead of quietly giving defaults.
        /// </summary>
        [Theory]
        [InlineData("null")]
        [InlineData("{\"Version\": 0}")]
        public void Load_RejectsANullFileOrAVersionBelowOne(string json) {
            // The folder is made by hand because Load is tested on its own, with no Save before
            // it.
            Directory.CreateDirectory(_dir);
            File.WriteAllText(Path.Combine(_dir, HotelConfigService.ConfigFileName), json);

            Assert.Throws<InvalidDataException>(() => HotelConfigService.Load(DbPath));
        }

        [Fact]
        public void Save_RepairsTheVersion_AndRejectsNoConfig() {
            // Save accepts a negative version and stores it as 1, whereas Load throws for any
            // version below one.
            var config = new HotelPluginConfig { Version = -2 };

            HotelConfigService.Save(DbPath, config);

            Assert.Equal(1, HotelConfigService.Load(DbPath).Version);
            Assert.Throws<ArgumentNullException>(() => HotelConfigService.Save(DbPath, null));
        }

        [Fact]
        public void Load_ReplacesTheDefaultBookingSources_AndKeepsRolesCaseInsensitive() {
            // Starting from a two-item list checks that loading replaces the seven defaults
            // instead of merging into them.
            var config = new HotelPluginConfig { BookingSources = new List<string> { "Walk-in", "Phone" } };
            config.UserRoles["Alice"] = "Admin";
            HotelConfigService.Save(DbPath, config);

            var loaded = HotelConfigService.Load(DbPath);

            Assert.Equal(new[] { "Walk-in", "Phone" }, loaded.BookingSources);
            // The role is saved as Alice and read as ALICE, so the loaded dictionary must still
            // compare keys without regard to case.
            Assert.Equal("Admin", loaded.UserRoles["ALICE"]);
        }

        /// <summary>
        /// A whitespace path and a bare file name give no usable directory, so the config falls
        /// back to the application base directory under hotel_config.json.
        /// </summary>
        [Theory]
        [InlineData(" ")]
        [InlineData("company.bdb")]
        public void GetConfigFilePath_WithNoDirectory_UsesTheApplicationBaseDirectory(string companyDbPath) {
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hotel_config.json"),
                HotelConfigService.GetConfigFilePath(companyDbPath));
        }
    }

    public class HotelFieldMapTests {
        [Fact]
        public void Timestamps_AreWrittenToTheMinute_AndParsedBackTrimmed() {
            // Seconds are dropped: 14:07:33 is written in yyyyMMddHHmm form, ending in 1407.
            Assert.Equal("202603051407", HotelFieldMap.FormatTimestamp(new DateTime(2026, 3, 5, 14, 7, 33)));

            // Surrounding spaces are trimmed before parsing. Null and the dashed, spaced form are
            // refused rather than parsed loosely.
            Assert.True(HotelFieldMap.TryParseTimestamp(" 202603051407 ", out var parsed));
            Assert.Equal(new DateTime(2026, 3, 5, 14, 7, 0), parsed);
            Assert.False(HotelFieldMap.TryParseTimestamp(null, out _));
            Assert.False(HotelFieldMap.TryParseTimestamp("2026-03-05 14:07", out _));
        }

        [Fact]
        public void IntervalsOverlap_LetsACheckOutMeetTheNextCheckIn() {
            var day = new DateTime(2026, 3, 5);

            // Touching ends don't count as an overlap: a check-out at 11:00 equal to the next
            // check-in at 11:00 gives false, while a check-in at 10:00 gives true.
            Assert.False(HotelFieldMap.IntervalsOverlap(day.AddHours(14), day.AddDays(1).AddHours(11), day.AddDays(1).AddHours(11), day.AddDays(2)));
            Assert.True(HotelFieldMap.IntervalsOverlap(day.AddHours(14), day.AddDays(1).AddHours(11), day.AddDays(1).AddHours(10), day.AddDays(2)));
        }

        [Fact]
        public void IsGenderAllowedInDorm_MatchesMaleOrFemaleRules_AndLetsAnyoneIntoAMixedDorm() {
            // A null dorm rule, or one such as Unknown, admits anyone. A Male or Female rule needs
            // a matching guest gender, compared ignoring case and surrounding spaces, so a null
            // guest is refused.
            Assert.True(HotelFieldMap.IsGenderAllowedInDorm(" male", "MALE "));
            Assert.False(HotelFieldMap.IsGenderAllowedInDorm("Female", "Male"));
            Assert.False(HotelFieldMap.IsGenderAllowedInDorm("Male", null));
            Assert.True(HotelFieldMap.IsGenderAllowedInDorm(null, "Female"));
            Assert.True(HotelFieldMap.IsGenderAllowedInDorm("Unknown", null));
        }
    }

    public class TariffEngineTests {
        // 2026-03-06 is a Friday.
        private static readonly DateTime Friday = new DateTime(2026, 3, 6);

        /// <summary>
        /// Weekend nights cost 150 and weekday nights 100. The slot rules are listed largest first,
        /// yet a 3-hour stay still resolves to the 3-hour slot.
        /// </summary>
        private static RoomCategoryTariff Tariff() => new RoomCategoryTariff {
            WeekdayRate = 100m,
            WeekendRate = 150m,
            HourlySlots = new List<HourlySlotRule> {
                new HourlySlotRule { Hours = 6, Rate = 60m },
                new HourlySlotRule { Hours = 3, Rate = 40m }
            }
        };

        [Fact]
        public void CalculateNightlyTotal_ChargesEachNightAtItsOwnRate() {
            // Friday 14:00 to Monday 11:00 covers the Friday, Saturday and Sunday nights. Friday
            // is priced as a weekday and the other two as weekend nights, so 100 + 150 + 150 =
            // 400.
            decimal total = TariffEngine.CalculateNightlyTotal(Tariff(), Friday.AddHours(14), Friday.AddDays(3).AddHours(11), out int nights);

            Assert.Equal(3, nights);
            Assert.Equal(100m + 150m + 150m, total);
        }

        [Fact]
        public void CalculateNightlyTotal_ChargesOneNightForASameDayOrReversedStay() {
            // A Saturday stay from 9:00 to 20:00 still counts as one weekend night at 150. A
            // check-out two days before check-in also yields one night, priced at the Friday rate
            // of 100.
            Assert.Equal(150m, TariffEngine.CalculateNightlyTotal(Tariff(), Friday.AddDays(1).AddHours(9), Friday.AddDays(1).AddHours(20), out int nights));
            Assert.Equal(1, nights);
            Assert.Equal(100m, TariffEngine.CalculateNightlyTotal(Tariff(), Friday, Friday.AddDays(-2), out nights));
            Assert.Equal(1, nights);
        }

        [Fact]
        public void ResolveNightRate_TakesTheFirstSeasonHoldingTheDate_EndsIncluded() {
            var tariff = Tariff();
            // The overlapping seasons are added narrowest first. The first season holding the date
            // wins, not the narrowest or the cheapest.
            tariff.Seasons.Add(new SeasonalRateRule { FromDate = Friday.AddDays(1), ToDate = Friday.AddDays(2), Rate = 300m });
            tariff.Seasons.Add(new SeasonalRateRule { FromDate = Friday, ToDate = Friday.AddDays(9), Rate = 200m });

            Assert.Equal(200m, TariffEngine.ResolveNightRate(tariff, Friday));
            Assert.Equal(300m, TariffEngine.ResolveNightRate(tariff, Friday.AddDays(1)));
            // At 23:00 on the season's last day the date is still inside the season, so the end
            // date counts as a whole day.
            Assert.Equal(300m, TariffEngine.ResolveNightRate(tariff, Friday.AddDays(2).AddHours(23)));
            // Outside every season the plain weekday or weekend rate applies, and ten days after
            // the Friday is a Monday, hence 100.
            Assert.Equal(100m, TariffEngine.ResolveNightRate(tariff, Friday.AddDays(10)));
        }

        [Fact]
        public void ResolveNightRate_WithNoWeekendRate_ChargesTheWeekdayRateOnWeekends() {
            var tariff = Tariff();
            // A zero weekend rate counts as none set, so weekend nights fall back to the weekday
            // rate.
            tariff.WeekendRate = 0m;

            Assert.Equal(100m, TariffEngine.ResolveNightRate(tariff, Friday.AddDays(2)));
        }

        [Fact]
        public void ResolveHourlyRate_TakesTheSmallestSlotThatCovers_ElseTheWeekdayRate() {
            // Three hours fits the 3-hour slot at 40, and four hours needs the 6-hour slot at 60.
            // Seven hours exceeds every slot, so the weekday rate applies, as it does when the
            // slot list is null.
            Assert.Equal(40m, TariffEngine.ResolveHourlyRate(Tariff(), 3));
            Assert.Equal(60m, TariffEngine.ResolveHourlyRate(Tariff(), 4));
            Assert.Equal(100m, TariffEngine.ResolveHourlyRate(Tariff(), 7));
            Assert.Equal(100m, TariffEngine.ResolveHourlyRate(new RoomCategoryTariff { WeekdayRate = 100m, HourlySlots = null }, 1));
        }

        [Fact]
        public void Rates_RejectNoTariffOrNoHours() {
            Assert.Throws<ArgumentNullException>(() => TariffEngine.CalculateNightlyTotal(null, Friday, Friday.AddDays(1), out _));
            Assert.Throws<ArgumentNullException>(() => TariffEngine.ResolveNightRate(null, Friday));
            Assert.Throws<ArgumentNullException>(() => TariffEngine.ResolveHourlyRate(null, 2));
            // Zero hours is refused as out of range rather than priced.
            Assert.Throws<ArgumentOutOfRangeException>(() => TariffEngine.ResolveHourlyRate(Tariff(), 0));
        }
    }
}
