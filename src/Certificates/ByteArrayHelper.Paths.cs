namespace Certificates {
	// Kept apart from ByteArrayHelper.cs because it needs PlatformUtil, which builds later than the rest.
	internal partial class ByteArrayHelper {
		public static string CombinePaths(string basePath, string relativePath) { return PlatformUtil.CombinePaths(basePath, relativePath); }
	}
}
