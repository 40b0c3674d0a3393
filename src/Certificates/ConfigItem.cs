/*
 * Turns one configuration setting string into a name, an optional bracketed argument and a value,
 * and converts that value to bool, int or long on request. The constructor does all the parsing,
 * and the getters only read the stored fields; GetArgumentInt is the one exception, because it
 * parses the argument on first use and keeps the result. A setting with no '=' is a bare name, and
 * the provider reads that as a query rather than an assignment.
 */
namespace Certificates;

using System;
using System.Globalization;


internal class ConfigItem {
	/// <summary>
	/// Set only when the setting contains no '='; the value then stays empty.
	/// </summary>
	private bool isBareName;

	// the actual name of the property 
	private string name = "";

	// the value that was provided, which may be empty
	private string value = "";

	// the index into the name brackets, or (-1) if not indexed
	private int index = -1;

	// the literal string inside the brackets
	private string argument = "";

	/// <summary>
	/// Keeps backslash sequences in quoted values as they are.
	/// </summary>
	public ConfigItem( string setting ) : this( setting, false ) {
	}

	public ConfigItem( string setting, bool unescape ) {
		// A null or empty setting leaves every field at its default: empty name, value and
		// argument, index -1, and not a bare name.
		if( setting == null || setting.Length == 0 ) {
			return;
		}
		// The split is at the first '=' only, so "a=b=c" gives name "a" and value "b=c".
		int pos = setting.IndexOf( "=", StringComparison.Ordinal );
		if( pos == -1 ) {
			isBareName = true;
			name = setting.Trim();
		}
		else {
			name = ByteArrayHelper.Substring( setting, 0, pos ).Trim();
			// When '=' is the last character, as in "a=", the value stays empty.
			if( pos < setting.Length - 1 ) {
				value = ByteArrayHelper.SubstringFrom( setting, pos + 1 ).Trim();
			}

			// The value is already trimmed here, so spaces inside the quotes survive: "k= \" x \"
			// " gives " x ". The closing quote is dropped only if present, and an unmatched
			// opening quote is still removed.
			if( value.StartsWith( "\"", StringComparison.Ordinal ) ) {
				int length = value.Length;

				if( value[length - 1] == '\"' ) {
					length--;
				}

				// The helper's third argument is an end position, not a count, which matches how
				// pos, close and length are passed elsewhere in this file.
				value = ByteArrayHelper.Substring( value, 1, length );

				if( unescape ) {
					var builder = new Asn1Io.TextBuilder();
					int i;

					for( i = 0; i < value.Length; i++ ) {
						// A backslash before r, n or t becomes that control character, and before
						// any other character it yields that character, so "\\" gives one
						// backslash. A trailing lone backslash is copied as it is.
						if( value[i] == '\\' && i + 1 < value.Length ) {
							i++;

							if( value[i] == 'r' ) {
								builder.Append( '\r' );
							}
							else if( value[i] == 'n' ) {
								builder.Append( '\n' );
							}
							else if( value[i] == 't' ) {
								builder.Append( '\t' );
							}
							else {
								builder.Append( value[i] );
							}
						}
						else {
							builder.Append( value[i] );
						}
					}

					value = builder.GetText();
				}
			}
		}

		// The brackets are searched for in the name only, after the '=' split. "key[ 2 ]=v" gives
		// name "key" and argument "2", and "a[1]b" gives name "ab".
		pos = name.IndexOf ( "[", StringComparison.Ordinal );

		if( pos != -1 ) {
			int close = name.IndexOf ( "]", pos, StringComparison.Ordinal );

			// Without a closing bracket, everything after '[' becomes the argument and the name
			// keeps only the text before '['.
			if( close < 0 ) {
				close = name.Length;
			}

			if( close != pos ) {
				argument = ByteArrayHelper.Substring( name, pos + 1, close ).Trim();
			}

			name = ByteArrayHelper.Substring(name, 0, pos) + (close == name.Length ? "" : ByteArrayHelper.SubstringFrom(name, close + 1));
		}
	}

	public int GetArgumentInt() {
		// index starts at -1, so the first call parses the argument and later calls reuse the
		// stored value. If parsing fails, for example on an empty argument, the method returns -1
		// and tries again on the next call.
		if( index < 0 ) {
			try {
				index = int.Parse( argument );
			}
			catch( Exception ) {
			}
		}
		return index;
	}

	public string GetArgument() {
		return argument;
	}

	public bool IsBareName() {
		return isBareName;
	}

	public bool NameEquals( string other ) {
		return ByteArrayHelper.EqualsIgnoreCase( name, other );
	}

	public string GetName() {
		return name;
	}

	public string GetValue() {
		return value;
	}

	public string GetRawValue() {
		return value;
	}

	public bool GetBoolValue() {
		string text = value.ToLower( CultureInfo.InvariantCulture ).Trim();
		// Matching ignores case and surrounding spaces, so "YES" and " True " are true. Any other
		// word throws with the invalid-argument code.
		if( text.Equals( "1" ) || text.Equals( "yes" ) || text.Equals( "true" ) ) {
			return true;
		}
		if( text.Equals( "0" ) || text.Equals( "no" ) || text.Equals( "false" ) ) {
			return false;
		}
		throw new CngException( ConfigurableProvider.ErrorInvalidArgument, "Error parsing boolean value \"" + name + "\": [" + value + "]" );
	}

	public int GetIntValue() {
		string text = value.ToLower( CultureInfo.InvariantCulture ).Trim();
		// The same words accepted by GetBoolValue map to 1 and 0 before any numeric parsing, so
		// "no" gives 0.
		if( text.Equals( "1" ) || text.Equals( "yes" ) || text.Equals( "true" ) ) {
			return 1;
		}
		if( text.Equals( "0" ) || text.Equals( "no" ) || text.Equals( "false" ) ) {
			return 0;
		}
		try {
			// The text is lower-cased first, so both "0x1F" and "0X1F" go through the hex helper.
			// Parse failures of any kind fall through to the invalid-argument exception below.
			if( text.StartsWith( "0x", StringComparison.Ordinal ) ) {
				return (int)ByteArrayHelper.ParseHex(ByteArrayHelper.SubstringFrom(text, 2));
			}
			return int.Parse( text );
		}
		catch( Exception ) {
		}
		throw new CngException( ConfigurableProvider.ErrorInvalidArgument, "Error parsing integer value \"" + name + "\": [" + value + "]" );
	}

	public long GetLongValue() {
		string text = value.ToLower(CultureInfo.InvariantCulture ).Trim();
		try {
			// Unlike GetIntValue, yes/no/true/false are not accepted here; only decimal or
			// 0x-prefixed hex text parses.
			if( text.StartsWith( "0x", StringComparison.Ordinal ) ) {
				return ByteArrayHelper.ParseHexLong(ByteArrayHelper.SubstringFrom(text, 2));
			}
			return long.Parse( text );
		}
		catch( Exception ) {
		}
		throw new CngException( ConfigurableProvider.ErrorInvalidArgument, "Error parsing long value \"" + name + "\": [" + value + "]" );
	}
}
