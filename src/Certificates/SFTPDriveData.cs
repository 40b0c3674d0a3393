/*
 * Holds two helpers. TextList is a string list over FileSystem.ObjectList whose getters turn bad
 * indexes into empty strings or 0. WildcardMatcher is a glob matcher supporting *, ?, [set], [a-z]
 * ranges and backslash escapes, with optional case folding by invariant upper-casing. Matching
 * walks the text and pattern indexes together and recurses only at *, where it tries each
 * remaining suffix of the text.
 */
namespace Certificates {
	using System;
	using System.Text;

	internal class TextList {

		private FileSystem.ObjectList items = new FileSystem.ObjectList();

		/// <summary>
		/// Out-of-range indexes and null entries both read as the empty string, so GetLength gives
		/// 0 for them and GetInt gives 0.
		/// </summary>
		public string GetItem(int index) {
			if ((index < 0) || (index >= items.Count)) {
				return "";
			}
			if (items[index] == null) {
				return "";
			}
			return items[index].ToString();
		}

		/// <summary>
		/// Each Add, Insert and Remove method here returns 0 whatever the outcome.
		/// </summary>
		public int AddNumber(int value) {
			items.Add((value.ToString() ?? ""));
			return 0;
		}

		public int AddText(string text) {
			items.Add(text);
			return 0;
		}

		/// <summary>
		/// The length is clamped to the text, so "abc" with length 10 adds "abc".
		/// </summary>
		public int AddSubstring(string text, int length) {
			if (length > text.Length) {
				length = text.Length;
			}
			items.Add(StringUtil.Substring(text, 0, length));
			return 0;
		}

		/// <summary>
		/// Concatenates onto the last item in place, e.g. ["a","b"] plus "c" gives ["a","bc"]; the
		/// list must not be empty, since last would be -1.
		/// </summary>
		public int AppendToLast(string text) {
			int last = (items.Count - 1);
			string combined = (((string)(items[last]))) + text;
			items.SetElementAt(combined, last);
			return 0;
		}

		public int AddFormat(string format, params object[] args) {
			AddText(DnTokenizer.Format(format, args));
			return 0;
		}

		public int RemoveAt(int index) {
			items.RemoveAt(index);
			return 0;
		}

		public int InsertAt(int index, string text) {
			items.SetElementAt(text, index);
			return 0;
		}

		public int InsertFormatted(int index, DnTokenizer value) {
			return InsertAt(index, value.GetText());
		}

		public int InsertNumber(int index, int value) {
			items.SetElementAt((value.ToString() ?? ""), index);
			return 0;
		}

		public int GetCount() {
			return items.Count;
		}

		public void Clear() {
			items.RemoveAt(0);
		}

		/// <summary>
		/// Parses with Int32.Parse under the current culture; any failure, e.g. "" from a missing
		/// index or "12x", yields 0, which looks the same as a stored "0".
		/// </summary>
		public int GetInt(int index) {
			int result = 0;
			try {
				result = Int32.Parse(GetItem(index));
			} catch (Exception ) {
				return 0;
			}
			return result;
		}

		public int GetLength(int index) {
			return GetItem(index).Length;
		}

		public int RemoveLast() {
			if (GetCount() > 0) {
				return RemoveAt(GetCount() - 1);
			}
			return 0;
		}

		public int IndexOf(string text) {
			return items.IndexOf(text);
		}

		public int IndexOfFrom(string text, int startIndex) {
			return items.IndexOf(text, startIndex);
		}

		/// <summary>
		/// Unlike RemoveAt, an out-of-range index is ignored here.
		/// </summary>
		public int TryRemoveAt(int index) {
			if ((index >= 0) && (index < items.Count)) {
				items.RemoveAt(index);
			}
			return 0;
		}

		public string[] ToArray() {
			return (string[])items.ToArray(typeof(string));
		}

		/// <summary>
		/// Joins items with commas and no spaces inside brackets, e.g. ["a","b"] gives "[a,b]" and
		/// an empty list gives "[]"; unlike GetItem it calls ToString directly on each item.
		/// </summary>
		public string ToBracketedString() {
			StringBuilder builder = new StringBuilder("[");
			if (items.Count > 0) {
				builder.Append(items[0].ToString());
				for (int i = 1; i < items.Count; i++) {
					builder.Append(",");
					builder.Append(items[i].ToString());
				}
			}
			builder.Append("]");
			return builder.ToString();
		}
	}

	internal class WildcardMatcher {

		public static bool IsMatch(string text, string pattern) {
			return MatchFrom(text.ToCharArray(), 0, pattern.ToCharArray(), 0);
		}

