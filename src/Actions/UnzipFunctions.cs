/*
 * Extracts zip archives with Ionic.Zip into the process's current directory. UnzipAll handles
 * every file that matches a mask, and UnzipFile handles one named archive. Both route extraction
 * through ExtractWithin, which resolves each entry's destination first. It throws an IOException
 * at the first entry that resolves outside the target, and entries extracted before it stay on
 * disk.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using Ionic.Zip;

namespace RecoverySD.Actions
{
	public class UnzipFunctions
	{
        public static void UnzipAll(System.Collections.Specialized.StringDictionary param)
        {
            string current_dir = System.IO.Directory.GetCurrentDirectory();

            // The default mask is *.zip, and the FileMask parameter replaces it.
            string file_mask = "*.zip";
            if (param.ContainsKey("FileMask"))
                file_mask = param["FileMask"];

            string[] filenames = System.IO.Directory.GetFiles(current_dir, file_mask);

            bool separate = false;
            // Only the value "1" enables separate folders. Each archive then goes into a subfolder
            // named after it, so "a.zip" extracts into "<current dir>\a".
            if (param.ContainsKey("Separate"))
                separate = (param["Separate"] == "1");

            foreach (string file in filenames)
            {
                string target_dir = current_dir;
                if (separate)
                {
                    target_dir = System.IO.Path.Combine(current_dir, System.IO.Path.GetFileNameWithoutExtension(file));
                    System.IO.Directory.CreateDirectory(target_dir);
                }
                
                using (ZipFile zip = new ZipFile(file))
                {
                    ExtractWithin(zip, target_dir);
                }
            }
        }
        public static void UnzipFile(System.Collections.Specialized.StringDictionary param)
		{
            string current_dir = System.IO.Directory.GetCurrentDirectory();

            // A missing File key or a file that does not exist returns silently without error.
            if (!param.ContainsKey("File"))
                return;

            if (!System.IO.File.Exists(param["File"]))
                return;

			using (ZipFile zip = new ZipFile(param["File"]))
			{
				ExtractWithin(zip, current_dir);
            }
		}

        private static void ExtractWithin(ZipFile zip, string target_dir)
        {
            string base_path = Path.GetFullPath(target_dir);
            // The trailing separator stops a sibling folder from passing the prefix test. Without
            // it, "C:\out2\x" would match the base "C:\out".
            if (!base_path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                base_path += Path.DirectorySeparatorChar;

            foreach (ZipEntry entry in zip)
            {
                // GetFullPath collapses "..", so the entry "..\x" resolves above the base and
                // fails the case-insensitive prefix check.
                string entry_path = Path.GetFullPath(Path.Combine(base_path, entry.FileName));
                if (!entry_path.StartsWith(base_path, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Archive entry points outside the target directory: " + entry.FileName);
                entry.Extract(target_dir);
            }
        }
	}
}
