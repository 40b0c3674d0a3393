namespace Sftp
{
	internal class CounterFlag
	{
		internal int Count;
		internal bool Flagged;

		/// <summary>
		/// Flagged starts as false.
		/// </summary>
		internal CounterFlag(int a)
		{
			this.Count = a;
		}

		public int GetCount()
		{
			return Count;
		}

		public bool IsFlagged()
		{
			return Flagged;
		}

		public void SetFlagged(bool a)
		{
			Flagged = a;
		}
	}
}
