namespace NCommon
{
	/// <summary>
	/// Result of a zip or unzip job, as reported to the callbacks of CZip
	/// </summary>
	public enum TError
	{
		errorNone,
		errorAbort
	}
}