		public static bool IsMatchIgnoreCase(string text, string pattern, bool ignoreCase) {
			return MatchFromCore(text.ToCharArray(), 0, pattern.ToCharArray(), 0, ignoreCase);
		}

		public static bool IsMatchChars(char[] text, char[] pattern) {
			return MatchFrom(text, 0, pattern, 0);
		}

		public static bool MatchFrom(char[] text, int textIndex, char[] pattern, int patternIndex) {
			return MatchFromCore(text, textIndex, pattern, patternIndex, false);
		}

		/// <summary>
		/// Sets and ranges go through this so they fold case the same way as plain characters.
		/// </summary>
		private static char FoldCase(char value, bool ignoreCase) {
			return ignoreCase ? char.ToUpper(value, System.Globalization.CultureInfo.InvariantCulture) : value;
		}

		/// <summary>
		/// Returns true when the pattern from patternIndex matches all of the text from textIndex;
		/// literal steps loop in place.
		/// </summary>
		public static bool MatchFromCore(char[] text, int textIndex, char[] pattern, int patternIndex, bool ignoreCase) {
			while (true) {
				// Pattern exhausted: it is a match only if the text is exhausted too.
				if (pattern.Length == patternIndex) {
					if (text.Length != textIndex) {
						return false;
					} else {
						return true;
					}
				} else if ((text.Length == textIndex) && (pattern[patternIndex] != '*')) {
					// The text is used up but the pattern still needs a character; only * can
					// match nothing.
					return false;
				} else if (pattern[patternIndex] == '*') {
					// A trailing * matches any remainder at once; otherwise the rest of the
					// pattern is tried at each text position up to the end, e.g. "a*c" against
					// "abbc" tries "bbc", then "bc", then "c", which matches.
					patternIndex++;
					if (pattern.Length == patternIndex) {
						return true;
					}
					while (true) {
						if (MatchFromCore(text, textIndex, pattern, patternIndex, ignoreCase)) {
							return true;
						} else if (text.Length == textIndex) {
							return false;
						}
						textIndex++;
					}
				} else if (pattern[patternIndex] == '?') {
					// ? consumes exactly one text character; the check above guarantees one
					// exists.
					patternIndex++;
					textIndex++;
				} else if (pattern[patternIndex] == '[') {
					// Scans set members until one matches the current text character; reaching ]
					// or the pattern end without a match fails.
					patternIndex++;
					while (true) {
						if ((pattern.Length == patternIndex) || (pattern[patternIndex] == ']')) {
							return false;
						}
						bool matched = false;
						if (FoldCase(pattern[patternIndex], ignoreCase) == FoldCase(text[textIndex], ignoreCase)) {
							matched = true;
						} else if ((pattern.Length > (patternIndex + 1)) && (pattern[patternIndex + 1] == '-')) {
							if (pattern.Length <= (patternIndex + 2)) {
								return false;
							}
							char rangeEnd = FoldCase(pattern[patternIndex + 2], ignoreCase);
							char rangeStart = FoldCase(pattern[patternIndex], ignoreCase);
							char textValue = FoldCase(text[textIndex], ignoreCase);
							// A range matches in either order, so [a-e] and [e-a] both accept c.
							if (((rangeStart <= textValue) && (rangeEnd >= textValue)) || ((rangeStart >= textValue) && (rangeEnd <= textValue))) {
								matched = true;
							} else {
								// Skips the '-' to the range end; the increment below then moves
								// past it to the next member.
								patternIndex += 2;
							}
						}
						if (matched) {
							// After a match, skip to the closing ]; if there is none, stop on the
							// last pattern character so the increment below lands exactly at the
							// pattern end.
							while ((pattern.Length == patternIndex) || (pattern[patternIndex] != ']')) {
								if (pattern.Length == patternIndex) {
									patternIndex--;
									break;
								}
								patternIndex++;
							}
							break;
						}
						patternIndex++;
					}
					patternIndex++;
					textIndex++;
				} else {
					// A backslash makes the next pattern character literal, so \* matches only *;
					// a trailing backslash fails the match.
					if (pattern[patternIndex] == '\\') {
						patternIndex++;
						if (pattern.Length == patternIndex) {
							return false;
						}
					}
					char patternChar = pattern[patternIndex];
					char textChar = text[textIndex];
					if (ignoreCase) {
						patternChar = char.ToUpper(patternChar, System.Globalization.CultureInfo.InvariantCulture);
						textChar = char.ToUpper(textChar, System.Globalization.CultureInfo.InvariantCulture);
					}
					if (patternChar != textChar) {
						return false;
					}
					patternIndex++;
					textIndex++;
				}
			}
		}
	}
}
