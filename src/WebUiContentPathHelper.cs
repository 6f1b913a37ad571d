/*
 * Gives the URL prefixes for the web UI and help, and their content folders, ui and help, under
 * wwwroot in the executing directory.
 */
using AI.Common.PathUtils;

namespace AI.Enterprise.Utilities
{
	public static class WebUiContentPathHelper
	{
		public static string UIPath = "/ui";

		public static string HelpPath = "/help";

		public static SystemPath UIContentPath => ContentRootPath.Append("ui");

		public static SystemPath HelpContentPath => ContentRootPath.Append("help");

		public static SystemPath ContentRootPath => SystemPath.GetExecutingDirectory().Append("wwwroot");
	}
}
