namespace Sftp
{
    /// <summary>
    /// Declares the internal reporting contract for certificate, key, name, status and count data,
    /// plus block reads and writes by path and offset. Every member except ReportSource takes a
    /// trailing int array named result, several also take an IStringSink, and ReadBlock is the only
    /// member that returns a value.
    /// </summary>
    internal interface ICertListSink
    {
        void ReportCertificates(string name, int count, string[] subjects, string[] issuers, int[] result);
        void ReportCertificateFlags(string name, bool isHandle, int index, IStringSink sink, int[] result);
        void ReportCertificateData(string name, bool isHandle, IStringSink sink, int[] result);
        void ReportKeyData(string name, IStringSink sink, int[] result);
        void ReportKeyIds(string name, int[] result);
        void ReportNames(string name, string[] names, int[] result);
        void ReportNameData(string name, string[] names, IStringSink sink, int[] result);
        void ReportStatus(string name, int status, int info, IStringSink sink, string[] values, int[] result);
        void ReportCounts(string name, int[] result);
        int ReadBlock(string path, long offset, int count, byte[] buffer, int[] result);
        void WriteBlock(string path, byte[] buffer, long offset, int[] result);
        void ReportStrings(string name, string value, int index, int[] result);
        void ReportIndexes(string name, int[] result);
        void ReportSource(DataBuffer buffer, bool outgoing);
    }
}
