/*
 * Wraps a DateTime together with an optional explicit UTC offset, and converts between it and many
 * text formats. Free-form strings go through ParseWithFormats, which tries every entry of
 * ParseFormats with en-US rules and, if that fails, swaps a trailing zone abbreviation for a
 * numeric offset and tries again. ASN.1 UTCTime and GeneralizedTime strings go through
 * ParseUtcTime, which picks an exact mask by length and hands it to ParseExactInto, which cuts off
 * the zone suffix and records it in _zone. Output goes through FormatDate, which ignores _zone, or
 * FormatWithOffset, which appends a ±hhmm built from GetZone. Every parse or format failure
 * surfaces as a CryptoException with code 202.
 */
namespace Sftp
{
	using System;
	using System.Globalization;

    internal class TimeStamp
	{
		/// <summary>
		/// _value is the wall-clock time. _zone is set only when parsing finds an explicit offset
		/// or Z; when it is null, GetZone falls back on _value.Kind.
		/// </summary>
		private DateTime    _value  = new DateTime(0);
		private TimeOffset    _zone = null;

		// COMPLIANCE: PREDEFINED DATE FORMATS
		public const string UsDateTimeFormat = "MM/dd/yyyy HH:mm:ss"; // english
		
		// COMPLIANCE: FORMAT FOR RFC0822 
		public const string RfcDateShortYearFormat = "ddd, d MMM yy HH:mm:ss zzz";
		public const string RfcDateFormat = "ddd, d MMM yyyy HH:mm:ss zzz";
		public const string ShortRfcTimeFormat = "d MMM yy HH:mm:ss zzz";     // no dow
		public const string LongRfcTimeFormat = "d MMM yyyy HH:mm:ss zzz";    // no dow

		// COMPLIANCE: Non-compliant RFC0822
		public const string DashedDateFormat = "dd-MMM-yyyy HH:mm:ss";

		// COMPLIANCE: ISO 8601 FORMAT
		public const string CompactTimestampFormat = "yyyyMMddHHmmssffff";
		public const string IsoUtcFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";

		//
		// Various Date/Time format types.  These date-time types are supported by the class.
		// This class tries to parse dates with all known formats in turn until a match is found.
		// Applications can also add their own format strings to the array.
		//

		public static string[] ParseFormats  = new string[] {TimeStamp.RfcDateShortYearFormat, TimeStamp.RfcDateFormat, TimeStamp.ShortRfcTimeFormat, TimeStamp.LongRfcTimeFormat, 
          TimeStamp.UsDateTimeFormat, 
          
          // compliance: rfc822
          "ddd, d MMM yy HH:mm:ss zz",
          "ddd, d MMM yyyy HH:mm:ss zz",
		  "ddd, d MMM yy HH:mm:ss zzz",	// rfc0822,
		  "ddd, d MMM yyyy HH:mm:ss zzz",	// rfc0822,
		  "ddd, d MMM yy HH:mm:ss z",	// rfc0822
		  "ddd, d MMM yyyy HH:mm:ss z",	// rfc0822
		  "ddd, dd MMM yyyy HH:mm:ss 'GMT'",// rfc2616

		  // culture-specific formats
		  "dddd, MMMM dd, yyyy h:mm:ss tt", // english(short)
		  "dddd, MMMM dd yyyy h:mm tt",     // english(short)

		  "R",
		  
		  // COMPLIANCE: ISO8601
		  "s",
		  // COMPLIANCE: ISO8601
		  "U",
		  // COMPLIANCE: ISO8601
		  "u",
		  // COMPLIANCE: ISO8601
		  "G",
		  "g",
		  "F",
          "f",

		  // COMPLIANCE: ISO8601
		  // as per ASN.1 UTCTime and GeneralizedTimes type 
		  // example date-times v. RFC3161
          "yyMMddHHmmssZ",
          "yyyyMMddHHmmssZ",
          "yyMMddHHmmsszzzz",
          "yyyyMMddHHmmsszzzz",
		  "yyyyMMddHHmmssffff",

		  // non-compliant RFC822
		  "dd-MMM-yyyy HH:mm:ss",
          "yyyy'-'MM'-'dd HH':'mm':'ss",
          "MMM dd yyyy HH:mm:ss", // log-file

        };

        // CultureInfo with its predefined custom formats
		private static DateTimeFormatInfo _formatInfo = new CultureInfo("en-US").DateTimeFormat;

