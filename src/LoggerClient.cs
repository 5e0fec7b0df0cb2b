/*
 * Writes each given line to standard error, prefixed with a level and module, through one shared
 * instance whose error and warning calls both go to a single formatter.
 */
using System;

namespace Logger
{
	/// <summary>
	/// Writes log lines to standard error, each with its level and module
	/// </summary>
	public class LoggerClient
	{
		#region static attribs
		static public readonly LoggerClient Log = new LoggerClient ();
		#endregion static attribs
		#region public methods
		public void LogError (string aModule, string[] aLines)
		{
			Write ("ERROR", aModule, aLines);
		}

		public void LogWarning (string aModule, string[] aLines)
		{
			Write ("WARNING", aModule, aLines);
		}
		#endregion public methods
		#region private methods
		private void Write (string aLevel, string aModule, string[] aLines)
		{
			// Writes one output line per array entry, so an empty array writes nothing; for
			// example, level ERROR, module Net and line down give ERROR Net: down.
			foreach (string _line in aLines)
				Console.Error.WriteLine (aLevel + " " + aModule + ": " + _line);
		}
		#endregion private methods
	}
}
