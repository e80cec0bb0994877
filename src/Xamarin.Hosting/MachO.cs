/*
 * Minimal Mach-O reader that returns the load commands of each architecture slice, decoding only
 * weak dylib commands into their library name. Read checks for a fat (universal) header and reads
 * every slice at its offset; otherwise it treats the whole file as one slice. ReadFile picks the
 * word size and byte order from the slice's magic and walks the commands by their size fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Xamarin.Hosting {
	public static class MachO {
		public enum LoadCommands : uint {
			LoadWeakDylib = 0x80000018,
		}

		const uint MH_MAGIC = 0xfeedface;
		const uint MH_CIGAM = 0xcefaedfe;
		const uint MH_MAGIC_64 = 0xfeedfacf;
		const uint MH_CIGAM_64 = 0xcffaedfe;
		const uint FAT_CIGAM = 0xbebafeca; // FAT_MAGIC (0xcafebabe, big-endian) read as little-endian

		public static IEnumerable<MachOFile> Read (string path)
		{
			using (var reader = new BinaryReader (File.OpenRead (path))) {
				var rv = new List<MachOFile> ();
				if (reader.ReadUInt32 () == FAT_CIGAM) {
					// Fat headers are big-endian, so the slice count and offsets are read with
					// byte reversal.
					var count = ReadUInt32 (reader, true);
					var offsets = new List<uint> ();
					for (var i = 0; i < count; i++) {
						// Each fat_arch entry is 20 bytes after the 8-byte fat header, and its
						// offset field is 8 bytes into the entry. For example, entry 1's offset is
						// at 8 + 20 + 8 = 36.
						reader.BaseStream.Position = 8 + i * 20 + 8; // fat_arch: cputype, cpusubtype, offset, size, align
						offsets.Add (ReadUInt32 (reader, true));
					}
					// Offsets are collected first because ReadFile moves the shared stream
					// position.
					foreach (var offset in offsets)
						rv.Add (ReadFile (reader, offset));
				} else {
					rv.Add (ReadFile (reader, 0));
				}
				return rv;
			}
		}

		static uint ReadUInt32 (BinaryReader reader, bool bigEndian)
		{
			var value = reader.ReadUInt32 ();
			return bigEndian ? System.Buffers.Binary.BinaryPrimitives.ReverseEndianness (value) : value;
		}

		static MachOFile ReadFile (BinaryReader reader, long start)
		{
			reader.BaseStream.Position = start;
			var magic = reader.ReadUInt32 ();
			bool swap, is64;
			switch (magic) {
			case MH_MAGIC: swap = false; is64 = false; break;
			case MH_CIGAM: swap = true; is64 = false; break;
			case MH_MAGIC_64: swap = false; is64 = true; break;
			case MH_CIGAM_64: swap = true; is64 = true; break;
			default:
				throw new FormatException (string.Format ("The file at offset {0} is not a Mach-O file (magic: 0x{1:x}).", start, magic));
			}
			var file = new MachOFile ();
			// ncmds follows magic, cputype, cpusubtype and filetype, 16 bytes into the header.
			reader.BaseStream.Position = start + 16; // magic, cputype, cpusubtype, filetype
			var ncmds = ReadUInt32 (reader, swap);
			// Load commands start right after the header, which is 28 bytes for 32-bit and 32
			// bytes for 64-bit (it adds a reserved field).
			var position = start + (is64 ? 32 : 28);
			for (var i = 0; i < ncmds; i++) {
				reader.BaseStream.Position = position;
				// Every command except a weak dylib is kept as a plain LoadCommand carrying only
				// its type.
				var command = (LoadCommands) ReadUInt32 (reader, swap);
				var size = ReadUInt32 (reader, swap);
				var lc = new LoadCommand ();
				if (command == LoadCommands.LoadWeakDylib) {
					var nameOffset = ReadUInt32 (reader, swap);
					// The name offset counts from the start of the command. The name runs to the
					// first NUL, or to the end of the command when there is none.
					reader.BaseStream.Position = position + nameOffset;
					var bytes = reader.ReadBytes ((int) (size - nameOffset));
					var length = Array.IndexOf (bytes, (byte) 0);
					lc = new DylibLoadCommand { name = Encoding.UTF8.GetString (bytes, 0, length < 0 ? bytes.Length : length) };
				}
				lc.Command = command;
				file.load_commands.Add (lc);
				// The next command begins size bytes after this one.
				position += size;
			}
			return file;
		}
	}

	public class MachOFile {
		public List<LoadCommand> load_commands = new List<LoadCommand> ();
	}

	public class LoadCommand {
		public MachO.LoadCommands Command;
	}

	public class DylibLoadCommand : LoadCommand {
		public string name;
	}
}