		/// <summary>
		/// The same zero-tick value as _value's initializer. OffsetHoursOf treats it as "no time
		/// set".
		/// </summary>
		private static DateTime _minValue = new DateTime(0);

		/// <summary> 
		/// Attempts to parse a given string and convert it to DateTime.
		/// <param name="text">String in one of: Date, Time or DateTime formats</param>
		/// </summary>
		internal static object ParseOrNull(string text) {
			// Returns a boxed DateTime, or null on any failure. Unlike ParseWithFormats, it has no
			// zone-abbreviation fallback and no daylight correction.
			try {
				return DateTime.ParseExact(text, TimeStamp.ParseFormats, TimeStamp._formatInfo, DateTimeStyles.AllowWhiteSpaces);
			}
			catch {
				return null;
			}
		}

		private static bool IsMinValue(DateTime value) {
			// DateTime equality compares ticks only, so a zero-tick value of any Kind matches.
			return (value == TimeStamp._minValue);
		}

		/// <summary> Converts a .NET date mask to its Java-style equivalent </summary>
		private static string ToJavaMask(string mask) {
			// Example: "yyyy-MM-ddTHH:mm:ss.fffZ" becomes "yyyy-MM-dd'T'HH:mm:ss.SSS'Z'". The
			// trailing Z is quoted first.
			string s = mask;

			if (s.EndsWith("Z", StringComparison.Ordinal)) {
				s = ByteUtil.Substring(s, 0, s.Length - 1) + "'Z'";
			}

			int i = s.IndexOf("T", StringComparison.Ordinal);
            // Only the first T is tested for a following quote, but Replace then quotes every T in
            // the mask.
            if (i >= 0 && ((i + 1) < s.Length) && s[i + 1] != '\'')
            {
                s = s.Replace("T", "'T'");
            }

			// ffff is replaced before fff so that four f's are not split into SSS plus a leftover
			// f. One- and two-f groups are replaced only right after a dot.
			s = s.Replace("ffff", "SSSS").Replace("fff", "SSS").Replace(".ff", ".SS").Replace(".f", ".S");

			return s;
		}

		/// <summary>Returns the local time zone offset from UTC</summary>
		public static int OffsetHoursOf(DateTime time) {
			TimeZone tz = System.TimeZone.CurrentTimeZone;
			// TimeSpan.Hours keeps only the whole-hour part, so +05:30 gives 5 and -03:30 gives
			// -3. A zero-tick time uses the offset at the current moment instead.
			return tz.GetUtcOffset(TimeStamp.IsMinValue(time) ? DateTime.Now : time).Hours;
		}

