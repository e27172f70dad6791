using System;

namespace LFilePath
{
	/// <summary>
	/// Tells PropEditorFilePath which dialog to show for a file path property: its title, its
	/// filter pattern (as "Text files|*.txt|All files|*.*"), and whether it picks a file to save.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class FilePathAttribute : Attribute
	{
		public string Title { get; set; }
		public string Pattern { get; set; }
		public bool SaveFile { get; set; }
	}
}
