/*
 * Lazily created singleton around a CommanderCore that gets this client and a shared lock object.
 * It is set up for loopback with port and timeout 0. Outgoing traffic uses two channels through
 * _wZC: channel 0 for formatted log lines, which are filtered by MaxLogLevel and split into
 * chunks, and channel 1 for raw messages. HandleCommanderEvent routes incoming events by channel
 * to the LogReceived or DataReceived subscribers under the same lock. Connect starts the core with
 * _N8C(true) and turns a port-in-use failure into a clearer message; Disconnect and Dispose call
 * _N8C(false) only while _qZB reports a connection.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Management;
using System.Diagnostics;

namespace App.Crypto.Support
{
	public class CommanderClient : CommanderBase, IDisposable
	{
		/// <summary>
		/// Channel ids passed as the first argument of _wZC and matched against commandID in
		/// HandleCommanderEvent.
		/// </summary>
		public const int ChannelData = (0);
		public const int ChannelMessage = (1);

		public static CommanderClient Instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = new CommanderClient();
				}

				return _instance;
			}
		}

		/// <summary>
		/// Set from requestGuid only when a channel-1 event reaches a registered data handler, just
		/// before that handler runs.
		/// </summary>
		public string LastResponse = "";

		private CommanderCore _core;

		/// <summary>
		/// Shared with the core; NotifyLog and HandleCommanderEvent both lock it, so log and data
		/// handlers are not run at the same time from those paths.
		/// </summary>
		private Object _syncRoot;

		/// <summary>
		/// Starts at 0, so WriteLog and NotifyLog drop every level above 0, including ERROR (1),
		/// until it is raised.
		/// </summary>
		private int _maxLogLevel;

		private LogMessageHandler _logHandler;

		private DataMessageHandler _dataHandler;

		public int ChannelIndex;

		private CommanderClient()
		{
			// Uses the same core setters as the Host, LocalHost, Port and Timeout properties,
			// giving defaults of loopback, port 0 and timeout 0.
			_syncRoot = new object();

			_core = new CommanderCore(this, _syncRoot);

			_core._EmC(System.Net.IPAddress.Loopback.ToString());

			_core._xvA(System.Net.IPAddress.Loopback.ToString());

			_core._acB(0);

			_core._0fc(0);

			_core._m8A("UTF-8");
		}

		//
		// access to component settings
		//

		public String Host
		{
			get { return _core._IRc(); }
			set { _core._EmC(value); }
		}

		public String LocalHost
		{
			get { return _core._MfC(); }
			set { _core._xvA(value); }
		}

		public int Port
		{
			get { return _core._T6A(); }
			set { _core._acB(value); }
		}

		public int Timeout
		{
			get { return _core._rPc(); }
			set { _core._0fc(value); }
		}

		public int MaxLogLevel
		{
			get { return _maxLogLevel; }
			set { _maxLogLevel = value; }
		}

		public bool IsConnected
		{
			get { return _core._qZB(); }
		}

		//
		// Start of processing.
		//
		public void Connect()
		{
			try
			{
				_core._N8C(true);
			}
			catch (Exception ex)
			{
				// On an address-in-use failure, reads ImagePath for three service-name suffixes
				// and strips the quotes and the trailing /service, so "\"C:\A\b.exe\" /service"
				// becomes C:\A\b.exe. It then compares these paths with the executables of other
				// processes that share this process name. A match names that variant; otherwise
				// the port message is thrown.
				if (ex.Message.Contains("Only one usage of each socket address"))
				{
					// Show proper error msg to avoid confusion when user start another drive of starting broken drive.
					string key = @"SYSTEM\CurrentControlSet\Services\SFTP Drive";

					List<string> spaths = new List<string>();

					string[] suffix = new[] {" V2", " V3", " 2020"};

					for (int i = 0; i < suffix.Length; i++)
					{
						// An empty result, matching the "" default passed here, skips that suffix.
						string path = (string) FileSystemHelper._IYc(key + suffix[i], "ImagePath", "");

						if (path.Length > 0)
						{
							path = path.Substring(1, path.Length - ("\" /service".Length) - 1);

							spaths.Add(path);
						}
					}

					if (spaths.Count > 0)
					{
						Process[] processes = Process.GetProcesses();

						for (int i = 0; i < processes.Length; i++)
						{
							//if same process ID then no actual conflict so skip self
							if (processes[i].Id.Equals(Process.GetCurrentProcess().Id))
								continue;

							if (processes[i].ProcessName.Equals(Process.GetCurrentProcess().ProcessName))
							{
								int index = -1;

								string path = "";

								try
								{
									// MainModule can fail for processes the caller may not
									// inspect; the path then stays empty and the process is
									// skipped.
									path = Path.GetFullPath(processes[i].MainModule.FileName);
								}
								catch
								{
									//no-op access denied
								}

								if (path.Length > 0)
								{
									index = spaths.IndexOf(path);

									if (index != -1)
									{
										throw new Exception("The application could not be started. Please ensure that {SFTP Drive" + suffix[index] + "} is closed then try again.");
									}
								}
							}
						}
					}

					throw new Exception("The application could not be started because port " + Port + " is already in use by another process. Please ensure the port is open and then try launching the application again.");
				}

				throw ex;
			}
		}

		//
		// Shutdown operations.
		//
		public void Disconnect()
		{
			if (_core._qZB())
			{
				_core._N8C(false);
			}
		}

		public void WriteLog(int lvl, String data)
		{
			// Levels above _maxLogLevel are dropped. The 4000 test applies to the unformatted
			// text; longer entries are formatted first and sent in pieces. Each piece ends just
			// after the last '\n' at or before index 4000, so it holds up to 4001 characters. With
			// no newline in reach, the text is cut at exactly 4000. For example, 9000 characters
			// with a newline at 3500 send 3501 characters first, then continue with the remaining
			// 5499.
			if (lvl > _maxLogLevel)
			{
				return;
			}

			data = data.Trim();

			if (data.Length < 4000)
			{
				_core._wZC(ChannelData, lvl, FormatLogLine(lvl, data));
			}
			else
			{
				data = FormatLogLine(lvl, data);

				while (data.Length > 0)
				{
					if (data.Length <= 4000)
					{
						_core._wZC(ChannelData, lvl, data);

						data = "";
					}
					else
					{
						int pos = data.LastIndexOf('\n', 4000);

						if (pos < 0)
						{
							_core._wZC(ChannelData, lvl, data.Substring(0, 4000));

							data = data.Substring(4000);
						}
						else
						{
							_core._wZC(ChannelData, lvl, data.Substring(0, pos + 1));

							data = data.Substring(pos + 1);
						}
					}
				}
			}
		}

		public void SendMessage(String data)
		{
			// Sent on channel 1 at level 0 with no formatting, filtering or chunking.
			_core._wZC(ChannelMessage, 0, data);
		}

		public void NotifyLog(int lvl, String data)
		{
			// Delivers the entry to local log subscribers without sending it; the false flag sets
			// it apart from remote entries, which HandleCommanderEvent passes with true.
			lock (_syncRoot)
			{
				if (lvl > _maxLogLevel)
				{
					return;
				}

				if (_logHandler != null)
				{
					_logHandler(this, false, lvl, FormatLogLine(lvl, data));
				}
			}
		}

		public event LogMessageHandler LogReceived
		{
			add
			{
				// Lock-free subscribe: CompareExchange swaps in the combined delegate only if
				// _logHandler is unchanged since it was read, and otherwise the loop retries, so
				// concurrent add/remove calls are not lost.
				LogMessageHandler orig;

				do
				{
					orig = _logHandler;

					LogMessageHandler newval = (LogMessageHandler) System.Delegate.Combine (orig, value);

					if (orig == System.Threading.Interlocked.CompareExchange<LogMessageHandler>(ref _logHandler, newval, orig))
					{
						break;
					}
				} while (true);
			}
			remove
			{
				LogMessageHandler orig;

				do
				{
					orig = _logHandler;

					LogMessageHandler newval = (LogMessageHandler) System.Delegate.Remove (orig, value);

					if (orig == System.Threading.Interlocked.CompareExchange<LogMessageHandler>(ref _logHandler, newval, orig))
					{
						break;
					}
				} while (true);
			}
		}

		public event DataMessageHandler DataReceived
		{
			add
			{
				// Same retry-until-unchanged CompareExchange pattern as LogReceived, applied to
				// _dataHandler.
				DataMessageHandler orig;

				do
				{
					orig = _dataHandler;

					DataMessageHandler newval = (DataMessageHandler) System.Delegate.Combine (orig, value);

					if (orig == System.Threading.Interlocked.CompareExchange<DataMessageHandler>(ref _dataHandler, newval, orig))
					{
						break;
					}
				} while (true);
			}
			remove
			{
				DataMessageHandler orig;

				do
				{
					orig = _dataHandler;

					DataMessageHandler newval = (DataMessageHandler) System.Delegate.Remove (orig, value);

					if (orig == System.Threading.Interlocked.CompareExchange<DataMessageHandler>(ref _dataHandler, newval, orig))
					{
						break;
					}
				} while (true);
			}
		}

		/// <summary>
		/// Indexed by level: 1 is ERROR through 5 DEBUG; 0 and levels outside the array get no
		/// prefix.
		/// </summary>
		static string[] LevelPrefixes =
		{
			"",
			"[ERROR] ",
			"[WARN ] ",
			"[INFO ] ",
			"[VERB ] ",
			"[DEBUG] ",
		};

		public static String FormatLogLine(int lvl, String data)
		{
			// Builds "[MM/dd/yyyy HH:mm:ss] [TID=007] [ERROR] text" for thread 7 and level 1, with
			// a line break at the end; the thread id is padded to three digits.
			if (!data.Trim().EndsWith(Environment.NewLine))
			{
				data += Environment.NewLine;
			}

			string s1 = DateTime.Now.ToString("[MM/dd/yyyy HH:mm:ss]");

			string s2 = lvl >= 0 && lvl < LevelPrefixes.Length ? LevelPrefixes[lvl] : "";

			return string.Format("{0} [TID={3,3:000}] {1}{2}", s1, s2, data, Thread.CurrentThread.ManagedThreadId);
		}

		// Dispose pattern

		private static CommanderClient _instance = null;

		public void Dispose()
		{
			// Stops an open connection, then disposes and drops the core; a second call does
			// nothing.
			if (_core != null)
			{
				if (_core._qZB())
				{
					_core._N8C(false);
				}

				_core.Dispose();

				_core = null;
			}
		}

		public void ThrowCommanderError(int errorCode, string description)
		{
			// Always throws; errorCode is not used.
			throw new Exception("Error in commander:" + description);
		}

		public void HandleCommanderEvent(int commandID, string requestID, int statusCode, string statusDescription, string RequestURI, string sXMLContent, string htmlContent, bool bDone, byte[] bCertArray, string requestGuid, int requestDetailLevel)
		{
			lock (_syncRoot)
			{
				// Channel-0 events go to log subscribers as remote entries, with statusCode as the
				// level and no MaxLogLevel filter. Channel-1 events store requestGuid and
				// requestDetailLevel first, so a data handler can read LastResponse and
				// ChannelIndex. Other ids are ignored.
				if (commandID == ChannelData)
				{
					if (_logHandler != null)
					{
						_logHandler(this, true, statusCode, htmlContent);
					}
				}
				else if (commandID == ChannelMessage)
				{
					if (_dataHandler != null)
					{
						LastResponse = requestGuid;
						ChannelIndex = requestDetailLevel;
						_dataHandler(this, htmlContent);
					}
				}
			}
		}

		/// <summary>
		/// These status, progress, banner, file and notice callbacks do nothing.
		/// </summary>
		public void OnStatus(string connectionID, int code, int reply_code, string message)
		{
		}

		public void OnProgress(string connectionID, int code, int reply_code, string message)
		{
		}

		public void OnBanner(string connectionID, int code, string description)
		{
		}

		public void OnFileData(string connectionID, int code, byte[] cert_encoded, string cert_subject, string cert_issuer, string status, bool[] accept)
		{
		}

		public void OnFileDataSent(string connectionID, int code, byte[] cert_encoded, string cert_subject, string cert_issuer, string status, bool[] accept)
		{
		}

		public void OnNotice(string connectionID, int code, string description)
		{
		}
	}
}
