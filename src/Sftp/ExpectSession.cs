/*
 * Holds per-session state for an expect-style connection. It tracks which thread owns event
 * handling, runs two timeout clocks and reads or sets options by name. It waits in short slices,
 * can pump UI messages while waiting, and records traffic as expect-script text to a file and/or
 * an in-memory buffer. Most mutations lock the shared syncObject and call PulseAll, so waiters in
 * WaitAndPump wake and rethrow any pending error. ResetSession starts the clocks before waiting,
 * and OpenRecordFiles must run before SendBytes records anything.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.IO;
namespace Sftp
{
	internal class ExpectSession : ConnectionDefaults
	{
		/// <summary>
		/// Role values for SendBytesSegment: 0 is recorded as an expect line and 1 as a send line;
		/// any other value records nothing.
		/// </summary>
		internal const int ClientRole = 0;
		internal const int ServerRole = 1;
		internal const int InfoRole = 2;
		internal const int StateIdle = 0;
		internal const int StateRunning = 1;
		internal const int StateWaiting = 2;
		internal const int StateStopped = 3;
		protected internal CounterFlag Transcript;
		/// <summary>
		/// Timeout length, in seconds or milliseconds according to TimeoutMultiplier.
		/// </summary>
		protected internal int TimeoutCount;
		/// <summary>
		/// Millisecond start of the overall timeout window; 0 means no overall timeout is running.
		/// </summary>
		protected internal long LastExpectTicks;
		protected internal bool AbsoluteTimeoutEnabled;
		protected internal int ExpectTimeout;
		/// <summary>
		/// Millisecond start of the ExpectTimeout window; 0 when ExpectTimeout is 0.
		/// </summary>
		protected internal long MatchStartTicks;
		protected internal Thread MasterThread;
		protected internal bool SynchronizeEvents;
		private static bool DefaultGuiAvailable = true;
		private bool guiAvailable;
		private Runtime2.LocalFileWriter recordWriter;
		protected internal ByteBuffer StringRecorder;
		/// <summary>
		/// Stack of earlier master threads, pushed by SwitchThread and popped by
		/// RestorePreviousThread.
		/// </summary>
		private Runtime2.ObjectList threadStack = new Runtime2.ObjectList();
		protected internal bool UseDaemonThreads = true;
		/// <summary>
		/// 1000 makes TimeoutCount count seconds and 1 makes it count milliseconds, as toggled by
		/// the TimeoutInMilliseconds option.
		/// </summary>
		protected internal int TimeoutMultiplier = 1000;
		private bool useMasterThread = true;
		private bool useCustomAwtQueue = true;
		private string recordFile = "";
		private string threadCulture = "";
		private string threadUICulture = "";
		private int logLevel = 1;


		protected internal void SetUseMasterThread(bool value)
		{
			useMasterThread = value;
		}


		protected internal bool GetUseMasterThread()
		{
			return useMasterThread;
		}


		/// <summary>
		/// Pushes the old master thread, even a null one, before replacing it. Switching to the
		/// current master pushes nothing, so repeated attaches by one thread do not grow the stack.
		/// </summary>
		internal void SwitchThread(Thread thread)
		{
			if (MasterThread != thread)
			{
				threadStack.Add(MasterThread);
				MasterThread = thread;
			}
		}


		protected internal void SetSynchronizeEvents(bool value)
		{
			SynchronizeEvents = value;
		}


		protected internal bool GetSynchronizeEvents()
		{
			return SynchronizeEvents;
		}


		public virtual int GetLogLevel()
		{
			return logLevel;
		}


		public virtual void SetLogLevel(int value)
		{
			logLevel = value;
		}

		/// <summary>
		/// GUI use starts enabled only when the constructing thread has a SynchronizationContext.
		/// If that check throws, the static default is used instead, and a CryptoException from
		/// either call is swallowed.
		/// </summary>
		internal ExpectSession(object syncRoot) : base(syncRoot)
		{
			try
			{
				try
				{
					SetGuiAvailable(SynchronizationContext.Current != null);
					return;
				}
				catch (Exception)
				{
				}

				SetGuiAvailable(DefaultGuiAvailable);
			}
			catch (CryptoException)
			{
			}
		}


		internal void AttachCurrentThread()
		{
			if (useMasterThread)
			{
				SwitchThread(DictionaryHelper.CurrentThread());
			}
		}


		internal Thread GetMasterThread()
		{
			return MasterThread;
		}

		/// <summary>
		/// Restores the thread saved by the latest SwitchThread; with an empty stack the master
		/// thread becomes null.
		/// </summary>
		internal virtual void RestorePreviousThread()
		{
			if (threadStack.Count > 0)
			{
				MasterThread = (Thread) threadStack[threadStack.Count - 1];
				threadStack.RemoveAt(threadStack.Count - 1);
			}
			else
			{
				MasterThread = null;
			}
		}


		public string GetThreadCulture()
		{
			return threadCulture;
		}


		public void SetThreadCulture(string value)
		{
			threadCulture = value;
		}


		public string GetThreadUICulture()
		{
			return threadUICulture;
		}


		public void SetThreadUICulture(string value)
		{
			threadUICulture = value;
		}


		/// <summary>
		/// A bare option name returns the current value as text, with booleans rendered as "True"
		/// or "False". A name with a value sets it and returns an empty string. Names not matched
		/// here go to the base class.
		/// </summary>
		protected internal override string GetOrSetOption(ConfigAccessor option)
		{
		    if (option.NameEquals("AbsoluteTimeout"))
		    {
                if (option.IsBareName())
                {
                    return "" + GetAbsoluteTimeout();
                }
                SetAbsoluteTimeout(option.GetBoolValue());
                return "";
		    }
		    if (option.NameEquals("UseMasterThread"))
		    {
                if (option.IsBareName())
                {
                    return "" + GetUseMasterThread();
                }
                SetUseMasterThread(option.GetBoolValue());
                return "";
		    }
		    if (option.NameEquals("SynchronizeEvents"))
		    {
                if (option.IsBareName())
                {
                    return "" + GetSynchronizeEvents();
                }
                SetSynchronizeEvents(option.GetBoolValue());
                return "";
		    }
		    if (option.NameEquals("TimeoutInMilliseconds"))
		    {
                if (option.IsBareName())
                {
                    // Reports True only when the multiplier is 1, meaning milliseconds.
                    return "" + (TimeoutMultiplier == 1);
                }
                TimeoutMultiplier = option.GetBoolValue() ? 1 : 1000;
                return "";
		    }
		    if (option.NameEquals("GuiAvailable"))
		    {
                if (option.IsBareName())
                {
                    return "" + IsGuiAvailable();
                }
                SetGuiAvailable(option.GetBoolValue());
                return "";
		    }
		    if (option.NameEquals("RecordToFile"))
		    {
                if (option.IsBareName())
                {
                    return GetRecordFile();
                }
                SetRecordFile(option.GetRawValue());
                return "";
		    }
		    if (option.NameEquals("RecordToString"))
		    {
                if (option.IsBareName())
                {
                    return StringRecorder != null ? ByteUtil.DecodeText(StringRecorder.ToArray()) : "";
                }
                else
                {
                    // Only the value "on", in any letter case, starts a new empty buffer. Any
                    // other value drops the buffer and its recorded text.
                    StringRecorder = ByteUtil.EqualsIgnoreCase(option.GetValue(), "on") ? new ByteBuffer() : null;
                    return "";
                }
		    }
		    if (option.NameEquals("UseCustomAWTEventQueue"))
		    {
                if (option.IsBareName())
                {
                    return "" + GetUseCustomAwtQueue();
                }
                SetUseCustomAwtQueue(option.GetBoolValue());
                return "";
		    }
		    if (option.NameEquals("ThreadCulture"))
		    {
                if (option.IsBareName())
                {
                    return GetThreadCulture();
                }
                SetThreadCulture(option.GetRawValue());
                return "";
		    }
		    if (option.NameEquals("ThreadUICulture"))
		    {
                if (option.IsBareName())
                {
                    return GetThreadUICulture();
                }
                SetThreadUICulture(option.GetRawValue());
                return "";
		    }
		    if (option.NameEquals("UseDaemonThreads"))
		    {
                if (option.IsBareName())
                {
                    return "" + UseDaemonThreads;
                }
                UseDaemonThreads = option.GetBoolValue();
                return "";
		    }
		    if (option.NameEquals("LogLevel"))
		    {
                if (option.IsBareName())
                {
                    return "" + GetLogLevel();
                }
                SetLogLevel(option.GetIntValue());
                return "";
		    }

		    return base.GetOrSetOption(option);
		}


		public virtual void SetAbsoluteTimeout(bool value)
		{
			AbsoluteTimeoutEnabled = value;
		}


		public virtual bool GetAbsoluteTimeout()
		{
			return AbsoluteTimeoutEnabled;
		}


		public void SetRecordFile(string value)
		{
			recordFile = value;
		}


		public string GetRecordFile()
		{
			return recordFile;
		}


		public virtual void SetTimeoutCount(int value)
		{
			lock (syncObject)
			{
				// Capped so that the count times a multiplier of 1000 stays within int range:
				// 2147483 × 1000 = 2,147,483,000.
				if (value > 2147483)
				{
					value = 2147483;
				}
				TimeoutCount = value;
				// Wakes waiters so they recompute their remaining time with the new count.
				DictionaryHelper.PulseAll(syncObject);
			}
		}


		public virtual int GetTimeoutCount()
		{
			return TimeoutCount;
		}


		public void SetExpectTimeout(int value)
		{
			ExpectTimeout = value;
			// Restarts the match clock so the new timeout counts from now.
			StartMatchClock();
			OnTimeoutChanged(value);
		}


		protected internal virtual void OnTimeoutChanged(int timeout)
		{
		}


		public int GetExpectTimeout()
		{
			return ExpectTimeout;
		}


		public bool GetUseCustomAwtQueue()
		{
			return useCustomAwtQueue;
		}


		public void SetUseCustomAwtQueue(bool value)
		{
			useCustomAwtQueue = value;
		}


		internal virtual void ResetSession()
		{
			lock (syncObject)
			{
				if (SynchronizeEvents)
				{
					AttachCurrentThread();
				}
				StartTimeoutClock();
				pendingError = null;
			}
		}


		/// <summary>
		/// Restarts both clocks. A TimeoutCount of 0 leaves LastExpectTicks at 0, which makes
		/// WaitForTimeout wait a fixed 100 ms.
		/// </summary>
		internal virtual void StartTimeoutClock()
		{
			StartMatchClock();
			LastExpectTicks = TimeoutCount == 0 ? 0L : Runtime2.BufferOps.CurrentMillis();
		}


		internal virtual void StartMatchClock()
		{
			MatchStartTicks = ExpectTimeout == 0 ? 0L : Runtime2.BufferOps.CurrentMillis();
		}


		public virtual void Interrupt()
		{
			InterruptSession();
		}


		/// <summary>
		/// Shared by all instances, so the web-context lookup runs at most once per process.
		/// </summary>
		static bool httpContextChecked = false;

		static Object cachedHttpContext = null;




		/// <summary>
		/// Builds the assembly name from the running runtime's major.minor version; runtime 4.0
		/// gives Version=4.0.0.0. It then reads HttpContext.Current through reflection and returns
		/// null if the type or property cannot be found.
		/// </summary>
		private object GetHttpContext()
		{
			Version version = Environment.Version;
			string typeName = "System.Web.HttpContext, System.Web, Version=" + (version.Major + "." + version.Minor) + ".0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
			Type type = Type.GetType(typeName);
			if (type != null)
			{
				PropertyInfo property = type.GetProperty("Current");
				if (property != null)
				{
					return property.GetValue(null, null);
				}
			}
			return null;
		}


		/// <summary>
		/// The flag is set before the lookup, so a lookup that throws yields null and is not
		/// retried.
		/// </summary>
		private Object GetCachedHttpContext()
		{
			try
			{
				if (!httpContextChecked)
				{
					httpContextChecked = true;
					cachedHttpContext = GetHttpContext();
				}
				return cachedHttpContext;
			}
			catch (Exception)
			{
				return null;
			}
		}


		internal static string[] RoleNames = new string[]{"CLIENT", "SERVER", "INFO"};


		public override void OnInterruptChanged(bool disposing)
		{
			// Interrupts only when the flag is being set and isDisposed is false.
			if (disposing && !isDisposed)
			{
				InterruptSession();
			}
		}


		internal virtual void InterruptSession()
		{
			// The stored error is thrown by the next ThrowPendingErrors in WaitAndPump, and
			// PulseAll makes a waiting thread reach it at once.
			lock (syncObject)
			{
				SetLastError(new CryptoException(InterruptedError, "Interrupted."));
				DictionaryHelper.PulseAll(syncObject);
			}
		}


		public override void SetGuiAvailable(bool value)
		{
			lock (syncObject)
			{
			    // GUI pumping stays off whenever a web request context exists, whatever value is
			    // passed.
			    guiAvailable = value && GetCachedHttpContext() == null;
			}
		}


		public override bool IsGuiAvailable()
		{
			return guiAvailable;
		}


		/// <summary>
		/// Always restarts the match clock. The overall clock restarts only in relative mode with a
		/// timeout running, so activity pushes the deadline back. In absolute mode the deadline
		/// stays fixed from the last ResetSession.
		/// </summary>
		public virtual void RefreshTimeoutClock(int a)
		{
			StartMatchClock();
			if (!AbsoluteTimeoutEnabled && LastExpectTicks != 0L)
			{
                StartTimeoutClock();
            }
		}


		public virtual void WaitShort()
		{
			WaitAndPump(50);
		}


		public virtual void WaitForTimeout()
		{
			// Milliseconds left before the deadline. For example, start 10000, count 5, multiplier
			// 1000 and now 13000 give 2000. A passed deadline gives a negative value, which
			// WaitAndPump turns into timeout error 201.
			int millisecondsLeft = LastExpectTicks == 0L ? 100 : (int)((LastExpectTicks + (TimeoutCount * TimeoutMultiplier)) - Runtime2.BufferOps.CurrentMillis());
			WaitAndPump(millisecondsLeft);
		}


		/// <summary>
		/// Checks pending errors both before and after the wait. It blocks for at most 20 ms per
		/// call, so callers must loop, and a timeout of 0 only checks errors and pumps messages.
		/// </summary>
		internal virtual void WaitAndPump(int timeout)
		{
			lock (syncObject)
			{
				if (timeout < 0)
				{
					throw new CryptoException(201, "Timeout.");
				}
				ThrowPendingErrors();
				// WinForms messages are pumped while the lock is held, only when GUI use is
				// enabled and a message loop is running.
				if (guiAvailable && Application.MessageLoop)
				{
					Application.DoEvents();
				}
				if (timeout > 0)
				{
					DictionaryHelper.WaitWithTimeout(syncObject, timeout > 20 ? 20 : timeout);
				}
				ThrowPendingErrors();
			}
		}


		/// <summary>
		/// Closes any earlier writer first. An empty file name means no file is opened, and the
		/// string buffer is cleared so each recording starts empty.
		/// </summary>
		internal void OpenRecordFiles()
		{
			CloseRecordFile();
			if (recordFile.Length > 0)
			{
				try
				{
					recordWriter = new Runtime2.LocalFileWriter(recordFile, true, FileShare.ReadWrite);
				}
				catch (IOException)
				{
					throw new CryptoException(FileOpenErrorCode, "Error opening file specified by RecordToFile.");
				}
			}
			if (StringRecorder != null)
			{
				StringRecorder.Clear();
			}
		}


		/// <summary>
		/// Close errors are ignored, and the finally block always clears the writer.
		/// </summary>
		internal void CloseRecordFile()
		{
			if (recordWriter != null)
			{
				try
				{
					recordWriter.Close();
				}
				catch (IOException)
				{
				}
                finally
                {
                    recordWriter = null;
                }
			}
		}


		/// <summary>
		/// The same bytes go to the file writer and the string buffer, whichever of them exist.
		/// </summary>
		internal void WriteRecord(byte[] data)
		{
			if (recordWriter != null)
			{
				try
				{
					recordWriter.Write(data);
				}
				catch (IOException)
				{
					throw new CryptoException(FileWriteError, "Error writing recorded data to file.");
				}
			}
			if (StringRecorder != null)
			{
				StringRecorder.Write(data);
			}
		}


		internal void SendBytes(int role, byte[] data)
		{
			SendBytesSegment(role, data, 0, data.Length);
		}


		/// <summary>
		/// Records only when a sink exists and length is above 0. A partial segment is copied first
		/// so that escaping sees exactly those bytes. Data with any bare CR or LF is treated as
		/// binary, and text data is written as "send -nonewline".
		/// </summary>
		internal void SendBytesSegment(int role, byte[] data, int offset, int length)
		{
			if (!(recordWriter == null && StringRecorder == null))
			{
				if (length > 0)
				{
					if (offset != 0 || length != data.Length)
					{
						data = ByteUtil.CopyRange(data, offset, length);
					}
					bool binary = !HasOnlyCrLfNewlines(data);
					switch (role)
					{
					case 0:
						WriteRecord(ByteUtil.GetAsciiBytes("\r\nexpect -exact \""));
						WriteEscapedBytes(data, binary);
						WriteRecord(ByteUtil.GetAsciiBytes("\"\r\n"));
						break;
					case 1:
						WriteRecord(binary ? ByteUtil.GetAsciiBytes("\r\nsend -binary \"") : ByteUtil.GetAsciiBytes("\r\nsend -nonewline \""));
						WriteEscapedBytes(data, binary);
						WriteRecord(ByteUtil.GetAsciiBytes("\"\r\n"));
						break;
					}
				}
			}
		}


		/// <summary>
		/// Bytes below space or above 'z' become three-digit octal escapes; ESC (27) becomes \033,
		/// since 27 = 0·64 + 3·8 + 3. In text mode CR and LF are copied raw. Backslash, $, ", [ and
		/// ] get a leading backslash.
		/// </summary>
		internal void WriteEscapedBytes(byte[] data, bool binary)
		{
			byte[] single = new byte[1];
			for (int i = 0; i < data.Length; i++)
			{
				char c = (char) data[i];
				if (c < ' ' || c > 'z')
				{
					if (!binary && (c == '\r' || c == '\n'))
					{
						single[0] = data[i];
						WriteRecord(single);
						continue;
					}
					int code = data[i];
					WriteRecord(ByteUtil.GetAsciiBytes("\\" + ((code >> 6) & 7) + ((code >> 3) & 7) + (code & 7)));
				}
				else
				{
					if (c == '\\' || c == '$' || c == '"' || c == '{' || c == '}' || c == '[' || c == ']')
					{
						WriteRecord(ByteUtil.GetAsciiBytes("\\"));
					}
					single[0] = data[i];
					WriteRecord(single);
				}
			}
		}


		/// <summary>
		/// True when every CR is immediately followed by LF and no LF stands alone. For example,
		/// "a\r\nb" gives true, while "a\nb" and a trailing "\r" give false; empty data gives true.
		/// </summary>
		private bool HasOnlyCrLfNewlines(byte[] data)
		{
			for (int i = 0; i < data.Length; i++)
			{
				if (data[i] == 13)
				{
					if (i + 1 >= data.Length || data[i + 1] != 10)
					{
						return false;
					}
					i++;
				}
				else if (data[i] == 10)
				{
					return false;
				}
			}
			return true;
		}
	}
}
