namespace OBNELIN.SPICE3.Driver
{
	using System;
	using System.IO;
	using Microsoft.Win32.SafeHandles;

	/// <summary>
	/// Provides a method for ensuring that a file is synchronized on the media.
	/// </summary>
	public static class NativeFile
	{
		/// <summary>
		/// Synchronizes the given file on the media.
		/// </summary>
		/// <param name="fileName"></param>
		public static void Sync(string fileName)
		{
			using (var fs = new NativeFileStream(fileName, FileAccess.Write, FileMode.Open, 0, false))
			{
				fs.Sync();
			}
		}

		/// <summary>
		/// Renames the specified file after moving an existing target file to a backup.
		/// </summary>
		/// <param name="oldFileName">The original name of the file to be renamed.</param>
		/// <param name="newFileName">The new name of the file.</param>
		/// <param name="backupFileName">The name of the backup file.</param>
		public static void RenameWithBackup(string oldFileName, string newFileName, string backupFileName)
		{
			try
			{
				// If the target file does not exist yet, the move to the backup fails and the
				// exception is ignored on purpose, so the rename that follows still happens.
				File.Move(newFileName, backupFileName, true);
			}
			catch (Exception)
			{
			}

			// The new file is synced after the rename so that its contents are on the media before
			// the method returns.
			File.Move(oldFileName, newFileName, true);
			Sync(newFileName);
		}
	}
}
