/*
 * Reports a total byte count as a long, so totals beyond the int range still fit.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Certificates
{
    internal interface ITotalCounter
    {
        long GetTotalBytes();
    }
}
