/*
 * Splits the first 01f_main_*.ldp file in the current directory into a boot image and a main
 * image. It walks the file as a chain of sections and writes each kind to the path given by the
 * Boot or Main parameter.
 */
using System;
using System.IO.Ports;
using System.Collections.Specialized;
using System.Windows;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using RecoverySD;
using RecoverySD.Core;
using RecoverySD.Actions;

namespace RecoverySD.Actions
{
	public class FirmwareFunctions
	{
		public static void SplitFirmware(System.Collections.Specialized.StringDictionary param)
		{
			var fw_files = Directory.GetFiles(Directory.GetCurrentDirectory(), "01f_main_*.ldp");
			// If no file matches, the method returns without writing anything.
			if (fw_files.Count() == 0)
			{
				return;
			}

			var file = File.ReadAllBytes(fw_files[0]);

			byte[] bootflash = null;
			byte[] mainflash = null;

			uint offset = 0;
			// Each section begins with a header that has a big-endian type at bytes 8–11 and a
			// big-endian size at bytes 12–15. The size covers the whole section, header included,
			// so a section of size 0x100 at offset 0 puts the next header at 0x100.
			while (offset < file.Length)
			{
				// Get section type & size...

				int sec_type = (file[offset + 8] << 24) | (file[offset + 9] << 16) | (file[offset + 10] << 8) | (file[offset + 11]);
				uint sec_size = (uint)((file[offset + 12] << 24) | (file[offset + 13] << 16) | (file[offset + 14] << 8) | (file[offset + 15]));
				// Bit 1 of the type marks a boot section, so type 0x2 goes to boot and 0x1 goes to
				// main. A later section of the same kind replaces an earlier one.
				if ((sec_type & 0x2) > 0)
				{
					bootflash = new byte[sec_size];
					Array.Copy(file, offset, bootflash, 0, sec_size);
				}
				else
				{
					mainflash = new byte[sec_size];
					Array.Copy(file, offset, mainflash, 0, sec_size);
				}
				offset += sec_size;
			}
			// Only the kinds that were found are written. If no boot section was seen, the Boot
			// path is left untouched.
			if (bootflash != null) File.WriteAllBytes(param["Boot"], bootflash);
			if (mainflash != null) File.WriteAllBytes(param["Main"], mainflash);
		}
	}
}
