/*
 * Stand-in for the maker's AI.Common.PathUtils library, which no registry serves. Holds a path
 * string with only the members this library calls.
 */
using System;
using System.IO;

namespace AI.Common.PathUtils
{
	public class SystemPath
	{
		private readonly string _path;

		public SystemPath(string path)
		{
			_path = path;
		}

		public static SystemPath GetExecutingDirectory()
		{
			return new SystemPath(AppContext.BaseDirectory);
		}

		public SystemPath Append(string part)
		{
			return new SystemPath(Path.Combine(_path, part));
		}

		public string ReadAllText()
		{
			return File.ReadAllText(_path);
		}

		public override string ToString()
		{
			return _path;
		}
	}
}
