/*
 * Recursively copies a directory tree, creating destination folders as needed and never replacing
 * existing files. CopySrc can copy one named file first and filters files by exact name at every
 * level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ionic.Zip;
using System.IO;
using RecoverySD.IO;
using Microsoft.Win32.SafeHandles;

namespace RecoverySD.Actions
{
    static public class CopyFunctions
    {
     
        /// <summary>
        /// Copies into dstdir under the source's file name; an existing target is left untouched
        /// unless bOverwrite is true.
        /// </summary>
        static void CopyFileToDir(string filename, string dstdir, bool bOverwrite = false)
        {
            var dstname = Path.GetFileName(filename);
            var dstfile = Path.Combine(dstdir, dstname);

            if (File.Exists(dstfile) && bOverwrite == false) return;
            File.Copy(filename, dstfile, true);
        }

        static public void CopySrc(string srcdir, string dstdir, string first, List<string> exclude, List<string> include)
        {
            if (!Directory.Exists(srcdir)) return;

            if (!Directory.Exists(dstdir))
                Directory.CreateDirectory(dstdir);

            var files = Directory.GetFiles(srcdir);

            // The first file is matched case-insensitively; because it then exists in dstdir, the
            // main loop skips it rather than copying it again.
            if (first != null)
            {
                var firstfile = files.FirstOrDefault(x => Path.GetFileName(x).ToLower() == first.ToLower());
                if (firstfile != null)
                    CopyFileToDir(firstfile, dstdir);
            }

            foreach (var file in files)
            {
                // A non-null exclude list wins and include is then ignored; otherwise a non-null
                // include copies only the names it lists.
                if (exclude != null)
                {
                    if (exclude.Count(x => x == Path.GetFileName(file)) > 0) continue;
                }
                else if (include != null && include.Count(x => x == Path.GetFileName(file)) == 0) continue;

                CopyFileToDir(file, dstdir, false);
            }

            foreach (var dir in Directory.GetDirectories(srcdir, "*.*"))
            {
                var leafdir = Path.GetFileName(dir);
                CopySrc(dir, Path.Combine(dstdir, leafdir), first, exclude, include);
            }
        }
    }
}
