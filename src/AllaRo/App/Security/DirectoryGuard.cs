using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace App.Security {
	/// <summary>
	/// Pins folders and files by their object identity (volume and file index), so that a folder
	/// or file swapped, renamed or replaced by a link between two steps is noticed.
	/// </summary>
	internal static class DirectoryGuard {
		private const UInt32 FileReadAttributes = 0x80;
		private const UInt32 GenericRead = 0x80000000;
		private const UInt32 Delete = 0x10000;
		private const UInt32 ShareRead = 1, ShareWrite = 2;
		private const UInt32 OpenExisting = 3;
		private const UInt32 BackupSemantics = 0x02000000, OpenReparsePoint = 0x00200000;
		private const UInt32 AttributeDirectory = 0x10, AttributeReparsePoint = 0x400;

		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		private struct FileInformation {
			internal UInt32 Attributes; internal Int64 Creation; internal Int64 Access; internal Int64 Write; internal UInt32 Volume;
			internal UInt32 SizeHigh; internal UInt32 SizeLow; internal UInt32 Links; internal UInt32 IndexHigh; internal UInt32 IndexLow;
		}
		[StructLayout(LayoutKind.Sequential)]
		private struct DispositionInformation { [MarshalAs(UnmanagedType.U1)] internal Boolean DeleteFile; }

		[DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern SafeFileHandle CreateFile(String path, UInt32 access, UInt32 share, IntPtr attributes, UInt32 disposition, UInt32 flags, IntPtr template);
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern Boolean GetFileInformationByHandle(SafeFileHandle file, out FileInformation information);
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern Boolean SetFileInformationByHandle(SafeFileHandle file, Int32 kind, ref DispositionInformation information, UInt32 size);

		/// <summary>The identity of an open file or folder: its volume and file index.</summary>
		internal sealed class FileIdentity {
			internal readonly UInt32 Volume;
			internal readonly UInt64 Index;
			internal readonly Boolean Directory;
			internal FileIdentity(UInt32 volume, UInt64 index, Boolean directory) { Volume = volume; Index = index; Directory = directory; }
			internal Boolean Same(FileIdentity other) { return other != null && Volume == other.Volume && Index == other.Index && Directory == other.Directory; }
		}

		/// <summary>
		/// Holds a handle on each pinned folder, shared for reading and writing but not for
		/// deletion, so a pinned folder cannot be renamed or removed while the transaction lasts.
		/// </summary>
		internal sealed class FileTransaction : IDisposable {
			private readonly Boolean create;
			private readonly List<KeyValuePair<String, SafeFileHandle>> handles = new List<KeyValuePair<String, SafeFileHandle>>();
			private readonly List<FileIdentity> identities = new List<FileIdentity>();

			internal FileTransaction(Boolean create) { this.create = create; }

			/// <summary>Pins a folder, creating it first when the transaction may create.</summary>
			internal void Pin(String path) {
				String fullPath = Path.GetFullPath(path);
				if (create && !System.IO.Directory.Exists(fullPath))
					System.IO.Directory.CreateDirectory(fullPath);
				SafeFileHandle handle = OpenDirectory(fullPath);
				try {
					FileIdentity identity = Identify(handle);
					if (!identity.Directory)
						throw new IOException(fullPath);
					handles.Add(new KeyValuePair<String, SafeFileHandle>(fullPath, handle));
					identities.Add(identity);
				} catch { handle.Dispose(); throw; }
			}

			/// <summary>Re-opens every pinned path; false if any now names another object.</summary>
			internal Boolean IsUnchanged() {
				try {
					for (Int32 i = 0; i < handles.Count; i++) {
						using (SafeFileHandle current = OpenDirectory(handles[i].Key)) {
							if (!identities[i].Same(Identify(current)) || !identities[i].Same(Identify(handles[i].Value)))
								return false;
						}
					}
					return true;
				} catch { return false; }
			}

			public void Dispose() {
				foreach (KeyValuePair<String, SafeFileHandle> pin in handles)
					pin.Value.Dispose();
				handles.Clear();
				identities.Clear();
			}
		}

		/// <summary>Checks a folder before use: it must be a real folder, not a link or junction.</summary>
		internal static void RequireDirectory(String path) {
			using (SafeFileHandle handle = OpenDirectory(Path.GetFullPath(path))) {
				if (!Identify(handle).Directory)
					throw new IOException(path);
			}
		}

		/// <summary>Opens a regular file for reading without following a link; others may only read it.</summary>
		internal static FileStream OpenFile(String path) {
			SafeFileHandle handle = Open(path, GenericRead, ShareRead, OpenReparsePoint);
			try {
				if (Identify(handle).Directory)
					throw new IOException(path);
				return new FileStream(handle, FileAccess.Read);
			} catch { handle.Dispose(); throw; }
		}

		/// <summary>The identity of a folder, opened without following a link.</summary>
		internal static FileIdentity IdentifyDirectory(String path) {
			using (SafeFileHandle handle = OpenDirectory(Path.GetFullPath(path)))
				return Identify(handle);
		}

		internal static FileIdentity Identify(FileStream stream) {
			return Identify(stream.SafeFileHandle);
		}

		/// <summary>
		/// Deletes the path (a file or an empty folder) only if it still names the same object: the
		/// identity is compared on the handle that then marks it for deletion, so nothing can be
		/// swapped in between.
		/// </summary>
		internal static void DeleteIfSame(String path, FileIdentity expected) {
			using (SafeFileHandle handle = Open(path, Delete | FileReadAttributes, ShareRead | ShareWrite, OpenReparsePoint | (expected != null && expected.Directory ? BackupSemantics : 0))) {
				if (!Identify(handle).Same(expected))
					throw new IOException(path);
				DispositionInformation disposition = new DispositionInformation { DeleteFile = true };
				if (!SetFileInformationByHandle(handle, 4, ref disposition, (UInt32)Marshal.SizeOf(typeof(DispositionInformation))))
					throw new Win32Exception(Marshal.GetLastWin32Error());
			}
		}

		private static SafeFileHandle OpenDirectory(String path) {
			return Open(path, FileReadAttributes, ShareRead | ShareWrite, BackupSemantics | OpenReparsePoint);
		}

		private static SafeFileHandle Open(String path, UInt32 access, UInt32 share, UInt32 flags) {
			SafeFileHandle handle = CreateFile(path, access, share, IntPtr.Zero, OpenExisting, flags, IntPtr.Zero);
			if (handle.IsInvalid) {
				Int32 error = Marshal.GetLastWin32Error();
				handle.Dispose();
				throw new Win32Exception(error);
			}
			return handle;
		}

		/// <summary>A link or junction is refused rather than identified.</summary>
		private static FileIdentity Identify(SafeFileHandle handle) {
			FileInformation information;
			if (!GetFileInformationByHandle(handle, out information))
				throw new Win32Exception(Marshal.GetLastWin32Error());
			if ((information.Attributes & AttributeReparsePoint) != 0)
				throw new IOException();
			return new FileIdentity(information.Volume, ((UInt64)information.IndexHigh << 32) | information.IndexLow, (information.Attributes & AttributeDirectory) != 0);
		}
	}
}
