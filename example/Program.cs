/*
 * Parses a zip or unzip command, starts the matching asynchronous CZip job, and blocks until its
 * callback stores the result, which becomes the exit code.
 */
using System;
using System.Threading;

using NCommon;
using NZip;

namespace NZipExample
{
	public class Program
	{
		#region local attribs
		static private TError FError = TError.errorAbort;
		static private ManualResetEvent FDone = new ManualResetEvent (false);
		#endregion local attribs

		static private void Done (TError aError, string aZipFileName)
		{
			Console.WriteLine (aZipFileName + ": " + aError);
			FError = aError;
			FDone.Set ();
		}

		static public int Main (string[] aArgs)
		{
			if (aArgs.Length < 3 || (aArgs[0] != "zip" && aArgs[0] != "unzip"))
			{
				Console.Error.WriteLine ("usage: zip ARCHIVE PATH... | unzip ARCHIVE FOLDER");
				return 2;
			}
			if (aArgs[0] == "zip")
				new CZip (aArgs[1], string.Empty, aArgs[2..], new ZipCallBackWithFile (Done)).AsyncZip ();
			else
				new CZip (aArgs[1], aArgs[2], null, new ZipCallBackWithFile (Done)).AsyncUnZip ();
			// Done stores FError before setting this event, so the check below reads the reported
			// result.
			FDone.WaitOne ();
			return (FError == TError.errorNone) ? 0 : 1;
		}
	}
}
