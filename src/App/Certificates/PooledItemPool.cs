namespace App.Certificates {
using System;

// Utility class for pooling objects to reduce garbage collection overhead.
internal class PooledItemPool  {
	private System.Collections.ArrayList _items;
	private int _capacity = 4;

	public PooledItemPool() 
	{
		// Capacity is twice the processor count, so 4 cores keep at most 8 idle items; the
		// initializer of 4 is always overwritten here.
		_capacity = System.Environment.ProcessorCount * 2;
		this._items = new System.Collections.ArrayList(_capacity);
	}

	// Retrieves an object from the pool if available, or creates
	// a new instance if the pool is empty.
	public TimerEventArgs Rent() 
	{
		TimerEventArgs item;
		lock (_items) {
			if ( _items.Count > 0 ) {
				// Taking from the end makes removal O(1) with no shifting, so the pool acts as a
				// stack.
				item = (TimerEventArgs)_items[_items.Count - 1];
				_items.RemoveAt( _items.Count - 1 );
				return item;
			}
		}
		// Allocation happens outside the lock so an empty pool never holds other threads up.
		return new TimerEventArgs();
	}

	// Returns an object to the pool unless the pool is already full.
	public void Return(TimerEventArgs item) 
	{
		lock (_items) {
			// Items past capacity are simply dropped and left to the garbage collector.
			if ( _items.Count >= _capacity ) {
				return;
			}
			// Nothing is cleared here, so a rented item still carries fields from its last use.
			_items.Add( item );
		}
	}
}
}
