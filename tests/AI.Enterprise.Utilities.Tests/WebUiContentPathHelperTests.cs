/*
 * Web UI prefixes and content folders under the executing directory.
 */
using System;
using System.IO;
using Xunit;

namespace AI.Enterprise.Utilities.Tests
{
	public class WebUiContentPathHelperTests
	{
		[Fact]
		public void Paths_PointAtWwwrootFoldersOfExecutingDirectory()
		{
			// The URL prefixes are fixed strings.
			Assert.Equal("/ui", WebUiContentPathHelper.UIPath);
			Assert.Equal("/help", WebUiContentPathHelper.HelpPath);
			// The content folders are built with Path.Combine under AppContext.BaseDirectory, so
			// the separators match the platform.
			Assert.Equal(Path.Combine(AppContext.BaseDirectory, "wwwroot", "ui"), WebUiContentPathHelper.UIContentPath.ToString());
			Assert.Equal(Path.Combine(AppContext.BaseDirectory, "wwwroot", "help"), WebUiContentPathHelper.HelpContentPath.ToString());
		}
	}
}