		/// <summary> Parses an ASN.1 UTCTime or GeneralizedTime string. </summary>
		public static TimeStamp ParseUtcTime(string a, bool want_utc) {
			string ts = a;
			TimeStamp dt = new TimeStamp();

			int year, typeLen;

			if (want_utc) {
				// If the first two characters are not digits, int.Parse throws here, before any
				// length check.
				year = int.Parse(ByteUtil.Substring(a, 0, 2));
				// Pivot: a two-digit year above 50 gets "19", and 50 or below gets "20". Twelve
				// digits plus Z (13 characters) thus become 15 characters and match
				// yyyyMMddHHmmssZ.
				if (year > 50)
					a = "19" + a;
				else
					a = "20" + a;

				typeLen = a.Length;

				if (a.EndsWith("Z", StringComparison.Ordinal)) 
				{
					if      (typeLen == 13) 
						return dt.ParseExactInto("yyyyMMddHHmmZ", a);
					else if (typeLen == 15) 
						return dt.ParseExactInto("yyyyMMddHHmmssZ", a);
					else throw new CryptoException(202,
						"Invalid UTCTime '" + ts + "'");
				}
				else if (a.Contains("-") || a.Contains("+"))
				{ 
					// The offset suffix is 5 characters, ±hhmm: 12 digits plus 5 is 17, and 14
					// digits plus 5 is 19.
					if      (typeLen == 17) 
						return dt.ParseExactInto("yyyyMMddHHmm-XXxx", a);
					else if (typeLen == 19)
						return dt.ParseExactInto("yyyyMMddHHmmss-XXxx", a);
					else throw new CryptoException(202,
						"Invalid UTCTime '" + ts + "'");
				}
				else throw new CryptoException(202,
					"Invalid UTCTime '" + ts + "'");
			} 
			else 
			{
				typeLen = a.Length;
				if (!a.Contains("-") && !a.Contains("+"))
				{
					string typeSuffix = "";
					// The Z is removed from the value and carried in typeSuffix, so the length
					// checks below count digits and dot only. For example, 14 digits plus Z leaves
					// 14 and selects yyyyMMddHHmmss with Z appended to the mask.
					if (a.EndsWith("Z", StringComparison.Ordinal))
					{
						typeSuffix = "Z";
						a = ByteUtil.Substring(a, 0, a.Length-1);
						typeLen--;
					}
					
					if      (typeLen == 10)
						return dt.ParseExactInto("yyyyMMddHH" + typeSuffix, a);
					else if (typeLen == 12) 
						return dt.ParseExactInto("yyyyMMddHHmm" + typeSuffix, a);
					else if (typeLen == 14) 
						return dt.ParseExactInto("yyyyMMddHHmmss" + typeSuffix, a);
					else if (typeLen == 16) 
						return dt.ParseExactInto("yyyyMMddHHmmss.f" + typeSuffix, a);
					else if (typeLen == 17) 
						return dt.ParseExactInto("yyyyMMddHHmmss.ff" + typeSuffix, a);
					else if (typeLen == 18) 
						return dt.ParseExactInto("yyyyMMddHHmmss.fff" + typeSuffix, a);
						
					else throw new CryptoException(202,
						"Invalid UTCTime '" + ts + "'");
				} 
				else 
				{
					// Each length here is the matching no-offset length plus the 5-character ±hhmm
					// suffix: 10+5, 12+5, 14+5, 16+5, 17+5 and 18+5.
					if      (typeLen == 15) 
						return dt.ParseExactInto("yyyyMMddHH-XXxx", a);
					else if (typeLen == 17) 
						return dt.ParseExactInto("yyyyMMddHHmm-XXxx", a);
					else if (typeLen == 19) 
						return dt.ParseExactInto("yyyyMMddHHmmss-XXxx", a);
					else if (typeLen == 21) 
						return dt.ParseExactInto("yyyyMMddHHmmss.f-XXxx", a);
					else if (typeLen == 22) 
						return dt.ParseExactInto("yyyyMMddHHmmss.ff-XXxx", a);
					else if (typeLen == 23) 
						return dt.ParseExactInto("yyyyMMddHHmmss.fff-XXxx", a);
					else throw new CryptoException(202,
						"Invalid UTCTime '" + ts + "'");
				}
			}
		}

		/// <summary>
		/// Returns a string that is the DateTime in ASN.1 format.
		/// To wit:
		///  UTCTime      = YY MM DD HH MM SS "Z"
		///  GeneralTime  = YYYY MM DD HH MM SS "Z"
		/// </summary>
		public string ToCompactUtc(bool want_utc) {
			// Both branches convert through ToUtc, which honors _zone. Z is not a .NET format
			// specifier, so it is output literally. The UTCTime branch drops the first two century
			// digits, leaving 12 digits plus Z.
			if (want_utc) {
				TimeStamp t = this.ToUtc();
				string v = t.FormatAs("yyyyMMddHHmmssZ");
				return ByteUtil.Substring(v, 2);
			} else {
				TimeStamp t = this.ToUtc();
				return t.FormatAs("yyyyMMddHHmmssZ");
			}
		}

		/// <summary> Returns the current time in US date-time format. </summary>
		public static string CurrentUsTimestamp() {
			return TimeStamp.FormatCurrent(TimeStamp.UsDateTimeFormat);
		}

		/// <summary> Returns current time in the specified time format. </summary>
		public static string FormatCurrent(string format) {
			// A new TimeStamp holds DateTime.Now, so the result is local wall-clock time.
			return new TimeStamp().FormatAs(format);
		}

		internal static DateTime ParseDateTime(string v) {
			// Always asks for the daylight-saving correction in ParseWithFormats.
			return TimeStamp.ParseDateWithZone(v, true);
		}

		internal static DateTime ParseDateWithZone(string v, bool z)  { 
			return TimeStamp.ParseWithFormats(v, TimeStamp.ParseFormats, z);
		}

