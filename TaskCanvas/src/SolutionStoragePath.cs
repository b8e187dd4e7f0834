/*
 * Chooses where a solution's settings file is saved and loaded, trying three places in order: a
 * hashed file in a per-user directory named in the registry, a file in the solution's versioned
 * .vs folder, then a file beside the solution. Saving takes the first place that can be formed;
 * loading takes the first file that exists.
 */
using EnvDTE80;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace TaskCanvas
{
	/// <summary>
	/// Finds where to save/load Solution settings file.
	/// Uses the common solution settings directory from the registry (if set),
	/// or the directory in Solution .vs subdir (if it exists),
	/// or the location of the Solution file.
	/// </summary>
	class SolutionStoragePath
	{
		EnvDTE80.DTE2 dte;

		string solutionFileExtension = null;
		string commonFileExtension = null;

		public SolutionStoragePath(EnvDTE80.DTE2 dte, string solutionFileExtension, string commonFileExtension)
		{
			this.dte = dte;
			this.solutionFileExtension = solutionFileExtension;
			this.commonFileExtension = commonFileExtension;
		}

		public string FindSavePath()
		{
			string file = GetCommonSolutionSettingsFile();
			if (file == null)
			{
				file = GetVSSubdirFile();
				if (file == null)
				{
					file = GetSolutionRootFile();
				}
			}
			// The chosen directory, such as the registry one, may not exist yet, so it is created
			// before the path is returned.
			CreateDirectoryForFile(file);

			return file;
		}

		public string FindLoadPath()
		{
			// Unlike saving, each candidate must already exist; null means no settings file was
			// found.
			string file = GetCommonSolutionSettingsFile();
			if (file != null && File.Exists(file))
				return file;

			file = GetVSSubdirFile();
			if (file != null && File.Exists(file))
				return file;

			file = GetSolutionRootFile();
			if (file != null && File.Exists(file))
				return file;

			return null;
		}

		private string GetSolutionRootFile()
		{
			return Path.ChangeExtension(dte.Solution.FullName, solutionFileExtension);
		}

		private string GetCommonSolutionSettingsFile()
		{
			string directory = GetCommonSolutionSettingsDir();
			if (directory != null)
				return Path.Combine(directory, GetStringHash(dte.Solution.FullName.ToUpperInvariant()) + commonFileExtension);
			return null;
		}

		private string GetCommonSolutionSettingsDir()
		{
			try
			{
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Jordan Example\\Tabs Studio"))
					return key.GetValue("SolutionSettingsDir") as string;
			}
			catch (Exception) { }

			return null;
		}

		private string GetVSSubdirFile()
		{
			string dir = GetVSSubdir();
			if (dir != null)
				return Path.Combine(dir, "TabsStudio." + solutionFileExtension);
			return null;
		}

		private string GetVSSubdir()
		{
			string solutionFileName = Path.GetFileNameWithoutExtension(dte.Solution.FullName);
			// For example, C:\src\App.sln with version "17.0" gives C:\src\.vs\App\v17.
			string subPath = ".vs\\" + solutionFileName + "\\v" + dte.Version.Substring(0, 2);
			string path = Path.Combine(Path.GetDirectoryName(dte.Solution.FullName), subPath);
			if (!Directory.Exists(path))
				return null;
			return path;
		}

		private static string GetStringHash(string s)
		{
			SHA1 sha1 = new SHA1CryptoServiceProvider();
			// The UTF-16 bytes are hashed and written as 40 hex characters without dashes.
			return BitConverter.ToString(sha1.ComputeHash(Encoding.Unicode.GetBytes(s))).Replace("-", "");
		}

		private static void CreateDirectoryForFile(string file)
		{
			string dir = Path.GetDirectoryName(file);

			if (!Directory.Exists(dir))
				Directory.CreateDirectory(dir);
		}
	}
}
