namespace Sftp
{
    /// <summary>
    /// Declares a sink for errors given by code, with or without a message.
    /// </summary>
    public interface IErrorSink
    {
        void ReportError(int code, string message);
        void ReportErrorCode(int code);
    }
}