		/// <summary>
		/// m holds the candidate masks. z enables the Windows daylight-saving correction. Every
		/// failure, including the rethrown first exception, lands in the outer catch and becomes
		/// CryptoException 202.
		/// </summary>
		internal static DateTime ParseWithFormats(string v, string[] m, bool z) {
			try {

				DateTime dt;
				try {
					dt = DateTime.ParseExact(v, m, TimeStamp._formatInfo, DateTimeStyles.AllowWhiteSpaces);
				}
				catch (System.Exception ex) {
					// Try and look for Non-en-US abbreviated time zone
					string [] nonUSTimeZones = new string[] {
						"ACDT",   "+10:30",
						"ACST",   "+09:30",
						"ADT",    "-03:00",
						"AEDT",   "+11:00",
						"AEST",   "+10:00",
						"AHDT",   "-09:00",
						"AHST",   "-10:00",
						"AST",    "-04:00",
						"AT",     "-02:00",
						"AWDT",   "+09:00",
						"AWST",   "+08:00",
						"BAT",    "+03:00",
						"BDST",   "+02:00",
						"BET",    "-11:00",
						"BST",    "-03:00",
						"BT",     "+03:00",
						"BZT2",   "-03:00",
						"CADT",   "+10:30",
						"CAST",   "+09:30",
						"CAT",    "-10:00",
						"CCT",    "+08:00",
						"CDT",    "-05:00",
						"CED",    "+02:00",
						"CET",    "+01:00",
						"CEST",   "+02:00",
						"CST",    "-06:00",
						"EAST",   "+10:00",
						"EDT",    "-04:00",
						"EED",    "+03:00",
						"EET",    "+02:00",
						"EEST",   "+03:00",
						"EST",    "-05:00",
						"FST",    "+02:00", 
						"FWT",    "+01:00",
						"GMT",    "+00:00",
						"GST",    "+10:00",
						"HDT",    "-09:00",
						"HST",    "-10:00",
						"IDLE",   "+12:00",
						"IDLW",   "-12:00",
						"IST",    "+05:30",
						"IT",     "+03:30",
						"JST",    "+09:00",
						"JT",     "+07:00",
						"MDT",    "-06:00",
						"MED",    "+02:00",
						"MET",    "+01:00",
						"MEST",   "+02:00",
						"MEWT",   "+01:00",
						"MST",    "-07:00",
						"MT",     "+08:00",
						"NDT",    "-02:30",
						"NFT",    "-03:30",
						"NT",     "-11:00",
						"NST",    "+06:30",
						"NZ",     "+11:00",
						"NZST",   "+12:00",
						"NZDT",   "+13:00",
						"NZT",    "+12:00",
						"PDT",    "-07:00",
						"PST",    "-08:00",
						"ROK",    "+09:00",
						"SAD",    "+10:00",
						"SAST",   "+09:00",
						"SAT",    "+09:00",
						"SDT",    "+10:00",
						"SST",    "+02:00",
						"SWT",    "+01:00",
						"USZ3",   "+04:00",
						"USZ4",   "+05:00",
						"USZ5",   "+06:00",
						"USZ6",   "+07:00",
						"UT",     "-00:00",
						"UTC",    "-00:00",
						"UZ10",   "+11:00",
						"WAT",    "-01:00",
						"WET",    "-00:00",
						"WST",    "+08:00",
						"YDT",    "-08:00",
						"YST",    "-09:00",
						"ZP4",    "+04:00",
						"ZP5",    "+05:00",
						"ZP6",    "+06:00",

						// Universal Timezone
						"Z",      "+00:00"
				};

					bool found=false;
					int at = 0;
					// The table holds name/offset pairs at even and odd indexes. The first name,
					// in table order, that ends the upper-cased text wins, so entry order decides
					// between names that end alike.
					for (at = 0;at < nonUSTimeZones.Length;at+=2) {
						// Is this time zone at the end of the date string?
						if (v.ToUpper().EndsWith(nonUSTimeZones[at], StringComparison.Ordinal)) {							
							found = true;
							break;
						}
					}

					if (found) {
						// For example, text ending in "PST" has those letters replaced by "-08:00"
						// and is parsed again, so that masks ending in zzz or z can match.
						v = v.Substring(0,v.Length - nonUSTimeZones[at].Length) + nonUSTimeZones[at+1];
						dt = DateTime.ParseExact(v, m, TimeStamp._formatInfo, DateTimeStyles.AllowWhiteSpaces);
					} else {
						throw ex;
					}
				}

				// Runs only on Windows, and only when the registry does not report daylight time
				// as disabled. When the parsed time and the current moment differ in
				// daylight-saving status, the value is shifted by one hour toward the current
				// status. Any exception here is discarded and dt stays unchanged.
				if (z && ConnectionDefaults.IsWindows()) {
					try {
						if (!RegistryReader.IsDaylightTimeDisabled())
						{
							// Correct the date
							TimeZone tz = System.TimeZone.CurrentTimeZone;
							if (tz.IsDaylightSavingTime(dt) && !tz.IsDaylightSavingTime(DateTime.Now))
								dt = dt.AddHours(-1.0);
							else if (!tz.IsDaylightSavingTime(dt) && tz.IsDaylightSavingTime(DateTime.Now))
								dt = dt.AddHours(1.0);
						}
					}
					catch {}
				}

				return dt;

			} catch (System.Exception) {
				// give up
			}

			// Couldn't parse
			throw new CryptoException(202, "Date string is in an unknown format.");
		}

