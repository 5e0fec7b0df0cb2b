/*
 * Creates and extracts ZIP archives with SharpZipLib, either synchronously through the static Zip
 * and UnZip methods or on a background thread through an instance that holds the paths and a
 * callback. Zipping walks each listed path: a file becomes a root entry, and a directory is added
 * recursively under its own name. Unzipping extracts one archive into a destination folder with
 * FastZip. The thread methods map any exception to errorAbort and report the result to the
 * supplied callback.
 */
using System;
using System.IO;
using System.Collections;
using System.Threading;

using ICSharpCode.SharpZipLib.Zip;

using NCommon;
using Logger;

namespace NZip
{
	public class CZip
	{
		#region local attribs

		private ZipCallBack    FCallBackDelegate;
		private ZipCallBackWithFile FCallBackDelegateWithFile;
		/// <summary>
		/// Archive path; it is handed to the callback that takes a file name.
		/// </summary>
		private string         FFileZip   = string.Empty;
		/// <summary>
		/// Passed as the second argument to Zip and UnZip; for UnZip it is the extraction
		/// destination.
		/// </summary>
		private string         FFileSource= string.Empty;
		/// <summary>
		/// Paths to pack; each element's ToString() is used as a file or directory path.
		/// </summary>
		private IEnumerable    FEnumerator;
		
		/// <summary>
		/// Only the most recently started thread is kept; each Async call replaces it.
		/// </summary>
		private Thread         FThreadUsed           = null;
		#endregion local attribs
		#region constructor
		/// <summary>
		/// Each constructor sets only one of the two callback fields, so the other stays null and
		/// is skipped when results are reported.
		/// </summary>
		public CZip (string aZipFileName, string aSourceFileName, IEnumerable aArrayList, ZipCallBackWithFile callbackDelegate)
		{ 
			FFileZip   = aZipFileName;
			FFileSource= aSourceFileName;
			FEnumerator= aArrayList;
			FCallBackDelegateWithFile = callbackDelegate;
		}
		public CZip (string aZipFileName, string aSourceFileName, IEnumerable aArrayList, ZipCallBack callbackDelegate)
        { 
			FFileZip   = aZipFileName;
			FFileSource= aSourceFileName;
			FEnumerator= aArrayList;
			FCallBackDelegate = callbackDelegate;
		}
		#endregion constructor
		

		
		#region public methods		
		/// <summary>
		/// Unzip multithread
		/// </summary>
		public void ThreadUnZip ()
		{
			TError _Error;
		    try
			{
				// Zip and UnZip throw on failure, so the catch turns every failure into errorAbort
				// instead of an exception escaping the worker thread.
				_Error = UnZip (FFileZip, FFileSource);
			}
			catch
			{
				_Error   = TError.errorAbort;
			}
			// At most one of these fires, since each constructor sets a single callback.
			if (FCallBackDelegate != null)
				FCallBackDelegate (_Error);

			if (FCallBackDelegateWithFile != null)
                FCallBackDelegateWithFile(_Error, FFileZip);
		}
		
		/// <summary>
		/// Zip multithread
		/// </summary>
		public void ThreadZip ()
		{
			TError _Error;
			try
			{
				_Error = Zip (FFileZip, FFileSource, FEnumerator);
			}
			catch
			{
				_Error   = TError.errorAbort;
			}

			if (FCallBackDelegate != null)
				FCallBackDelegate (_Error);

			if (FCallBackDelegateWithFile != null)
                FCallBackDelegateWithFile(_Error, FFileZip);

        }

		/// <summary>
		/// Zip multithread
		/// </summary>
		public void AsyncZip ()
		{
			// Returns as soon as the thread starts; the result arrives only through the callback.
			FThreadUsed    = new Thread (new ThreadStart (ThreadZip));  
			FThreadUsed.Start();
		}

		/// <summary>
		/// Unzip multithread
		/// </summary>
		public void AsyncUnZip ()
		{
			FThreadUsed    = new Thread (new ThreadStart (ThreadUnZip));  
			FThreadUsed.Start();
		}
		#endregion public methods
		#region private methods

