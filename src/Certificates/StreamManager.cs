/*
 * Tracks the streams of one connection and hands out new stream IDs per type. A stream opens only
 * while the number of open streams of its type is below the matching limit. Which limit applies,
 * local or remote, depends on the stream type and on whether the connection is a server. Closing a
 * stream removes it from the table and records its ID, so it no longer counts against the limit.
 */
using System;
using System.Collections;

namespace Certificates;

internal class StreamManager
{
	/// <summary>
	/// One counter per stream type, indexed by the two low ID bits.
	/// </summary>
	private long[] _nextStreamIndex = new long[4];

	private QuicConnection _connection;

	/// <summary>
	/// All four limits start at 0, so no stream can be opened until they are set.
	/// </summary>
	private long _maxBidiStreamsLocal;

	private long _maxUniStreamsLocal;

	private long _maxBidiStreamsRemote;

	private long _maxUniStreamsRemote;

	private Hashtable _streams = new Hashtable();

	private FileSystem.ObjectList _closedStreamIds = new FileSystem.ObjectList();

	public StreamManager(QuicConnection connection)
	{
		_connection = connection;
	}

	public QuicStream CreateStream(bool bidirectional, bool clientInitiated)
	{
		long streamId = NextStreamId(bidirectional, clientInitiated);
		// The ID is used up even when OpenStream refuses it, so a later call gets the next index
		// instead of the same ID.
		return OpenStream(streamId);
	}

	public QuicStream OpenStream(long streamId)
	{
		if (!CanOpenStream(streamId))
		{
			// Null, not an exception, signals that the limit for this type is reached.
			return null;
		}
		QuicStream stream = new QuicStream(_connection, streamId);
		PlatformUtil.SyncedSet(_streams, streamId, stream);
		return stream;
	}

	public QuicStream GetStream(long streamId)
	{
		return (QuicStream)PlatformUtil.SyncedGet(_streams, streamId);
	}

	public FileSystem.ObjectList GetStreams()
	{
		// Builds a new list, so the result does not change when streams are later added or
		// removed.
		FileSystem.ObjectList streams = new FileSystem.ObjectList();
		IEnumerator enumerator = PlatformUtil.DictionaryKeys(_streams);
		while (enumerator.MoveNext())
		{
			streams.Add(PlatformUtil.SyncedGet(_streams, enumerator.Current));
		}
		return streams;
	}

	public void CloseStream(long streamId)
	{
		_streams.Remove(streamId);
		_closedStreamIds.Add(streamId);
	}

	public void CloseAll()
	{
		IEnumerator enumerator = PlatformUtil.DictionaryKeys(_streams);
		while (enumerator.MoveNext())
		{
			_closedStreamIds.Add(enumerator.Current);
		}
		_streams.Clear();
	}

	public bool IsStreamClosed(long streamId)
	{
		int i = 0;
		while (i < _closedStreamIds.Count)
		{
			// Linear scan; closed IDs are only ever added to this list, never removed.
			if ((long)_closedStreamIds[i] == streamId)
			{
				return true;
			}
			i++;
		}
		return false;
	}

	public long GetMaxBidiStreamsLocal()
	{
		return _maxBidiStreamsLocal;
	}

	public void SetMaxBidiStreamsLocal(long value)
	{
		_maxBidiStreamsLocal = value;
	}

	public long GetMaxUniStreamsLocal()
	{
		return _maxUniStreamsLocal;
	}

	public void SetMaxUniStreamsLocal(long value)
	{
		_maxUniStreamsLocal = value;
	}

	public long GetMaxBidiStreamsRemote()
	{
		return _maxBidiStreamsRemote;
	}

	public void SetMaxBidiStreamsRemote(long value)
	{
		_maxBidiStreamsRemote = value;
	}

	public long GetMaxUniStreamsRemote()
	{
		return _maxUniStreamsRemote;
	}

	public void SetMaxUniStreamsRemote(long value)
	{
		_maxUniStreamsRemote = value;
	}

	private bool CanOpenStream(long streamId)
	{
		int streamType = (int)(streamId & 3L);
		int count = CountStreams(streamType);
		long limit = 0L;
		if (streamType == 0)
		{
			// Client-initiated bidirectional streams use the local limit on a client and the
			// remote limit on a server. The other branches follow the same pattern according to
			// which side opens that type.
			limit = ((!_connection.IsServer()) ? GetMaxBidiStreamsLocal() : GetMaxBidiStreamsRemote());
		}
		else if (streamType == 1)
		{
			limit = ((!_connection.IsServer()) ? GetMaxBidiStreamsRemote() : GetMaxBidiStreamsLocal());
		}
		else if (streamType == 2)
		{
			limit = ((!_connection.IsServer()) ? GetMaxUniStreamsLocal() : GetMaxUniStreamsRemote());
		}
		else
		{
			limit = ((!_connection.IsServer()) ? GetMaxUniStreamsRemote() : GetMaxUniStreamsLocal());
		}
		// For example, with a limit of 3 and 3 open streams of the type, 3 < 3 fails and the
		// stream is refused.
		return (long)count < limit;
	}

	private int CountStreams(int streamType)
	{
		int count = 0;
		IEnumerator enumerator = PlatformUtil.DictionaryKeys(_streams);
		while (enumerator.MoveNext())
		{
			if (((long)enumerator.Current & 3L) == streamType)
			{
				count++;
			}
		}
		return count;
	}

	private long NextStreamId(bool bidirectional, bool clientInitiated)
	{
		// id = index*4 + 1 if server-opened + 2 if unidirectional. For example, index 3 for a
		// server unidirectional stream gives 12+1+2 = 15. Each of the four types counts its own
		// index from 0.
		long streamId = 0L;
		if (!clientInitiated)
		{
			streamId += 1L;
		}
		if (!bidirectional)
		{
			streamId += 2L;
		}
		// The index is incremented after use, and the mask keeps the shifted value non-negative.
		streamId += (_nextStreamIndex[streamId]++ << 2) & long.MaxValue;
		return streamId;
	}
}
