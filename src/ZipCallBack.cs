using NCommon;

namespace NZip
{
	/// <summary>
	/// Called by the worker thread of CZip when its job ends
	/// </summary>
	public delegate void ZipCallBack (TError aError);
}