		static private bool PackFile (string aSourceFolder, string FileName, ZipOutputStream aZipOutputStream)
		{	
			try
			{
				FileInfo _fi        = new FileInfo (FileName);
				// The folder prefix places the file inside the archive. For example, folder "docs"
				// and file "C:\x\a.txt" give "docs/a.txt". An empty folder puts the file at the
				// root.
				string _entryName   = ((aSourceFolder.Length > 0)?aSourceFolder + "/":string.Empty) + _fi.Name;
				ZipEntry _ent       = new ZipEntry (_entryName);
				
				using FileStream _fs       = new FileStream (FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				// When this returns, no entry has been written for the file.
				if (!_fs.CanRead)
				{
					LoggerClient.Log.LogError ("NZip", new string[]{"Cannot read " + FileName + ", containing file is locked!"});
					return false;
				}
				
				// The timestamp is set before PutNextEntry writes the entry header.
				_ent.DateTime       = _fi.LastWriteTime;															
				aZipOutputStream.PutNextEntry (_ent);

				byte [] _data = new byte [1024]; 
				int _count;
				// Copies in 1024-byte chunks until Read returns 0 at end of file.
				while ((_count = _fs.Read (_data, 0, _data.Length)) > 0)
				{ 
					aZipOutputStream.Write (_data, 0, _count);        	
				} 
				
				aZipOutputStream.Flush();
				_fs.Close();
			}
			catch (Exception e)
			{
				LoggerClient.Log.LogError ("NZip", new string[]{"Cannot compress file " + FileName + ", maybe it is locked or you lack the necessary rights to operate over it."});
				LoggerClient.Log.LogError ("NZip", new string[]{"Detail : " + e.ToString()});
				return false;
			}
			
			return true;
		}

		static private bool PackDirectory (string aSourceFolder,  string FolderName, ZipOutputStream aZipOutputStream)
		{
			try
			{
				foreach(string FileName in Directory.GetFiles (FolderName))
				{
					// The result is ignored, so a file that cannot be packed is logged and skipped
					// while the rest of the folder continues.
					PackFile (aSourceFolder, FileName, aZipOutputStream);
				}

				// Files are written before subfolders, and each subfolder is recursed into right
				// after its own entry.
				foreach(string _subFolderName in Directory.GetDirectories (FolderName))
				{
					FileInfo _fi			= new FileInfo (_subFolderName);
					string _newSourceFolder = ((aSourceFolder.Length > 0)?aSourceFolder + "/":string.Empty) + _fi.Name;
					// The trailing slash marks a directory entry. For example, "docs" plus
					// subfolder "img" gives "docs/img/", so empty subfolders still appear in the
					// archive.
					string _entryName = _newSourceFolder + "/";
					ZipEntry _ent = new ZipEntry (_entryName);
					aZipOutputStream.PutNextEntry (_ent);
					aZipOutputStream.Flush();
					PackDirectory (_newSourceFolder, _subFolderName, aZipOutputStream);
				}

			}
			catch (Exception e)
			{
				LoggerClient.Log.LogError ("NZip", new string[]{"Cannot pack folder"});
				LoggerClient.Log.LogError ("NZip", new string[]{"Detail : " + e.ToString()});
				return false;
			}
			
			return true;
		}


		static private bool PackFileOrDirectory (string aFileOrDirectoryName, ZipOutputStream aZipOutputStream)
		{
			// A missing path makes GetAttributes throw. That exception is caught by the try in
			// PackZipFile.
			bool _bIsFile = (File.GetAttributes(aFileOrDirectoryName) & FileAttributes.Directory) == 0;
			if (_bIsFile)
				return PackFile (string.Empty, aFileOrDirectoryName, aZipOutputStream);
			
			DirectoryInfo _di	  = new DirectoryInfo (aFileOrDirectoryName);
			// Contents go under the directory's own name, e.g. "C:\data\docs" becomes "docs/...".
			// No entry is written for the top folder itself.
			return PackDirectory (_di.Name, aFileOrDirectoryName, aZipOutputStream);
		}



		static private bool PackZipFile (IEnumerable aFileOrDirArrayList, string aFileZip, bool aOverwrite)
		{
			// An existing archive with overwrite off is left untouched and reported as a failure.
			if (File.Exists (aFileZip) && (!aOverwrite))
			{
				LoggerClient.Log.LogWarning ("NZip", new string[]{"Zip file " + aFileZip + " already exists!"});
				return false;
			}
			try 
			{
				using ZipOutputStream _zipstream = new ZipOutputStream (File.Create (aFileZip));
                // Stops at the first element that fails. The using statement still disposes the
                // stream, but the partly written file stays on disk.
                foreach (object _objElement in aFileOrDirArrayList)
				{
					string _sFileOrDirName = _objElement.ToString();
					if (!PackFileOrDirectory (_sFileOrDirName, _zipstream))
						return false;
				}
				// Finish writes the archive's central directory. Without it the file is not a
				// readable ZIP.
				_zipstream.Finish();
				_zipstream.Close();

			}
			catch (Exception e)
			{
				LoggerClient.Log.LogWarning ("NZip", new string[]{"Detail : " + e.ToString()});
				return false;
			}
			return true;
		}
		
		static private bool ExtractZipFile (string sZipFile, string sDestDirectory)
		{
			try
			{
				FastZip fast					= new FastZip ();
				// Any exception from extraction is logged and turned into false.
				fast.ExtractZip (sZipFile, sDestDirectory, string.Empty);
			}
			catch (Exception e)
			{
				LoggerClient.Log.LogError ("NZip", new string[]{"Cannot unzip file named " + sZipFile + ", maybe it is locked or you lack the necessary rights to operate over it."});
				LoggerClient.Log.LogError ("NZip", new string[]{"Detail : " + e.ToString()});
				return false;
			}
			return true;
		}
		#endregion private methods
		#region static methods

		/// <summary>
		/// When bExtract is true, each element is an archive extracted into destinationFolder,
		/// stopping at the first failure. Otherwise destinationFolder is the archive path to create
		/// from all elements.
		/// </summary>
		static public bool PackOrExtractZIP (IEnumerable enumerator, string destinationFolder, bool bExtract)
		{
			if (bExtract)
			{
				foreach (object _element in enumerator)
				{
					string _FileName = _element.ToString();
					if (!ExtractZipFile (_FileName, destinationFolder))
						return false;
				}
			}
			else
			{
				// Overwrite is passed as true, so the "already exists" check in PackZipFile never
				// applies on this path and an existing archive is overwritten by File.Create.
				if (!PackZipFile (enumerator, destinationFolder, true))
					return false;
			}
			return true;
		}


		/// <summary>
		/// cette méthode crée un fichier archive zip contenant tous les éléments transmis par l'enumérateur
		/// 
		/// 
		/// </summary>
		/// <param name="zipFileName">
		/// Fichier zip à créer 
		/// </param>
		/// <param name="aArrayList">
		/// arraylist contenant les éléments à sauver
		/// éléments peuvent être des dossiers ou des fichiers
		/// </param>
		static public TError Zip (string zipFileName, string sourceFileName, IEnumerable aArrayList)
		{
			// A false result becomes an exception, so a direct caller only ever gets errorNone
			// back. ThreadZip maps the exception to errorAbort.
			if (!PackOrExtractZIP (aArrayList, zipFileName, false))
			{
				LoggerClient.Log.LogError ("NZip", new string[]{"Zip operation failed."});
				throw new Exception ("Failed to zip item " + zipFileName);
			}
			return TError.errorNone;
		}
		/// <summary>
		/// cette méthode extrait le contenu d'un fichier archive zip dans le dossier indiqué
		/// 
		/// 
		/// </summary>
		/// <param name="zipFileName">
		/// Fichier zip à extraire 
		/// </param>
		static public TError UnZip (string zipFileName, string sourceFolder)
		{
			ArrayList _zipFiles = new ArrayList();
			// Wrapping the single archive in a list lets it go through the same enumerable path
			// that packing uses.
			_zipFiles.Add (zipFileName);
			if (!PackOrExtractZIP (_zipFiles, sourceFolder, true))
			{
				LoggerClient.Log.LogError ("NZip", new string[]{"Unzip operation failed."});
				LoggerClient.Log.LogError ("NZip", new string[]{"Failed to unzip zip file :" + zipFileName + " to destination :" + sourceFolder});
				// The destination is included in the message because extraction failures depend on
				// both paths.
				throw new Exception ("Failed to unzip zip file :" + zipFileName + " to destination :" + sourceFolder);
			}
			return TError.errorNone;
		}
		#endregion static methods
	}
}
