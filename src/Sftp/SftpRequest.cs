using System.IO;

namespace Sftp
{
    /// <summary>
    /// One queued SFTP operation of SftpSession: its options (copied from the session when it is
    /// made), its state in the request pump, the ids of the packets it has sent and the replies
    /// that answered them, in order.
    /// </summary>
    internal class SftpRequest
    {
        public int Type;
        public int State;
        public string Id = "";
        public CryptoException Error;

        public string RemotePath = "";
        public string RemoteFile = "";
        public string LocalFile = "";
        public string TargetPath = "";
        public string NewName = "";
        public string SearchPattern = "";
        public string DateFormat = "";

        public bool AllowResume;
        public bool FollowLinks;
        public bool Overwrite;
        public bool PreserveTimestamps;
        public bool WindowsPaths;
        public bool TextMode;
        public bool CloseStream;
        public bool Exists;
        public bool ForWrite;

        public int MaxVersion;
        public int BufferSize;
        public int MaxPending;
        public int RetryCount;
        public int RetryAttempts;
        public int Permissions;
        public int ResolveMode;
        public int Length;
        public int BytesReceived;

        public long Offset;
        public long InitialOffset;
        public long StartByte;
        public long FileSize;
        public long BytesSent;
        public long MaxBytes;

        public byte[] Buffer;
        public byte[] Handle;
        public byte[] FileHandle;
        public byte[] FileNameEncoding;
        public byte[] NewlineBytes;

        public IStringSink Attributes;
        public TimeStamp Deadline;
        public Runtime2.IDataStream DownloadStream;
        public Runtime2.IDataStream UploadStream;
        public Runtime2.ObjectList PathParts = new Runtime2.ObjectList();

        private Runtime2.ObjectList pendingIds = new Runtime2.ObjectList();
        private Runtime2.ObjectList responses = new Runtime2.ObjectList();

        public void AddPendingId(int id)
        {
            pendingIds.Add(id);
        }

        public int GetPendingId()
        {
            return (int)pendingIds[0];
        }

        public void RemovePendingId()
        {
            pendingIds.RemoveAt(0);
        }

        public bool HasPendingId(int id)
        {
            return pendingIds.Contains(id);
        }

        public int PendingCount()
        {
            return pendingIds.Count;
        }

        public void AddResponse(DataBuffer response)
        {
            responses.Add(response);
        }

        public DataBuffer GetResponse()
        {
            return (DataBuffer)responses[0];
        }

        public void RemoveResponse()
        {
            responses.RemoveAt(0);
        }

        public int ResponseCount()
        {
            return responses.Count;
        }

        /// <summary>
        /// Closes the local streams when the request owns them (CloseStream) and drops them.
        /// </summary>
        public void CloseStreams()
        {
            try
            {
                if (DownloadStream != null)
                {
                    DownloadStream.Flush();
                    if (CloseStream)
                    {
                        DownloadStream.Close();
                    }
                }
                if (UploadStream != null && CloseStream)
                {
                    UploadStream.Close();
                }
            }
            catch (IOException ex)
            {
                throw new CryptoException(ex);
            }
            finally
            {
                DownloadStream = null;
                UploadStream = null;
            }
        }
    }
}
