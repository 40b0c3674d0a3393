namespace Sftp
{
	using System.Collections.Generic;

	/// <summary>
	/// The certificates read from each CA bundle file, kept by path so a file is parsed once;
	/// Retain drops the paths no longer asked for.
	/// </summary>
	internal class CacheStore
	{
		private readonly Dictionary<string, List<CertificateHandle2>> entries = new Dictionary<string, List<CertificateHandle2>>();

		public List<CertificateHandle2> Get(string path)
		{
			List<CertificateHandle2> certificates;
			return entries.TryGetValue(path, out certificates) ? certificates : null;
		}

		public void Put(string path, List<CertificateHandle2> certificates)
		{
			entries[path] = certificates;
		}

		public void Retain(string[] paths)
		{
			List<string> stale = new List<string>();
			foreach (string path in entries.Keys)
			{
				if (System.Array.IndexOf(paths, path) < 0)
				{
					stale.Add(path);
				}
			}
			foreach (string path in stale)
			{
				entries.Remove(path);
			}
		}
	}
}
