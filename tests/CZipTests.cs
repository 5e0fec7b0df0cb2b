/*
 * xUnit tests for CZip that build small file trees in a temporary folder, zip them, and read the
 * archives back with SharpZipLib. They cover the synchronous Zip and UnZip calls, multi-archive
 * extraction that stops at the first failure, and the worker thread reporting through either
 * callback type. They also cover failure logging, which is captured by temporarily redirecting
 * Console.Error.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Threading.Tasks;

using ICSharpCode.SharpZipLib.Zip;
using Xunit;

using NCommon;
using NZip;

namespace NZip.Tests
{
	public class CZipTests : IDisposable
	{
		#region local attribs
		/// <summary>
		/// xUnit creates a new instance for each test, so every test gets its own root, which
		/// Dispose deletes recursively.
		/// </summary>
		private string FRoot = Directory.CreateTempSubdirectory ("nzip-").FullName;
		/// <summary>
		/// The seconds value is even, and zip entry times are stored at two-second resolution, so
		/// this value can be compared exactly after reading it back.
		/// </summary>
		private DateTime FStamp = new DateTime (2020, 5, 6, 7, 8, 10);
		#endregion local attribs
		#region helpers
		public void Dispose ()
		{
			Directory.Delete (FRoot, true);
		}

		private string PathOf (string aName)
		{
			return Path.Combine (FRoot, aName);
		}

		private void Write (string aName, string aText)
		{
			// Creates parent folders such as d/sub first, so nested names can be written directly.
			Directory.CreateDirectory (Path.GetDirectoryName (PathOf (aName)));
			File.WriteAllText (PathOf (aName), aText);
		}

		/// makes d/a.txt, d/sub/b.txt, d/sub/empty and t.txt, then zips d and t.txt into aZip
		private string MakeArchive (string aZip)
		{
			Write ("d/a.txt", "alpha");
			Write ("d/sub/b.txt", "beta");
			// An empty folder, which the listing test expects to find as the entry "d/sub/empty/".
			Directory.CreateDirectory (PathOf ("d/sub/empty"));
			Write ("t.txt", "tau");
			File.SetLastWriteTime (PathOf ("d/a.txt"), FStamp);
			// Full paths go in, but entry names come out relative to each path's parent, for
			// example "d/a.txt".
			Assert.Equal (TError.errorNone, CZip.Zip (PathOf (aZip), string.Empty, new ArrayList { PathOf ("d"), PathOf ("t.txt") }));
			return PathOf (aZip);
		}

		private string CaptureError (Action aAction)
		{
			TextWriter _old = Console.Error;
			StringWriter _writer = new StringWriter ();
			// Redirection lets tests assert on CZip's error lines, and the finally block restores
			// the old writer even when the action throws.
			Console.SetError (_writer);
			try
			{
				aAction ();
			}
			finally
			{
				Console.SetError (_old);
			}
			return _writer.ToString ();
		}
		#endregion helpers
		#region tests
		[Fact]
		public void ZipStoresFoldersFilesAndTimes ()
		{
			ZipFile _zip = new ZipFile (MakeArchive ("out.zip"));
			// Ordinal sorting makes the comparison independent of archive order and culture.
			string[] _names = _zip.Cast<ZipEntry> ().Select (e => e.Name).OrderBy (n => n, StringComparer.Ordinal).ToArray ();
			// Folder entries end with "/", and "d/sub/" is stored even though it also holds a
			// file.
			Assert.Equal (new string[]{"d/a.txt", "d/sub/", "d/sub/b.txt", "d/sub/empty/", "t.txt"}, _names);
			Assert.Equal (FStamp, _zip.GetEntry ("d/a.txt").DateTime);
			_zip.Close ();
		}

		[Fact]
		public void UnZipGivesFilesBack ()
		{
			string _zip = MakeArchive ("out.zip");
			Assert.Equal (TError.errorNone, CZip.UnZip (_zip, PathOf ("x")));
			Assert.Equal ("alpha", File.ReadAllText (PathOf ("x/d/a.txt")));
			Assert.Equal ("beta", File.ReadAllText (PathOf ("x/d/sub/b.txt")));
			Assert.Equal ("tau", File.ReadAllText (PathOf ("x/t.txt")));
		}

		[Fact]
		public void ExtractStopsAtFirstMissingArchive ()
		{
			Write ("one.txt", "1");
			Write ("two.txt", "2");
			CZip.Zip (PathOf ("one.zip"), string.Empty, new ArrayList { PathOf ("one.txt") });
			CZip.Zip (PathOf ("two.zip"), string.Empty, new ArrayList { PathOf ("two.txt") });

			// True selects extraction, as the file checks on x show.
			Assert.True (CZip.PackOrExtractZIP (new ArrayList { PathOf ("one.zip"), PathOf ("two.zip") }, PathOf ("x"), true));
			Assert.True (File.Exists (PathOf ("x/one.txt")) && File.Exists (PathOf ("x/two.txt")));

			bool _result = true;
			// The missing archive sits between two valid ones, so one.zip is extracted, two.zip is
			// never reached, and the result is false.
			string _log = CaptureError (() => _result = CZip.PackOrExtractZIP (new ArrayList { PathOf ("one.zip"), PathOf ("none.zip"), PathOf ("two.zip") }, PathOf ("y"), true));
			Assert.False (_result);
			Assert.Contains ("ERROR NZip: Cannot unzip file named", _log);
			Assert.True (File.Exists (PathOf ("y/one.txt")));
			Assert.False (File.Exists (PathOf ("y/two.txt")));
		}

		[Fact]
		public async Task WorkerThreadReportsThroughCallback ()
		{
			Write ("d/a.txt", "alpha");
			TaskCompletionSource<string> _zipped = new TaskCompletionSource<string> ();
			// The callback completes the task from the worker thread, and awaiting it holds the
			// test until the job ends.
			new CZip (PathOf ("w.zip"), string.Empty, new ArrayList { PathOf ("d") }, new ZipCallBackWithFile ((e, f) => _zipped.SetResult (e + " " + f))).AsyncZip ();
			Assert.Equal ("errorNone " + PathOf ("w.zip"), await _zipped.Task);

			TaskCompletionSource<TError> _unzipped = new TaskCompletionSource<TError> ();
			new CZip (PathOf ("w.zip"), PathOf ("x"), null, new ZipCallBack (e => _unzipped.SetResult (e))).AsyncUnZip ();
			Assert.Equal (TError.errorNone, await _unzipped.Task);
			Assert.Equal ("alpha", File.ReadAllText (PathOf ("x/d/a.txt")));

			TaskCompletionSource<TError> _missing = new TaskCompletionSource<TError> ();
			// A missing archive is reported as errorAbort through the callback instead of being
			// thrown.
			new CZip (PathOf ("none.zip"), PathOf ("y"), null, new ZipCallBack (e => _missing.SetResult (e))).AsyncUnZip ();
			Assert.Equal (TError.errorAbort, await _missing.Task);

			TaskCompletionSource<TError> _failed = new TaskCompletionSource<TError> ();
			new CZip (PathOf ("bad.zip"), string.Empty, new ArrayList { PathOf ("nothing") }, new ZipCallBack (e => _failed.SetResult (e))).AsyncZip ();
			Assert.Equal (TError.errorAbort, await _failed.Task);
		}

		[Fact]
		public void FailuresThrowAndLog ()
		{
			// The synchronous call both throws and writes a log line when a source path does not
			// exist.
			string _log = CaptureError (() => Assert.ThrowsAny<Exception> (() => CZip.Zip (PathOf ("bad.zip"), string.Empty, new ArrayList { PathOf ("nothing") })));
			Assert.Contains ("ERROR NZip: Zip operation failed.", _log);
			Write ("t.txt", "tau");
			Assert.Equal (TError.errorNone, CZip.Zip (PathOf ("bad.zip"), string.Empty, new ArrayList { PathOf ("t.txt") }));
			_log = CaptureError (() => Assert.ThrowsAny<Exception> (() => CZip.UnZip (PathOf ("none.zip"), PathOf ("x"))));
			Assert.Contains ("ERROR NZip: Unzip operation failed.", _log);
		}
		#endregion tests
	}
}
