/*
 * A QuicConnection that also stores the "host:port" key the dispatcher created it under.
 */
using System.Security.Cryptography;

namespace Certificates;

internal class QuicConnection2 : QuicConnection
{
	private string _connectionId = "";

	public QuicConnection2(object owner, object state, ConnectionDispatcher dispatcher, string connectionId)
		: base(owner, state, dispatcher)
	{
		_connectionId = connectionId;
	}
}
