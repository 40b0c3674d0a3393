/*
 * Reuses SocketArgs objects through a lock-guarded stack: Rent takes the newest returned item or
 * makes one, and Return keeps items up to a limit.
 */
using System;
using System.Collections;

namespace App.Certificates
{
	internal class ObjectPool
	{
		private ArrayList _items = null;
		private int _capacity = 4;

		public ObjectPool()
		{
			// With 8 processors the limit is 16, replacing the initial 4.
			_capacity = Environment.ProcessorCount * 2;
			_items = new ArrayList(_capacity);
		}

		public SocketArgs Rent()
		{
			lock (_items)
			{
				if (_items.Count > 0)
				{
					SocketArgs result = (SocketArgs)_items[_items.Count - 1];
					_items.RemoveAt(_items.Count - 1);
					return result;
				}
			}
			return new SocketArgs();
		}

		public void Return(SocketArgs item)
		{
			lock (_items)
			{
				// Items returned to a full pool are dropped.
				if (_items.Count < _capacity)
				{
					_items.Add(item);
				}
			}
		}
	}
}