		/// <summary>
		/// After formatting with en-US rules, each sign-two digits-colon-two digits group loses its
		/// colon, so "+05:30" becomes "+0530".
		/// </summary>
		internal static string FormatDate(DateTime time, string format) {
			try {
				string s = time.ToString(format, TimeStamp._formatInfo);
				return PatternMatcher.ReplaceAll(s, "([+-]\\d\\d):(\\d\\d)", "$1$2");
			}
			catch (System.Exception) {}
			throw new CryptoException(202, "Could not understand date format string.");
		}

		internal static string ToLocalTimeString(string text) {
			// Only the text from the first "(" through the first ")" is removed, and only when ")"
			// comes after "(". A bracketed note such as a zone name is dropped this way before
			// parsing.
			int lp = text.IndexOf('(');
			int rp = text.IndexOf(')');

			if (lp > -1 && rp > lp) {
				text = ByteUtil.Substring(text, 0, lp) + ByteUtil.Substring(text, rp + 1);
			}

			// Parsing uses the daylight correction. The result is then converted to local time and
			// written in US format.
			DateTime t = TimeStamp.ParseDateTime(text);
			t = t.ToLocalTime();
			return TimeStamp.FormatDate(t, TimeStamp.UsDateTimeFormat);
		}

		/// <summary> Returns the current DateTime in RFC0822 format. </summary>
		public static string CurrentRfcTimestamp() {
			return TimeStamp.FormatCurrent(TimeStamp.RfcDateFormat);
		}

		public static string FormatNowAs(string format) {
			return TimeStamp.FormatCurrent(format);
		}

		public static TimeStamp Create() {
			return new TimeStamp();
		}

		public static TimeStamp CreateUtc() {
			// A fresh instance has no _zone, so ToUtc uses ToUniversalTime on DateTime.Now.
			return TimeStamp.Create().ToUtc();
		}

		/// <summary>
		/// TimeOffset.Local was fixed once as DateTime.Now minus DateTime.UtcNow when its type was
		/// initialized, so it reflects the offset at that moment, not the offset at _value's date.
		/// </summary>
		private TimeOffset GetZone() {
			if (_zone == null) {
				if (_value.Kind == DateTimeKind.Utc)
					return TimeOffset.Utc;
				else
					return TimeOffset.Local;
			}
			else
				return _zone;
		}
		
		public TimeStamp() : this(DateTime.Now) {}

		public TimeStamp(DateTime t) {
			SetValue(t);
		}

