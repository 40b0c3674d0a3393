/*
 * Pairs an integer count, set at construction, with a flag that starts false and can be changed
 * later.
 */
namespace Sftp
{
	internal class CounterFlag
	{
		internal int Count;
		internal bool Flagged;

		internal CounterFlag(int count)
		{
			this.Count = count;
		}

		public int GetCount()
		{
			return Count;
		}

		public bool IsFlagged()
		{
			return Flagged;
		}

		public void SetFlagged(bool flagged)
		{
			Flagged = flagged;
		}
	}
}
