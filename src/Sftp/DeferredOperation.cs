using System;
using System.Collections.Generic;

namespace Sftp
{
	/// <summary>
	/// Calls that a SecureTcpClient makes from a socket thread while it has a master thread: each
	/// is queued here and run by RunScheduled on the master thread, in the order scheduled.
	/// </summary>
	internal class DeferredOperation
	{
		private readonly SecureTcpClient owner;
		private readonly Queue<Action> queue = new Queue<Action>();

		public DeferredOperation(SecureTcpClient owner)
		{
			this.owner = owner;
		}

		private void Schedule(Action action)
		{
			lock (queue)
			{
				queue.Enqueue(action);
			}
			DictionaryHelper.PulseAll(owner.SyncLock);
		}

		public bool IsIdle()
		{
			lock (queue)
			{
				return queue.Count == 0;
			}
		}

		/// <summary>
		/// Runs what is queued; a call that throws records its error on the owner and the rest
		/// still run.
		/// </summary>
		public void RunScheduled()
		{
			while (true)
			{
				Action action;
				lock (queue)
				{
					if (queue.Count == 0)
					{
						return;
					}
					action = queue.Dequeue();
				}
				try
				{
					action();
				}
				catch (Exception error)
				{
					owner.SetLastError(error);
				}
				finally
				{
					DictionaryHelper.PulseAll(owner.SyncLock);
				}
			}
		}

		public void ScheduleConnect(CryptoException error) { Schedule(() => owner.OnConnected(error)); }

		public void ScheduleClose(CryptoException error) { Schedule(() => owner.OnDisconnected(error)); }

		public void ScheduleOpen(string message, CryptoException error) { Schedule(() => owner.LogStatus(message, error)); }

		public void ScheduleSendText(string message) { Schedule(() => owner.LogSslMessage(message)); }

		public void ScheduleDispose(CryptoException error) { Schedule(() => owner.HandshakeCompleteCore(error)); }

		public void ScheduleRead(CryptoException error, object state, object context) { Schedule(() => owner.HandshakeFailed(error, state, context)); }

		public void ScheduleWrite(byte[] certEncoded, string subject, string issuer, string status, bool[] accept) { Schedule(() => owner.CertificateCheckCore(certEncoded, subject, issuer, status, accept)); }
	}
}