		/// <summary>
		/// Clearing _zone keeps an offset from an earlier parse from being applied to the new
		/// value. ParseExactInto sets _zone only after this call for the same reason.
		/// </summary>
		private void SetValue(DateTime v) {
			_value = v;
			_zone = null;
		}
		/// <summary>
		/// A mask ending in zzz is rewritten to the marker -XXxx, which means the value's last 5
		/// characters are a ±hhmm offset. Those characters are cut off before ParseExact, which
		/// runs with the current culture.
		/// </summary>
		private TimeStamp ParseExactInto(string f, string v) {
			string s = v;
			if (f.EndsWith("zzz", StringComparison.Ordinal))
				f = ByteUtil.Substring(f, 0, f.Length-3) + "-XXxx";

			string tzComp = "";
			bool isUTC = false;
			if (f.EndsWith("-XXxx", StringComparison.Ordinal)) {
				f = f.Substring(0, f.Length - 5); // snip time zone
				tzComp = v.Substring(v.Length - 5);
				v = v.Substring(0, v.Length - 5);
			}
			else if (f.EndsWith("Z", StringComparison.Ordinal)) {
				// A Z in the mask marks UTC even if the value has no Z, as when ParseUtcTime has
				// already stripped it.
				if (v.EndsWith("Z", StringComparison.Ordinal))
					v = v.Substring(0, v.Length - 1); // snip utc timezone
				f = f.Substring(0, f.Length - 1); // snip utc timezone
				isUTC = true; 
			}

			try {// parse argument 'v' using formatting 'f'
				SetValue(DateTime.ParseExact(v, f, null));
			}
			catch (System.Exception) {
				// The error message quotes the text as passed in, before any suffix was cut off.
				throw new CryptoException(202, "Failed to parse date string '" + s + "'");
			}

			if (isUTC)
				_zone = TimeOffset.Utc;
			else if (tzComp.Length > 0){

				try {
					// "+0530" gives 5*60+30 = 330 minutes, and "-0800" gives -480. If the suffix
					// is not numeric, the exception is swallowed and _zone stays null.
					int hr = int.Parse(tzComp.Substring(1, 2));
					int mn = int.Parse(tzComp.Substring(3, 2));
					bool pr = (tzComp[0] == '-');
					mn = hr * 60 + mn;
					if (pr)
						mn = -mn;

					_zone = TimeOffset.Create(tzComp, TimeSpan.FromMinutes(mn), tzComp, tzComp);
				}
				catch (System.Exception) {}
			}
			return this;
		}

		/// <summary>
		/// With a zzz or -XXxx mask, _value's own wall time is formatted unchanged and the offset
		/// from GetZone is appended. With a mask ending in Z, the value is converted through ToUtc
		/// first and the Z is written literally.
		/// </summary>
		private string FormatWithOffset(string format) {
			if (format.EndsWith("zzz", StringComparison.Ordinal))
				format = ByteUtil.Substring(format, 0, format.Length - 3) + "-XXxx";

			try {
				DateTime curTime = this.GetDateTime();
				string tzStr = "";

				if (format.EndsWith("-XXxx", StringComparison.Ordinal)) {
					format = ByteUtil.Substring(format, 0, format.Length - 5);
					
					int ms = (int) (GetZone().Offset.TotalMilliseconds);
					if (ms >= 0)
					{
						int hh = ms / (1000 * 60 * 60);
						int mm = ms % (1000 * 60 * 60) / 60000;

						tzStr = "+" 
							+ (hh < 10 ? "0" + hh : hh.ToString())
							+ (mm < 10 ? "0" + mm : mm.ToString());
					}
					else
					{
						// Example: an offset of -3:30 is -12600000 ms. Negated, it gives hh = 3
						// and mm = 12600000 % 3600000 / 60000 = 30, so the suffix is "-0330".
						ms = -ms;
						int hh = ms / (1000 * 60 * 60);
						int mm = ms % (1000 * 60 * 60) / 60000;

						tzStr = "-" 
							+ (hh < 10 ? "0" + hh : hh.ToString())
							+ (mm < 10 ? "0" + mm : mm.ToString());
					}
					
				} else if (format.EndsWith("Z", StringComparison.Ordinal)) {
						curTime = this.ToUtc().GetDateTime();
				}

				string dt = curTime.ToString(format, TimeStamp._formatInfo);

				dt = dt + tzStr;

				return dt;

			} catch(System.Exception) {
				throw new CryptoException(202, "Could not understand date format string.");
			}
		}

		/// <summary>
		/// Uses ParseDateTime, so the daylight correction applies. No zone is recorded.
		/// </summary>
		public TimeStamp(string v) : this(TimeStamp.ParseDateTime(v)) {}

		public TimeStamp(long v) {
			// v counts milliseconds from the Unix epoch in UTC. The result is stored as local
			// time, and _zone stays null.
			DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			dt = dt.AddMilliseconds(v);
			_value = dt.ToLocalTime();
		}

		public TimeStamp(string v, string f) {
			// The value and any zone both come from ParseExactInto. A parse failure escapes the
			// constructor as CryptoException 202.
			ParseExactInto(f, v);
		}

		/// <summary> Returns this date-time in US date-time format. </summary>
		public override string ToString() {
			return FormatAs(TimeStamp.UsDateTimeFormat);
		}

