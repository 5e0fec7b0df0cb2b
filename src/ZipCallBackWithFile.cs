using NCommon;

namespace NZip
{
	/// <summary>
	/// Called by the worker thread of CZip when its job ends, with the name of the zip file
	/// </summary>
	public delegate void ZipCallBackWithFile (TError aError, string aZipFileName);
}
