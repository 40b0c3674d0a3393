/*
 * Applies QoS settings only when a traffic type or DSCP value is nonzero, and closes a QoS handle.
 */
using System;
using System.Net;
using System.Net.Sockets;
using nsoftware.Sys.Internal.Public;
namespace App.Crypto.Support
{
	internal class QosHelper
	{
		public static void ApplyQos(Socket socket, Socket remoteSocket, ref IntPtr qosHandle, short trafficType, ref int flowId, int dscpValue)
		{
			if (trafficType != 0 || dscpValue != 0)
			{
				NSSystem.UpdateQOS(socket, remoteSocket, (EndPoint)null, ref qosHandle, trafficType, ref flowId, dscpValue);
			}
		}
		public static void CloseQosHandle(ref IntPtr qosHandle)
		{
			if (qosHandle != IntPtr.Zero)
			{
				NSSystem.QOSCloseHandle(qosHandle);
				// Zeroing through the ref makes repeated close calls skip the native close.
				qosHandle = IntPtr.Zero;
			}
		}
	}
}