		/// <summary> Returns this date-time in the given format </summary>
		public string FormatAs(string format) {
			// _zone is ignored here; FormatOffset or ToUtc take it into account.
			return TimeStamp.FormatDate(GetDateTime(), format);
		}

		public string FormatOffset(string format) {
			return this.FormatWithOffset(format);
		}

		public DateTime GetDateTime() {
			return _value;
		}

		public long GetUtcUnixMillis() {
			DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			// ToUniversalTime uses the system zone, treating an Unspecified value as local, and
			// not _zone.
			return (long) ((this._value.ToUniversalTime() - dt).TotalMilliseconds);
		}

		public long GetLocalUnixMillis() {
			DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0);
			// No conversion is done: this is the wall-clock distance from an unzoned epoch.
			return (long) ((this._value - dt).TotalMilliseconds);
		}

		public string FormatUtc(string format) {
			return TimeStamp.FormatDate(_value.ToUniversalTime(), format);
		}

		/// <summary> Converts local to UTC time </summary>
		public TimeStamp ToUtc() {
			// The default constructor's Now value is overwritten right away. With an explicit zone
			// the offset is subtracted, so 12:00 at +0530 gives 06:30 marked UTC. Without one,
			// ToUniversalTime returns a Utc-kind value, which GetZone then reads as UTC.
			TimeStamp tmp = new TimeStamp();
			if (_zone == null) // no explicit zone
				tmp._value = this._value.ToUniversalTime();
			else {
				tmp._value = this._value.AddMinutes(-this._zone.Offset.TotalMinutes);
				tmp._zone = TimeOffset.Utc; // Set to UTC
			}
			return tmp;
		}

		/// <summary> Gets the local offset from UTC in hours. </summary>
		public int GetOffsetHours() {
			return TimeStamp.OffsetHoursOf(this.GetDateTime());
		}

		/// <summary> 
		/// Gets the time zone diff of this DateTime and UTC/GMT in ISO 8601:2000, Clause 4.3.3.4 format.
		/// </summary>
		public string GetOffsetString() {
			// Whole hours only, zero-padded, and the minutes are always 00: 5 gives "+05:00", -3
			// gives "-03:00", 0 gives "+00:00", and -11 gives "-11:00".
			int i = GetOffsetHours();
			string abs = i > 0 ? i.ToString() : (-i).ToString();
			if (i <= -10)
				return "-" + abs + ":00";
			else if (i < 0)
				return "-0" + abs + ":00";
			else if (i < 10)
				return "+0" + abs + ":00";
			else
				return "+" + abs + ":00";
		}

		public int GetDay() {
			return _value.Day;
		}
        
		public int GetDayOfWeek() {
			// Sunday is 0 and Saturday is 6.
			return (int) _value.DayOfWeek;
		}

		public int GetDayOfYear() {
			return _value.DayOfYear;
		}

		public int GetHour() {
			return _value.Hour;
		}

		public int GetClockHour() {
			return _value.Hour;
		}

		public int GetMillisecond() {
			return _value.Millisecond;
		}

		public int GetMinute() {
			return _value.Minute;
		}

		public int GetMonth() {
			return _value.Month;
		}

		public int GetSecond() {
			return _value.Second;
		}

		public int GetYear() {
			return _value.Year;
		}

		public TimeStamp AddDays(int v) {
			// The Add methods change this instance in place, keep _zone, and return this for
			// chaining.
			_value = _value.AddDays(v);
			return this;
		}

		public TimeStamp AddHours(int v) {
			_value = _value.AddHours(v);
			return this;
		}

		public TimeStamp AddMilliseconds(long v) {
			_value = _value.AddMilliseconds(v);
			return this;
		}

		public TimeStamp AddMinutes(int v) {
			_value = _value.AddMinutes(v);
			return this;
		}

		public TimeStamp AddMonths(int v) {
			_value = _value.AddMonths(v);
			return this;
		}

		public TimeStamp AddSeconds(int v) {
			_value = _value.AddSeconds(v);
			return this;
		}

		public TimeStamp AddYears(int v) {
			_value = _value.AddYears(v);
			return this;
		}
		
		public int CompareTo2(TimeStamp o) {
			// Compares raw ticks only; the zone and Kind of either value are not considered.
			return _value.CompareTo(o.GetDateTime());   
		}
	}
} // namespace
