using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Sftp;

namespace Sftp
{
  /// <summary>
  /// SFTP Drive Commander class -- operates the SFTP Drive commander connection and its log
  /// </summary>
  public partial class CommanderClient : CommanderBase, IDisposable
  {
    #region Class Implementation

    public const int LogEventCode = 0;
    public const int DataEventCode = 1;

    private CommanderConnection _connection;
    private object _syncRoot;
    private int _logLevel;

    /// <summary>
    /// Raised when a message is logged
    /// </summary>
    public event StatusUpdateHandler LogMessage;

    /// <summary>
    /// Raised when data is received from the commander
    /// </summary>
    public event Certificates.CommandReceivedHandler DataReceived;

    public int SessionId;

    // The singleton instance
    private static CommanderClient _instance = null;

    /// <summary>
    /// singleton instance
    /// </summary>
    public static CommanderClient Instance
    {
      get
      {
        if (_instance == null)
        {
          // The instance is created on first access and lives until Dispose. The constructor's
          // defaults apply until the properties are changed.
          _instance = new CommanderClient();
        }
        return _instance;
      }
    }

    public string LastText = "";

    /// <summary>
    /// Private default constructor
    /// </summary>
    private CommanderClient()
    {
      _syncRoot = new Object();
      // The connection gets the same lock object that RaiseLogMessage and HandleEvent take, so its
      // callbacks and this class serialize on one lock.
      _connection = new CommanderConnection(this, _syncRoot);

      _connection.SetListenerHost(IPAddress.Loopback.ToString()); // default listener is localhost
      _connection.SetOutgoingHost(IPAddress.Loopback.ToString()); // default outgoing NIC
      _connection.SetPort(0); // Default port
      _connection.SetTimeout(0); // No delay between connections
      _connection.SetCodePage("UTF-8"); // Default code page
    }

    /// <summary>
    /// SFTPDriveCommanderLib listener IP
    /// </summary>
    public string Host
    {
      get
      {
        return _connection.GetListenerHost();
      }
      set
      {
        _connection.SetListenerHost(value);
      }
    }

    /// <summary>
    /// Outgoing IP to use when making SFTP connections
    /// </summary>
    public string HostAddress
    {
      get
      {
        return _connection.GetOutgoingHost();
      }
      set
      {
        _connection.SetOutgoingHost(value);
      }
    }

    /// <summary>
    /// Listener port
    /// </summary>
    public int Port
    {
      get
      {
        return _connection.GetPort();
      }
      set
      {
        _connection.SetPort(value);
      }
    }

    /// <summary>
    /// Delay in ms to add to new SFTP connection -- only valid if authentication fails or 
    /// the user cancels the password prompt
    /// </summary>
    public int Timeout
    {
      get
      {
        return _connection.GetTimeout();
      }
      set
      {
        _connection.SetTimeout(value);
      }
    }

    /// <summary>
    /// Log verbosity level
    /// </summary>
    public int LogLevel
    {
      get
      {
        return _logLevel;
      }
      set
      {
        _logLevel = value;
      }
    }

    /// <summary>
    /// Returns true if SFTPDriveCommanderLib is connected to a remote system
    /// </summary>
    public bool IsConnected
    {
      get
      {
        return _connection.GetConnected();
      }
    }

