namespace App.Certificates {
using System;

// Utility class for pooling objects to reduce garbage collection overhead.
internal class UdpArgsPool  {
	private System.Collections.ArrayList _items;
	private int _capacity = 4;

	public UdpArgsPool() 
	{
		// Capacity is twice the processor count, e.g. 8 on 4 cores; the initializer of 4 is always
		// replaced.
		_capacity = System.Environment.ProcessorCount * 2;
		this._items = new System.Collections.ArrayList(_capacity);
	}

	// Retrieves an object from the pool if available, or creates
	// a new instance if the pool is empty.
	public UdpArgs Rent() 
	{
		UdpArgs item;
		lock (_items) {
			if ( _items.Count > 0 ) {
				// Takes the last item so RemoveAt needs no shifting.
				item = (UdpArgs)_items[_items.Count - 1];
				_items.RemoveAt( _items.Count - 1 );
				return item;
			}
		}
		// Created outside the lock so an empty pool never blocks other callers.
		return new UdpArgs();
	}

	// Returns an object to the pool unless the pool is already full.
	public void Return(UdpArgs item) 
	{
		lock (_items) {
			// Surplus items are dropped for the garbage collector rather than kept.
			if ( _items.Count >= _capacity ) {
				return;
			}
			_items.Add( item );
		}
	}
}
}
