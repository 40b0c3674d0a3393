/*
 * Protocol kinds numbered 0 to 4 in declaration order, with CALLBACK set apart at 99, so the
 * values 5 to 98 name no member.
 */
namespace Certificates
{
    public enum ProtocolType2
    {
        SFTP,
        HDFS,
        S3,
        AES,
        CLOUD,
        CALLBACK = 99
    }
}
