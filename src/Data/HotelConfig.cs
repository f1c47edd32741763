/*
 * Defines the plugin's settings, which are kept as JSON in a file next to the company database,
 * and the rules used to book and price rooms. HotelConfigService works out the file path, falling
 * back to the application base directory. Load returns defaults when the file is absent and
 * rejects a file whose Version is not positive. HotelFieldMap holds the text values stored for
 * room nodes, housekeeping, booking status, stay mode and dorm gender, plus a minute-precision
 * timestamp codec and an interval overlap test. TariffEngine prices a stay from a
 * RoomCategoryTariff: nightly totals add one resolved rate per night, and hourly prices take the
 * smallest slot that covers the requested hours.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using System.Linq;

namespace HotelPlugin.Data {
  #region Config schema

  public class HotelPluginConfig {
    /// <summary>
    /// Must stay positive: Load throws when the stored value is zero or less, and Save resets such
    /// a value to 1 before writing.
    /// </summary>
    public int Version { get; set; } = 1;
    public string DefaultCheckInTime { get; set; } = "14:00";
    public string DefaultCheckOutTime { get; set; } = "11:00";
    public bool AutoDirtyOnCheckOut { get; set; } = true;
    /// <summary>
    /// Replace makes a BookingSources array in the file take the place of the default list.
    /// Otherwise Json.NET would add the file's entries to the seven defaults, and each load and
    /// save would duplicate them.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<string> BookingSources { get; set; } = new List<string> {
    "Walk-in", "Phone", "Booking.com", "MakeMyTrip", "Airbnb", "Agoda", "Other"
  };
    /// <summary>
    /// Tariffs looked up per room category and passed to TariffEngine; empty until the user adds
    /// some.
    /// </summary>
    public List<RoomCategoryTariff> Categories { get; set; } = new List<RoomCategoryTariff>();

    /// <summary>UserName → PosRole name, compared case-insensitively.</summary>
    public Dictionary<string, string> UserRoles { get; set; } =
      new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
  }

  public static class HotelConfigService {
    public const string ConfigFileName = "hotel_config.json";

    /// <summary>
    /// Example: a database at C:\Data\Shop.db gives C:\Data\hotel_config.json. A blank path, or a
    /// bare file name such as Shop.db whose directory part is empty, uses the application base
    /// directory instead.
    /// </summary>
    public static string GetConfigFilePath(string companyDbPath) {
      string dir = !string.IsNullOrWhiteSpace(companyDbPath)
        ? Path.GetDirectoryName(companyDbPath)
        : AppDomain.CurrentDomain.BaseDirectory;
      return Path.Combine(string.IsNullOrEmpty(dir) ? AppDomain.CurrentDomain.BaseDirectory : dir, ConfigFileName);
    }

    /// <summary>Loads the config stored beside the company database; a missing
    /// file yields the defaults.</summary>
    public static HotelPluginConfig Load(string companyDbPath) {
      string path = GetConfigFilePath(companyDbPath);
      // A missing file is not created here; the defaults only reach disk once Save is called.
      if (!File.Exists(path)) return new HotelPluginConfig();
      string json = File.ReadAllText(path);
      // A file without a Version key keeps the default of 1, because Json.NET sets only the
      // properties present. So only a literal null document or an explicit Version of zero or
      // below fails. Malformed JSON throws from this call to the caller.
      HotelPluginConfig cfg = JsonConvert.DeserializeObject<HotelPluginConfig>(json);
      if (cfg == null || cfg.Version <= 0)
        throw new InvalidDataException("Invalid hotel_config.json: missing or invalid schema version.");
      return cfg;
    }

    public static void Save(string companyDbPath, HotelPluginConfig config) {
      if (config == null) throw new ArgumentNullException("config");
      if (config.Version <= 0) config.Version = 1;
      string path = GetConfigFilePath(companyDbPath);
      string dir = Path.GetDirectoryName(path);
      // Creates the folder on the first save if it is absent; WriteAllText would fail otherwise.
      if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
      string json = JsonConvert.SerializeObject(config, Formatting.Indented);
      // Overwrites the whole file with the indented JSON of every property.
      File.WriteAllText(path, json);
    }
  }

  #endregion

  #region Tag format and interval logic

  /// <summary>
  /// Constants and encode/decode helpers for the hotel fields.
  /// </summary>
  public static class HotelFieldMap {
    public const string HotelMarker = "HOTEL";
    /// <summary>
    /// Twelve digits from year down to minute, so encoded values sort correctly as plain text.
    /// Seconds are dropped on format, so they do not survive a round trip.
    /// </summary>
    public const string TimestampFormat = "yyyyMMddHHmm";

    /// <summary>Space Type values for hotel nodes.</summary>
    public const string NodeFloor = "FLOOR";
    public const string NodeRoom = "ROOM";
    public const string NodeDorm = "DORM";      // bunkhouse / shared sleeping hall
    public const string NodeBed = "BED";         // one bed spot inside a dorm

    /// <summary>Housekeeping states.</summary>
    public const string HkClean = "Clean";
    public const string HkDirty = "Dirty";
    public const string HkInspected = "Inspected";
    public const string HkMaintenance = "Maintenance";

    /// <summary>Booking lifecycle states.</summary>
    public const string StatusReserved = "Reserved";
    public const string StatusCheckedIn = "CheckedIn";
    public const string StatusCheckOutPending = "CheckOutPending";
    public const string StatusCheckedOut = "CheckedOut";
    public const string StatusCancelled = "Cancelled";
    public const string StatusNoShow = "NoShow";

    /// <summary>Stay modes.</summary>
    public const string StayNightly = "Nightly";
    public const string StayHourly = "Hourly";

    /// <summary>Dorm gender rules.</summary>
    public const string GenderMixed = "Mixed";
    public const string GenderMale = "Male";
    public const string GenderFemale = "Female";

    /// <summary>
    /// Invariant culture keeps the digits and calendar the same whatever the machine's locale.
    /// </summary>
    public static string FormatTimestamp(DateTime dt) {
      return dt.ToString(TimestampFormat, CultureInfo.InvariantCulture);
    }

    public static bool TryParseTimestamp(string value, out DateTime result) {
      // Surrounding whitespace is trimmed first. A null value gives null here and parsing fails.
      // Any value that is not exactly the twelve-digit pattern returns false.
      return DateTime.TryParseExact(value?.Trim(), TimestampFormat, CultureInfo.InvariantCulture,
        DateTimeStyles.None, out result);
    }

    /// <summary>
    /// Overlap test: adjacent check-in/check-out is allowed
    /// (StartA &lt; EndB AND EndA &gt; StartB). No extra cushion minutes.
    /// </summary>
    public static bool IntervalsOverlap(DateTime startA, DateTime endA, DateTime startB, DateTime endB) {
      // Example: A from 10:00 to 12:00 and B from 12:00 to 14:00 give 10:00 < 14:00 true but 12:00
      // > 12:00 false, so there is no overlap. B from 11:00 to 14:00 would overlap.
      return startA < endB && endA > startB;
    }

    /// <summary>
    /// Dorm bed gender guard. Returns true when the guest may stay in the
    /// dorm under the given rule. Mixed always passes; Male/Female require
    /// the guest's gender to match the rule.
    /// </summary>
    public static bool IsGenderAllowedInDorm(string dormGenderRule, string guestGender, string existingOccupantGender = null) {
      // A null rule counts as Mixed, and any rule other than Male or Female also reaches the final
      // true. A null guest gender becomes empty, so single-gender dorms refuse a guest with no
      // gender.
      string rule = (dormGenderRule ?? GenderMixed).Trim();
      string guest = (guestGender ?? string.Empty).Trim();
      if (string.Equals(rule, GenderMale, StringComparison.OrdinalIgnoreCase))
        return string.Equals(guest, GenderMale, StringComparison.OrdinalIgnoreCase);
      if (string.Equals(rule, GenderFemale, StringComparison.OrdinalIgnoreCase))
        return string.Equals(guest, GenderFemale, StringComparison.OrdinalIgnoreCase);
      return true;
    }
  }

  #endregion

  #region Rate engine

  /// <summary>
  /// The range is inclusive at both ends and compared by date only; any time of day is ignored.
  /// </summary>
  public class SeasonalRateRule {
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public decimal Rate { get; set; }
  }

  public class HourlySlotRule {
    /// <summary>
    /// Length of stay in hours that this slot's Rate covers.
    /// </summary>
    public int Hours { get; set; }
    public decimal Rate { get; set; }
  }

  public class RoomCategoryTariff {
    public string CategoryName { get; set; }
    public decimal WeekdayRate { get; set; }
    public decimal WeekendRate { get; set; }
    public List<SeasonalRateRule> Seasons { get; set; } = new List<SeasonalRateRule>();
    public List<HourlySlotRule> HourlySlots { get; set; } = new List<HourlySlotRule>();
  }

  public static class TariffEngine {
    /// <summary>
    /// Nights are counted between calendar dates, and the check-out day is not charged. Example:
    /// check-in Friday and check-out Monday gives 3 nights priced as Friday, Saturday and Sunday. A
    /// same-day or reversed check-out is billed as one night at the check-in date's rate.
    /// </summary>
    public static decimal CalculateNightlyTotal(RoomCategoryTariff tariff, DateTime checkIn, DateTime checkOut, out int nights) {
      if (tariff == null) throw new ArgumentNullException("tariff");
      if (checkOut.Date <= checkIn.Date) {
        nights = 1;
        return ResolveNightRate(tariff, checkIn.Date);
      }

      // The cast is exact because the difference between two midnight values is a whole number of
      // days.
      nights = (int)(checkOut.Date - checkIn.Date).TotalDays;
      decimal total = 0m;
      for (int i = 0; i < nights; i++) {
        DateTime night = checkIn.Date.AddDays(i);
        total += ResolveNightRate(tariff, night);
      }
      return total;
    }

    public static decimal ResolveNightRate(RoomCategoryTariff tariff, DateTime date) {
      if (tariff == null) throw new ArgumentNullException("tariff");
      // Seasons are checked before weekend and weekday rates. If seasons overlap, the first one in
      // list order wins. A null Seasons list yields no season.
      var season = tariff.Seasons?.FirstOrDefault(s => date.Date >= s.FromDate.Date && date.Date <= s.ToDate.Date);
      if (season != null) return season.Rate;
      if (date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday)
        return tariff.WeekendRate > 0 ? tariff.WeekendRate : tariff.WeekdayRate;
      return tariff.WeekdayRate;
    }

    public static decimal ResolveHourlyRate(RoomCategoryTariff tariff, int hours) {
      if (tariff == null) throw new ArgumentNullException("tariff");
      if (hours <= 0) throw new ArgumentOutOfRangeException("hours");
      // Picks the shortest slot that is at least as long as requested. Example: with 3 h and 6 h
      // slots, 4 hours costs the 6 h rate, and 7 hours matches no slot and falls back to
      // WeekdayRate. Slots with equal Hours keep list order, so the first one listed wins.
      HourlySlotRule best = tariff.HourlySlots?
        .OrderBy(s => s.Hours)
        .FirstOrDefault(s => s.Hours >= hours);
      if (best != null) return best.Rate;
      return tariff.WeekdayRate; // fallback: nightly-equivalent
    }
  }

  #endregion
}
