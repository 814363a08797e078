namespace FKControlPanel
{
	/// <summary>
	/// File attributes handed to SHGetFileInfo.
	/// </summary>
	public enum FILE_ATTRIBUTE : uint
	{
		NORMAL = 0x80
	}
}
