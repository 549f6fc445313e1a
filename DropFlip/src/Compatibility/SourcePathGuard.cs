using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace DropFlip.Compatibility;

/// <summary>
/// Keeps every write out of the car's source folders, and fingerprints a folder so a run can show
/// it changed nothing there.
/// </summary>
public static class SourcePathGuard {
	/// <summary>
	/// Throws InvalidDataException when the destination is a protected root or lies under one: by
	/// its own path, after "..", through a junction or symlink ancestor, or as an existing file with
	/// more than one hard link. Empty roots are skipped.
	/// </summary>
	public static void EnsureOutside(IEnumerable<string> protectedRoots, string destination) {
		var roots = protectedRoots.Where(static r => !string.IsNullOrWhiteSpace(r)).Select(Path.GetFullPath).SelectMany(static r => new[] { r, Resolve(r) }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
		var full = Path.GetFullPath(destination);
		if (new[] { full, Resolve(full) }.Any(d => roots.Any(r => Within(d, r)))) throw new InvalidDataException("Choose an output folder outside the car's source folders: " + full);
		if (File.Exists(full) && LinkCount(full) > 1) throw new InvalidDataException("The output file is a hard link and may share a source file: " + full);
	}

	/// <summary>
	/// Every file under root, recursively: path relative to root → SHA-256.
	/// </summary>
	public static Dictionary<string, string> Snapshot(string root) =>
		Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).ToDictionary(f => Path.GetRelativePath(root, f), Hash);

	/// <summary>
	/// Added, removed and changed entries as sorted lines; empty when nothing changed.
	/// </summary>
	public static string[] Changes(IReadOnlyDictionary<string, string> before, IReadOnlyDictionary<string, string> after) =>
		before.Keys.Where(k => !after.ContainsKey(k)).Select(static k => "Removed: " + k)
			.Concat(after.Keys.Where(k => !before.ContainsKey(k)).Select(static k => "Added: " + k))
			.Concat(before.Keys.Where(k => after.TryGetValue(k, out var now) && now != before[k]).Select(static k => "Changed: " + k))
			.Order(StringComparer.Ordinal).ToArray();

	/// <summary>
	/// Upper-case hex SHA-256 of the file's bytes.
	/// </summary>
	public static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

	static bool Within(string path, string root) {
		root = root.TrimEnd('\\', '/');
		return path.Equals(root, StringComparison.OrdinalIgnoreCase) || (path.StartsWith(root, StringComparison.OrdinalIgnoreCase) && path.Length > root.Length && path[root.Length] is '\\' or '/');
	}

	/// <summary>
	/// The path with its deepest existing ancestor replaced by that ancestor's real location, so
	/// links on the way are followed. The path comes back unchanged when it cannot be resolved.
	/// </summary>
	static string Resolve(string path) {
		var existing = path; var rest = "";
		while (!Directory.Exists(existing) && !File.Exists(existing)) {
			var parent = Path.GetDirectoryName(existing);
			if (parent is null) return path;
			rest = Path.Combine(Path.GetFileName(existing), rest); existing = parent;
		}
		var real = RealPath(existing);
		return real is null ? path : Path.Combine(real, rest).TrimEnd('\\', '/');
	}

	static bool Windows => Environment.OSVersion.Platform == PlatformID.Win32NT;

	static string? RealPath(string path) {
		if (!Windows) {
			var resolved = realpath(path, IntPtr.Zero);
			if (resolved == IntPtr.Zero) return null;
			try { return Marshal.PtrToStringAnsi(resolved); } finally { free(resolved); }
		}
		using var handle = Open(path);
		if (handle.IsInvalid) return null;
		var buffer = new StringBuilder(1024);
		var length = GetFinalPathNameByHandle(handle, buffer, buffer.Capacity, 0);
		if (length == 0 || length >= buffer.Capacity) return null;
		var text = buffer.ToString();
		return text.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) ? @"\\" + text.Substring(8) : text.StartsWith(@"\\?\", StringComparison.Ordinal) ? text.Substring(4) : text;
	}

	static long LinkCount(string path) {
		if (!Windows) {
			var buffer = Marshal.AllocHGlobal(256);
			try {
				if (stat(path, buffer) != 0) return 1;
				// struct stat: st_nlink is 8 bytes at offset 16 on x86-64, 4 bytes at offset 20 on
				// the generic layout (arm64).
				return RuntimeInformation.ProcessArchitecture == Architecture.X64 ? Marshal.ReadInt64(buffer, 16) : Marshal.ReadInt32(buffer, 20);
			} finally { Marshal.FreeHGlobal(buffer); }
		}
		using var handle = Open(path);
		return !handle.IsInvalid && GetFileInformationByHandle(handle, out var info) ? info.NumberOfLinks : 1;
	}

	static SafeFileHandle Open(string path) => CreateFile(path, 0, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero);

	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	struct FileInformation {
		public uint Attributes; public long Created, Accessed, Written; public uint VolumeSerial, SizeHigh, SizeLow, NumberOfLinks, IndexHigh, IndexLow;
	}

	[DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
	static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
	[DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
	static extern int GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path, int length, uint flags);
	[DllImport("kernel32", SetLastError = true)]
	static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation information);
	[DllImport("libc", SetLastError = true)]
	static extern IntPtr realpath(string path, IntPtr resolved);
	[DllImport("libc")]
	static extern void free(IntPtr pointer);
	[DllImport("libc", SetLastError = true)]
	static extern int stat(string path, IntPtr buffer);
}