    /// <summary>
    /// Starts SFTPDriveCommanderLib
    /// </summary>
    public void Start()
    {
      try
      {
        _connection.SetConnected(true);
      }
      catch (Exception e)
      {
        // Check for "Only one usage of each socket address (protocol/network address/port) is normally permitted"
        if (e.Message.Contains("Only one usage of each socket address"))
        {
          // check for V1 install -- can't coexist with newer versions
          string parameter = ("SYSTEM\\CurrentControlSet\\Services\\SFTP Drive");

          // look to see all current versions are running
          List<string> images = new List<string>();
          List<string> imageVersions = new List<string>();
          // Each suffix is appended to the service key name, and each one that has an ImagePath
          // becomes a candidate image.
          string[] versions = new string[] { " V2", " V3", " 2020" };
          foreach (string version in versions)
          {
            string imgPath = (string)RegistryHelper.GetValue(parameter + version, "ImagePath", "");
            if (imgPath.Length > 0)
            {
              // ImagePath is expected to look like "C:\a.exe" /service. This drops the leading
              // quote plus the 10-character closing quote and " /service" tail: length 19 gives
              // Substring(1, 19 - 10 - 1 = 8), which is C:\a.exe.
              imgPath = imgPath.Substring(1, imgPath.Length - @""" /service".Length - 1);
              images.Add(imgPath);
              // images and imageVersions are always appended together, so an index into one is
              // valid for the other.
              imageVersions.Add(version);
            }
          }

          // search all processes for the SFTP Drive main process
          if (images.Count > 0)
          {
            Process[] processes = Process.GetProcesses();
            for (int i = 0; i < processes.Length; i++)
            {
              int foundAt = -1;
              string procName = "";
              // Only other processes with the same process name as this one are considered, so
              // this process never blames itself.
              if (!processes[i].Id.Equals(Process.GetCurrentProcess().Id)
                && processes[i].ProcessName.Equals(Process.GetCurrentProcess().ProcessName))
              {
                try
                {
                  // MainModule throws for processes of other users or elevated processes. procName
                  // then stays empty and the process is skipped.
                  procName = Path.GetFullPath(processes[i].MainModule.FileName);
                }
                catch
                {
                  // ignore (can't see full path of process run by another user)
                }

                if (procName.Length > 0)
                {
                  // This is an exact, case-sensitive match of the full path against the stripped
                  // ImagePath.
                  foundAt = images.IndexOf(procName);
                  if (foundAt != -1)
                  {
                    throw new Exception("The application could not be started. "
                      + "Please ensure that {SFTP Drive" + imageVersions[foundAt] + "} is closed then try again.");
                  }
                }
              }
            }
          }
          // Reached when no installed version's process was found, so the port is held by
          // something else.
          throw new Exception("The application could not be started because "
            + "port " + Port + " is already in use by another process. Please ensure the port is open and then try launching the application again.");
        }
        // Any failure other than the port being taken is rethrown unchanged.
        throw e;
      }
    }

    /// <summary>
    /// Stops SFTPDriveCommanderLib
    /// </summary>
    public void Stop()
    {
      if (_connection.GetConnected())
        _connection.SetConnected(false);
    }

    /// <summary>
    /// Display a message in the SFTP Drive log
    /// </summary>
    /// <param name="logLevel">Log level</param>
    /// <param name="message">Message to log</param>
    public void WriteLog(int logLevel, string message)
    {
      // Higher numbers are more verbose (1 = ERROR up to 5 = DEBUG). With LogLevel 3, levels 1 to
      // 3 pass and 4 and 5 are dropped.
      if (logLevel > _logLevel)
      {
        return;
      }

      // message must not be null.
      string text = message.Trim();

      if (text.Length < 4000)
      {
        _connection.SendEvent(LogEventCode, logLevel, FormatLine(logLevel, text));
        return;
      }

      // Exceeded the maximum string length that SFTPDriveCommanderLib can handle, so
      // break into chunks that SFTPDriveCommanderLib can handle.

      text = FormatLine (logLevel, text);
      // Every chunk is sent with the same level, and only the first chunk carries the timestamp
      // and prefix.
      while (text.Length > 0)
      {
        if (text.Length <= 4000)
        {
          _connection.SendEvent(LogEventCode, logLevel, text);
          text = "";
        }
        else
        {
          // Look for 'new line' that's closest to the 4000 character limit
          int index = text.LastIndexOf('\n', 4000);
          if (index < 0)
          {
            // no linebreak found -- send the first 4000 characters
            _connection.SendEvent(LogEventCode, logLevel, text.Substring(0, 4000));
            // With no newline in range, the text is cut mid-line at exactly 4000 characters.
            text = text.Substring(4000);
          }
          else
          {
            // break on the linebreak boundary, this approach will most closely 
            // line up with a carriage return!
            _connection.SendEvent(LogEventCode, logLevel, text.Substring(0, index + 1));
            text = text.Substring(index + 1);
          }
        }
      }
    }

    /// <summary>
    /// Send a command to the commander
    /// </summary>
    /// <param name="message">The command text</param>
    public void SendCommand(string message)
    {
      // The level argument is unused for data events, so 0 is sent.
      _connection.SendEvent(DataEventCode, 
        0,message);
    }

    /// <summary>
    /// Called by SFTPDriveCommanderLib whenever a message is logged. Don't throw an exception here!
    /// </summary>
    /// <param name="logLevel">Log level</param>
    /// <param name="message">Message</param>
    public void RaiseLogMessage(int logLevel, string message)
    {
      // This lock is shared with the connection and HandleEvent, so LogMessage handlers run while
      // it is held.
      lock (_syncRoot)
      {
        if (logLevel > _logLevel)
        {
          return;
        }
        if (LogMessage != null)
         LogMessage(this, false, logLevel, FormatLine(logLevel, message));
      }
    }

    /// <summary>
    /// Indexed by log level. Level 0, negative levels and levels above 5 get no prefix.
    /// </summary>
    private static readonly string[] LevelPrefixes = new string[] { 
                                                                   "", // invalid entry
                                                                   "[ERROR] ", 
                                                                   "[WARN ] ", 
                                                                   "[INFO ] ", 
                                                                   "[VERB ] ", 
                                                                   "[DEBUG] "
                                                                  };

    /// <summary>
    /// Add date and log level for display in the log
    /// </summary>
    /// <param name="logLevel">Log Level</param>
    /// <param name="message">The message</param>
    /// <returns></returns>
    public static string FormatLine(int logLevel, string message)
    {
      // 'Error' messages already end w/ a new line character
      if (!message.Trim().EndsWith (System.Environment.NewLine))
      {
        // The check trims first, so a message ending in a newline plus spaces gets no second
        // newline.
        message += System.Environment.NewLine;
      }
      string dt,ll;
      DateTime now = System.DateTime.Now;
      // "/" in a custom format is the current culture's date separator, so the separator can
      // differ by machine. The time is local time.
      dt = now.ToString("[MM/dd/yyyy HH:mm:ss]");
      ll = (logLevel >= 0 && logLevel < LevelPrefixes.Length ? LevelPrefixes[logLevel] : "");
      // The thread id is zero-padded to 3 digits: 7 gives [TID=007], while 1234 stays 1234.
      // Example: "[MM/dd/yyyy HH:mm:ss] [TID=007] [INFO ] text" followed by a newline.
      return string.Format("{0} [TID={3,3:000}] {1}{2}", dt, ll, message, Thread.CurrentThread.ManagedThreadId);
    }

    /// <summary>
    /// IDisposable implementation
    /// </summary>
    public void Dispose()
    {
      // A second call does nothing. After this, _connection is null and the other members must not
      // be used.
      if (_connection != null)
      {
        if (_connection.GetConnected())
          _connection.SetConnected(false);
        _connection.Dispose();
        _connection = null;
      }
    }

    #endregion

    #region CommanderBase Members

    /// <summary>
    /// SFTP Drive error handler. We *know* we want to output this exception 
    /// so we can throw it here no problem. 
    /// </summary>
    public void OnCommanderError(int logLevel, string message)
    {
      // This throws straight back into the commander callback.
      throw new Exception("Error in commander:" + message);
    }

    /// <summary>
    /// Callback from SFTPDriveCommanderThread
    /// </summary>
    /// <param name="eventCode"></param>
    /// <param name="kind"></param>
    /// <param name="uniqueID"></param>
    /// <param name="connectionId"></param>
    /// <param name="host"></param>
    /// <param name="user"></param>
    /// <param name="sPrompts"></param>
    /// <param name="bBool"></param>
    /// <param name="b64Response"></param>
    /// <param name="lastText"></param>
    /// <param name="sessionId"></param>
    public void HandleEvent(int eventCode, string kind, int uniqueID, string connectionId, string host, string user, string sPrompts, bool bBool, byte[] b64Response, string lastText, int sessionId)
    {
      lock (_syncRoot)
      {
        switch (eventCode)
        {
          // Commander log events are passed on as they are: uniqueID is the level, with no level
          // filtering or formatting, and the flag is true.
          case LogEventCode:
            if (LogMessage != null)
             LogMessage(this, true, uniqueID, sPrompts);
            break;
          case DataEventCode:
            if (DataReceived != null)
            { 
              LastText = lastText;
              SessionId = sessionId; 
              DataReceived(this, sPrompts);
            }
            break;
        }
      }
    }

    /// <summary>
    /// unused
    /// </summary>
    /// <param name="connectionId"></param>
    /// <param name="uniqueID"></param>
    /// <param name="sessionId"></param>
    /// <param name="message"></param>
    public void OnSessionInfo(string connectionId, int uniqueID, int sessionId, string message)
    {
    }

    public void OnTransferProgress(string connectionId, int uniqueID, int sessionId, string message)
    {
    }

    /// <summary>
    /// unused
    /// </summary>
    /// <param name="connectionId"></param>
    /// <param name="uniqueID"></param>
    /// <param name="message"></param>
    public void OnStatus(string connectionId, int uniqueID, string message)
    {
    }

    /// <summary>
    /// unused
    /// </summary>
    public void OnFileListing( string connectionId, int uniqueID, byte[] array4Byte, string host, string fileName, string attributes, bool[] array2Bool)
    {
    }

    /// <summary>
    /// unused
    /// </summary>
    public void OnFileListingComplete( string connectionId, int uniqueID, byte[] array4Byte, string host, string fileName, string attributes, bool[] array2Bool)
    {
    }

    /// <summary>
    /// unused
    /// </summary>
    public void OnWarning( string connectionId, int uniqueID, string message)
    {
    }
    #endregion
  }
}
