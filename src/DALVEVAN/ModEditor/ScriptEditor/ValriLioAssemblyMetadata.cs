/*
 * Reads managed-assembly metadata without loading the assembly, through
 * System.Reflection.Metadata. For each image it keeps a lowercase hex SHA-256 of the bytes, the
 * assembly identity, the sorted full names of its references, and a message naming host character
 * fields the image refers to that the host no longer declares as fields. BuildIndex gathers a main
 * DLL plus the top-level DLLs in the given directories. ReadPackage gathers the runtime DLLs
 * inside a zip. Both key the results by simple name, ignoring case, and throw when two images
 * share a name but differ in identity or hash.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;

namespace DALVEVAN.ModEditor.ScriptEditor;

/// <summary>
/// 从程序集元数据提取 Host 兼容性信息，避免用完整 AssemblyLoadContext 验证反复加载内存镜像。
/// </summary>
public sealed class ValriLioAssemblyMetadata
{
	public string Path { get; }

	public string Identity { get; }

	public string SimpleName { get; }

	public string Sha256 { get; }

	public IReadOnlyList<string> References { get; }

	public string HostFieldCompatibilityError { get; }

	private ValriLioAssemblyMetadata(string path, AssemblyName identity, string hash, string[] references, string hostFieldCompatibilityError)
	{
		Path = path;
		Identity = identity.FullName;
		SimpleName = identity.Name;
		Sha256 = hash;
		References = Array.AsReadOnly(references);
		HostFieldCompatibilityError = hostFieldCompatibilityError;
	}

	public static ValriLioAssemblyMetadata Read(string path)
	{
		// FileShare.Read lets other readers keep the file open. The full path becomes the logical
		// path, so paths stored in index entries are comparable.
		using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		return Read(stream, System.IO.Path.GetFullPath(path));
	}

	public static ValriLioAssemblyMetadata Read(Stream stream, string logicalPath)
	{
		// Zip entry streams cannot seek, and both hashing and PEReader need to rewind. A copy in
		// memory is hashed instead, and the method recurses on it.
		if (!stream.CanSeek)
		{
			using var buffered = new MemoryStream();
			stream.CopyTo(buffered);
			buffered.Position = 0L;
			return Read(buffered, logicalPath);
		}
		stream.Position = 0L;
		// HashData reads to the end of the stream, so the position is reset afterwards to let
		// PEReader start at offset zero.
		string hashValue = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
		stream.Position = 0L;
		// LeaveOpen means the caller's using statement, not the PEReader, disposes the stream.
		using var pe = new PEReader(stream, PEStreamOptions.LeaveOpen);
		if (!pe.HasMetadata) throw new BadImageFormatException("Mod DLL 不是托管程序集：" + logicalPath);
		var reader = pe.GetMetadataReader();
		if (!reader.IsAssembly) throw new BadImageFormatException("Mod DLL 缺少程序集清单：" + logicalPath);
		// An empty string means nothing was found. The message is stored rather than thrown, so
		// callers decide whether to reject the image.
		string hostFieldCompatibilityError = FindLegacyCharacterFields(reader);
		var definition = reader.GetAssemblyDefinition();
		// An assembly definition always stores the full public key, so fullKey is true.
		var identity = CreateName(reader.GetString(definition.Name), definition.Version, reader.GetString(definition.Culture), reader.GetBlobBytes(definition.PublicKey), true);
		var references = new List<string>();
		foreach (var handle in reader.AssemblyReferences)
		{
			var reference = reader.GetAssemblyReference(handle);
			// A reference stores either a full key or a token, and the PublicKey flag says which
			// one.
			references.Add(CreateName(reader.GetString(reference.Name), reference.Version, reader.GetString(reference.Culture), reader.GetBlobBytes(reference.PublicKeyOrToken), (reference.Flags & AssemblyFlags.PublicKey) != 0).FullName);
		}
		// Ordinal sorting makes References independent of metadata table order.
		return new ValriLioAssemblyMetadata(logicalPath, identity, hashValue, references.OrderBy(value => value, StringComparer.Ordinal).ToArray(), hostFieldCompatibilityError);
	}

	/// <summary>
	/// 原版字符角色由 C# 字段改为属性后，旧 Mod DLL 仍会在 IL 中存在对字段的成员引用；不实例化角色即可在缓存构建/导出前拒绝会
	/// run 期抛 MissingFieldException 的旧镜像。
	/// </summary>
	private static string FindLegacyCharacterFields(MetadataReader reader)
	{
		var missing = new SortedSet<string>(StringComparer.Ordinal);
		var hostCharacter = typeof(TowerDefenseCharacterInstance);
		string? hostAssemblyName = hostCharacter.Assembly.GetName().Name;
		foreach (MemberReferenceHandle handle in reader.MemberReferences)
		{
			var member = reader.GetMemberReference(handle);
			// Field references on generic instantiations or other parent kinds are skipped.
			if (member.GetKind() != MemberReferenceKind.Field || member.Parent.Kind != HandleKind.TypeReference) continue;
			string typeName = reader.GetString(member.Name);
			// Despite its name, typeName holds the member name.
			if (typeName is not ("invincible" or "canBeCollection" or "sleep"))
				continue;
			var typeRef = reader.GetTypeReference((TypeReferenceHandle)member.Parent);
			// The type must match by name and namespace and be scoped directly to an assembly
			// reference. Nested types have a TypeReference scope and fall through here.
			if (reader.GetString(typeRef.Name) != hostCharacter.Name ||
				reader.GetString(typeRef.Namespace) != (hostCharacter.Namespace ?? "") ||
				typeRef.ResolutionScope.Kind != HandleKind.AssemblyReference)
			{
				continue;
			}
			var assemblyRef = reader.GetAssemblyReference((AssemblyReferenceHandle)typeRef.ResolutionScope);
			if (reader.GetString(assemblyRef.Name) != hostAssemblyName) continue;
			// GetField with default binding finds only public fields. The SortedSet reports a name
			// once, however many references it has.
			if (hostCharacter.GetField(typeName) == null) missing.Add(hostCharacter.Name + "." + typeName);
		}
		return missing.Count == 0
			? ""
			: "Mod DLL 引用了本体已改为属性的旧字段：" + string.Join("、", missing) + "。请作者使用当前游戏程序集重新编译 Mod。";
	}

	/// <summary>
	/// With a full key, AssemblyName derives the token itself. An empty key explicitly sets an
	/// empty token, so the token is set rather than left unset.
	/// </summary>
	private static AssemblyName CreateName(string name, Version? version, string? culture, byte[] key, bool fullKey)
	{
		var result = new AssemblyName { Name = name, Version = version, CultureName = culture };
		if (key.Length > 0)
		{
			if (fullKey) result.SetPublicKey(key);
			else result.SetPublicKeyToken(key);
		}
		else result.SetPublicKeyToken(Array.Empty<byte>());
		return result;
	}

	public static bool SameIdentity(AssemblyName requested, AssemblyName candidate)
	{
		// A request without a version matches any version. Name and culture ignore case, and a
		// missing token counts as empty.
		return string.Equals(requested.Name, candidate.Name, StringComparison.OrdinalIgnoreCase) &&
			(requested.Version == null || requested.Version == candidate.Version) &&
			string.Equals(requested.CultureName ?? "", candidate.CultureName ?? "", StringComparison.OrdinalIgnoreCase) &&
			(requested.GetPublicKeyToken() ?? Array.Empty<byte>()).SequenceEqual(candidate.GetPublicKeyToken() ?? Array.Empty<byte>());
	}

	public static IReadOnlyDictionary<string, ValriLioAssemblyMetadata> BuildIndex(string mainPath, IEnumerable<string> roots)
	{
		// The main path is seeded so it is indexed even when it lies outside the roots.
		// Case-insensitive matching merges the same file reached twice.
		var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { System.IO.Path.GetFullPath(mainPath) };
		// Null roots are treated as none, and blank or missing directories are skipped.
		foreach (string root in roots ?? Array.Empty<string>())
		{
			if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) continue;
			foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly)
				.Where(path => string.Equals(System.IO.Path.GetExtension(path), ".dll", StringComparison.OrdinalIgnoreCase)))
			{
				paths.Add(System.IO.Path.GetFullPath(file));
			}
		}
		var index = new Dictionary<string, ValriLioAssemblyMetadata>(StringComparer.OrdinalIgnoreCase);
		// Ordinal order makes the kept entry and the paths in error messages deterministic.
		foreach (string path in paths.OrderBy(value => value, StringComparer.Ordinal))
		{
			// Any unreadable or unmanaged DLL throws here and aborts the whole index.
			var metadata = Read(path);
			if (index.TryGetValue(metadata.SimpleName, out var existing))
			{
				if (!string.Equals(existing.Identity, metadata.Identity, StringComparison.Ordinal) ||
					!string.Equals(existing.Sha256, metadata.Sha256, StringComparison.Ordinal))
				{
					throw new InvalidDataException($"同一 Mod 内存在不同的同名程序集 '{metadata.SimpleName}'：{existing.Path} / {path}");
				}
			}
			else index.Add(metadata.SimpleName, metadata);
		}
		return new ReadOnlyDictionary<string, ValriLioAssemblyMetadata>(index);
	}

	public static IReadOnlyDictionary<string, ValriLioAssemblyMetadata> ReadPackage(string path)
	{
		using var archive = ZipFile.OpenRead(path);
		var result = new Dictionary<string, ValriLioAssemblyMetadata>(StringComparer.OrdinalIgnoreCase);
		foreach (ZipArchiveEntry entry in archive.Entries)
		{
			// Backslash separators are normalized so the prefix checks match.
			string entryName = entry.FullName.Replace('\\', '/');
			bool isMain = entryName == "Runtime/ModAssembly.dll";
			// The prefix test also accepts DLLs in subfolders below Dependencies.
			if (!isMain && !(entryName.StartsWith("Runtime/Dependencies/", StringComparison.Ordinal) && entryName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
				continue;
			// The limit is 64 × 1024 × 1024 = 67,108,864 bytes, checked against the entry's
			// declared uncompressed length.
			if (entry.Length > 64L * 1024 * 1024) throw new InvalidDataException("程序集超过包内大小限制：" + entryName);
			using var entryStream = entry.Open();
			var metadata = Read(entryStream, entryName);
			if (result.TryGetValue(metadata.SimpleName, out var existing) &&
				(existing.Identity != metadata.Identity || existing.Sha256 != metadata.Sha256))
			{
				throw new InvalidDataException("同一包中存在不同的同名程序集：" + metadata.SimpleName);
			}
			// For identical duplicates, the main assembly replaces a dependency copy. Otherwise
			// the first copy found stays.
			if (existing == null || isMain) result[metadata.SimpleName] = metadata;
		}
		return new ReadOnlyDictionary<string, ValriLioAssemblyMetadata>(result);
	}
}
