/*
 * Carries an integer error code alongside the message. Static helpers pull a message or code out
 * of any exception: a CryptoException gives its own code, a SocketException its socket error code,
 * and anything else ErrorSystem (700).
 */
using System;
using System.Net.Sockets;

namespace Sftp {
	internal class CryptoException : Exception {
		public const int ErrorInvalid = -1;
		public const int ErrorSuccess = 0;
		public const int ErrorInternal = 699;
		public const int ErrorSystem = 700;

		private int code;

		public static string GetMessage(Exception e) {
			if (e is TypeInitializationException) {// presumably a static constructor within the component had a failure
				return e.Message + "\r\n" + e.InnerException.Message;
			}
			else {
				return e.Message;
			}
		}

		public static string GetTrimmedMessage(Exception e, bool trim) {
			string msg = GetMessage(e);
			if (msg != null) {
				// Strips space, tab, CR and LF from both ends. For example, " Bad key\r\n" becomes
				// "Bad key", and a message made only of whitespace becomes empty.
				if (trim) {
					// trim leading and trailing spaces
					int left = 0, right = msg.Length-1;
					while (left <= right && (msg[left] == ' ' || msg[left] == '\t' || msg[left] == '\r' || msg[left] == '\n')) left++;
					while (left <= right && (msg[right] == ' ' || msg[right] == '\t' || msg[right] == '\r' || msg[right] == '\n')) right--;
					if (left > right) msg = "";
					else msg = msg.Substring(left, right+1-left);
				}
			}
			return msg;
		}

		/// <summary>
		/// Falls back to alt for both a null and an empty message.
		/// </summary>
		public static string GetMessageOrDefault(Exception e, string alt) {
			string msg = GetMessage(e);
			return (msg == null || msg.Length == 0) ? alt : msg;
		}

		public static int GetErrorCode(Exception e) {
			return GetCodeOf(e);
		}

		private static int GetCodeOf(Exception e) {
			if (e is CryptoException) {
				return ((CryptoException)e).GetCode();
			}
			else if (e is SocketException) {
				return (((SocketException)e).ErrorCode);
			}
			return ErrorSystem;
		}

		private static string GetDescription(Exception e) {
			if (e is CryptoException) {
				return ((CryptoException)e).GetMessageText();
			}
			return "System error: " + CryptoException.GetMessage(e);
		}

		public CryptoException(Exception e, int code, string descr) : 
			base(descr, e) {
			
			this.code = code;
		}

		public CryptoException(int code, string descr) : this(null, code, descr) {}

		/// <summary>
		/// Without a code, the exception takes 0 (ErrorSuccess). The Exception overloads instead
		/// copy the code from the wrapped exception, and the single-argument one copies its
		/// description too, prefixing non-crypto causes with "System error: ".
		/// </summary>
		public CryptoException(string descr) : this(0, descr) {}

		public CryptoException(Exception e, string descr) : this(e, GetCodeOf(e), descr) {}

		public CryptoException(Exception e) : this(e, GetDescription(e)) {}


		public virtual int GetCode() {
			return code;
		}

		public virtual string GetMessageText() {
			return this.Message;
		}

	}
				
}
