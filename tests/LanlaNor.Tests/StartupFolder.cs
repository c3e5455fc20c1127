using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace LanlaNor.Tests
{
	/// <summary>
	/// The store keeps its files under Application.StartupPath, which under the test host is the
	/// host's folder rather than the test output: the Media the code reads is copied there first,
	/// and what the tests made there is removed afterwards.
	/// </summary>
	static class StartupFolder
	{
		static readonly List<string> copied = new List<string>();

		public static string Media
		{
			get { return Path.Combine(Application.StartupPath, "Media"); }
		}

		static bool IsOutputFolder
		{
			get { return Path.GetFullPath(Application.StartupPath).TrimEnd('/', '\\') == Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('/', '\\'); }
		}

		public static void CopyMedia(string folder)
		{
			string target = Path.Combine(Media, folder);
			if (IsOutputFolder || Directory.Exists(target))
			{
				return;
			}
			string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Media", folder);
			foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
			{
				string targetFile = Path.Combine(target, file.Substring(source.Length + 1));
				Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
				File.Copy(file, targetFile, true);
			}
			copied.Add(target);
		}

		public static void Clean()
		{
			if (IsOutputFolder)
			{
				return;
			}
			List<string> made = new List<string>(copied);
			made.Add(Path.Combine(Media, "Animation Data"));
			foreach (string folder in new string[] { "Base Data Set", "Base Data Set Spare", "Play Sets" })
			{
				made.Add(Path.Combine(Media, "Animation Play Data", folder));
			}
			foreach (string folder in made)
			{
				if (Directory.Exists(folder))
				{
					Directory.Delete(folder, true);
				}
			}
			copied.Clear();
			foreach (string folder in new string[] { Path.Combine(Media, "Animation Play Data"), Media })
			{
				if (Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == 0)
				{
					Directory.Delete(folder);
				}
			}
		}
	}
}
