/*
 * Implements IFileSystem by passing each call straight to System.IO File and Directory, and any
 * exception those calls raise reaches the caller unchanged.
 */
using System.IO;

namespace FileSystemAccess;

internal class FileSystemAdapter : IFileSystem
{
	public bool FileExists(string path)
	{
		return File.Exists(path);
	}

	public void DeleteFile(string path)
	{
		File.Delete(path);
	}

	public bool DirectoryExists(string path)
	{
		return Directory.Exists(path);
	}

	public void CreateDirectory(string path)
	{
		Directory.CreateDirectory(path);
	}

	public string ReadAllText(string path)
	{
		return File.ReadAllText(path);
	}

	public void WriteAllText(string path, string contents)
	{
		File.WriteAllText(path, contents);
	}

	public void CopyFile(string sourcePath, string destinationPath, bool overwrite)
	{
		File.Copy(sourcePath, destinationPath, overwrite);
	}

	public void DeleteDirectory(string path, bool recursive)
	{
		Directory.Delete(path, recursive);
	}

	/// <summary>
	/// Unlike DeleteDirectory, this skips a missing directory, and an existing one is removed with
	/// all its contents.
	/// </summary>
	public void DeleteDirectoryIfExists(string path)
	{
		if (Directory.Exists(path))
		{
			Directory.Delete(path, recursive: true);
		}
	}
}
