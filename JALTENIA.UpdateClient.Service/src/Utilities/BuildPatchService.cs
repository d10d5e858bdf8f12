/*
 * Brings a target directory in line with a manifest, one file entry at a time, using chunk data
 * fetched from a source. DownloadManifest may first clear the directory. It then deletes each
 * entry marked deleted, downloads each missing file whole, and hashes each existing file, patching
 * only when the hash differs. Whole downloads and patches both get their bytes through
 * DownloadChunkAsync, which checks the received data, decrypts it with the manifest key and checks
 * the result. ProgressChanged fires once per entry, and _patchedFilesCount is reset at the start
 * of each run.
 */
using System.Security.Cryptography;
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs.GUS;
using Klukule.IO;
using Microsoft.Extensions.Logging;

namespace JALTENIA.UpdateClient.Service.Utilities;

/// <summary>
/// Each instance is bound to one manifest, one directory and one source, and all of these are fixed
/// at construction.
/// </summary>
internal class BuildPatchService
{
	private readonly ILogger _logger;
	private readonly BuildPatchServiceMode _mode;
	private readonly DirectoryReference _targetDirectory;
	private readonly bool _askForFolderDelete;
	private readonly PublicManifestDto _manifest;
	private readonly IBuildPatchSource _source;

	/// <summary>
	/// Arguments are (entries processed so far, total entries), for example (3, 10) after the third
	/// of ten entries; skipped and deleted entries advance it too.
	/// </summary>
	public event Action<int, int>? ProgressChanged;

	/// <summary>
	/// Consent callback invoked when the existing target directory has to be deleted before a full download.
	/// Returns <c>true</c> to proceed, <c>false</c> to abort. Defaults to auto-deny.
	/// </summary>
	private readonly Func<Task<bool>> _consentHandler;

	/// <summary>
	/// Counts files that were downloaded fresh or found outdated; deleted entries and up-to-date
	/// files are not counted.
	/// </summary>
	private int _patchedFilesCount = 0;

	public int PatchedFileCount => _patchedFilesCount;

	public BuildPatchService(ILogger logger, BuildPatchServiceMode mode, DirectoryReference targetDirectory, bool askForFolderDelete, PublicManifestDto manifest, IBuildPatchSource source, Func<Task<bool>>? consentHandler = null)
	{
		_logger = logger;
		_mode = mode;
		_targetDirectory = targetDirectory;
		_askForFolderDelete = askForFolderDelete;
		_manifest = manifest;
		_source = source;
		// With no handler, consent is refused, so a run that asks before deleting a non-empty
		// folder returns false.
		_consentHandler = consentHandler ?? (() => Task.FromResult(false));
	}

	public async Task<bool> DownloadManifest(CancellationToken cancellationToken)
	{
		_patchedFilesCount = 0;

		// The wipe happens only for a full (non-delta) manifest, when the directory already holds
		// files and the mode is not Repair; Repair keeps existing files so they are hash-checked
		// and patched instead.
		if (!_manifest.IsDelta && DirectoryReference.Exists(_targetDirectory) && DirectoryReference.EnumerateFiles(_targetDirectory).Any() && _mode != BuildPatchServiceMode.Repair)
		{
			if (!_askForFolderDelete)
			{
				DeleteDirectoryRefChecked(_targetDirectory, true, _logger);
			}
			else if (await _consentHandler())
			{
				DeleteDirectoryRefChecked(_targetDirectory, bRecursive: true, _logger);
			}
			else
			{
				// Refusal returns before any file is touched or any progress is reported.
				return false;
			}
		}

		// Recreates the directory after a wipe, and creates it on a first install.
		DirectoryReference.CreateDirectory(_targetDirectory);

		var fileCount = 0;
		foreach (var file in _manifest.Files)
		{
			var fileRef = FileReference.Combine(_targetDirectory, file.FileName);
			// An entry such as "../x" would resolve above the target, so it is logged and skipped,
			// yet it still counts toward progress.
			if (!IsInsideDirectory(fileRef, _targetDirectory))
			{
				_logger.LogError("File {FileName} resolves outside of {TargetDirectory}, skipping", file.FileName, _targetDirectory);
			}
			else if (file.IsDeleted)
			{
				// A deleted file that is already gone needs nothing; it must not be downloaded as a new one.
				if (FileReference.Exists(fileRef))
				{
					_logger.LogInformation("File {FileName} is marked as deleted, removing", file.FileName);
					DeleteFileRefChecked(fileRef, _logger);
				}
			}
			else if (!FileReference.Exists(fileRef))
			{
				_patchedFilesCount++;
				await DownloadFileAsync(file, _targetDirectory, _logger, cancellationToken);
			}
			else
			{
				// The whole file is read into memory for the SHA-1. A size mismatch matters only
				// once the hash differs; it then makes PatchFileAsync download the file whole
				// instead of patching chunks.
				var alreadyExistingFileContent = await FileReference.ReadAllBytesAsync(fileRef, cancellationToken);
				var diskFileHash = SHA1.HashData(alreadyExistingFileContent);
				var reallocate = (ulong)alreadyExistingFileContent.Length != file.FileSize;
				var outdated = !diskFileHash.SequenceEqual(BuildPatchUtils.DecodeHexString(file.FileHash));
				alreadyExistingFileContent = null;
				if (outdated)
				{
					_patchedFilesCount++;
					_logger.LogInformation("File {FileName} is outdated", file.FileName);
					await PatchFileAsync(reallocate, file, _targetDirectory, _logger, cancellationToken);
				}
				else
				{
					_logger.LogInformation("File {FileName} is up to date", file.FileName);
				}
			}

			fileCount++;
			ProgressChanged?.Invoke(fileCount, this._manifest.Files.Count);
		}

		return true;
	}

	/// <summary>
	/// GetFullPath folds ".." segments before the prefix test, and the trailing separator keeps
	/// "C:\game" from matching "C:\games\a.dat". The test ignores case on Windows and is
	/// case-sensitive elsewhere.
	/// </summary>
	private static bool IsInsideDirectory(FileReference fileRef, DirectoryReference directory)
	{
		var basePath = Path.GetFullPath(directory.FullName);
		if (!Path.EndsInDirectorySeparator(basePath)) basePath += Path.DirectorySeparatorChar;
		var fullPath = Path.GetFullPath(fileRef.FullName);
		return fullPath.StartsWith(basePath, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
	}

	/// <summary>
	/// Works in two phases: a sequential read compares each chunk's SHA-1 with the manifest hash,
	/// then only the mismatched chunks are downloaded and written in parallel. Writing in place
	/// relies on the file already having the manifest size; otherwise the reallocate path replaces
	/// the file whole.
	/// </summary>
	private async Task PatchFileAsync(bool reallocate, PublicManifestDto.FileEntry file, DirectoryReference installationDir, ILogger logger, CancellationToken cancellationToken)
	{
		var filePath = FileReference.Combine(installationDir, file.FileName);
		if (reallocate)
		{
			DeleteFileRefChecked(filePath, logger);
			await DownloadFileAsync(file, installationDir, logger, cancellationToken);
			return;
		}

		var changedChunksQueue = new List<PublicManifestDto.ChunkData>();
		FileStream? checkFileStream = FileReference.Open(filePath, FileMode.Open, FileAccess.Read);
		try
		{
			foreach (var chunk in file.Chunks)
			{
				// Read the raw chunk
				var rawChunkData = new byte[chunk.Length];
				checkFileStream.Seek((long)chunk.Offset, SeekOrigin.Begin);
				await checkFileStream.ReadAsync(rawChunkData, cancellationToken);

				var rawChunkHash = SHA1.HashData(rawChunkData);
				var chunkNeedsPatching = !rawChunkHash.SequenceEqual(BuildPatchUtils.DecodeHexString(chunk.Hash));
				if (chunkNeedsPatching)
				{
					changedChunksQueue.Add(chunk);
				}

				rawChunkData = null;
			}
		}
		finally
		{
			if (checkFileStream != null) await checkFileStream.DisposeAsync();
		}

		checkFileStream = null;

		// Each parallel body opens its own write handle with FileShare.Write, so concurrent bodies
		// can hold the same file open while each writes at its own chunk offset.
		await Parallel.ForEachAsync(changedChunksQueue, cancellationToken, async (chunk, ct) =>
		{
			// We don't allow opening multiple FileStreams to the same file, so let's open it on every call and close before the next time it's being awaited
			var fileStream = FileReference.Open(filePath, FileMode.Open, FileAccess.Write, FileShare.Write);
			try
			{
				
				// A failed chunk comes back as null and fails the patch, so nothing is written for it.
				var deserializedChunkData = await DownloadChunkAsync(chunk, logger, cancellationToken)
					?? throw new InvalidDataException($"Chunk {chunk.Hash} of {file.FileName} could not be downloaded");

				fileStream.Seek((long)chunk.Offset, SeekOrigin.Begin);
				await fileStream.WriteAsync(deserializedChunkData, cancellationToken);

				logger.LogInformation("Patched chunk {StartOffset}-{EndOffset} ({Hash}) for file {FileName}", chunk.Offset, chunk.Offset + chunk.Length, chunk.Hash, file.FileName);
			}
			finally
			{
				await fileStream.DisposeAsync();
			}
		});
	}

	/// <summary>
	/// Any existing file is replaced. The file is created and sized to FileSize, then every chunk
	/// is fetched in parallel and written at its offset. A chunk that fails throws, and
	/// Parallel.ForEachAsync surfaces that failure to DownloadManifest.
	/// </summary>
	private async Task DownloadFileAsync(PublicManifestDto.FileEntry file, DirectoryReference installationDir, ILogger logger, CancellationToken cancellationToken)
	{
		var fileRef = FileReference.Combine(installationDir, file.FileName);
		if (FileReference.Exists(fileRef))
		{
			// DownloadManifest only calls this for missing files and the reallocate path deletes
			// first, so this branch runs when an earlier delete left the file in place.
			logger.LogInformation("File {FileName} has different size, reallocate", file.FileName);
			DeleteFileRefChecked(fileRef, logger);
		}

		// Creates parent folders for nested file names such as "data/sub/file.bin".
		DirectoryReference.CreateDirectory(fileRef.Directory);

		await using (var fs = FileReference.Open(fileRef, FileMode.Create, FileAccess.Write))
		{
			// Pre-allocate file space
			fs.SetLength((long)file.FileSize);
		}

		await Parallel.ForEachAsync(file.Chunks, cancellationToken, async (chunk, ct) =>
		{
			// We don't allow opening multiple FileStreams to the same file, so let's open it on every call and close before the next time it's being awaited
			await using var fileStream = FileReference.Open(fileRef, FileMode.Open, FileAccess.Write, FileShare.Write);
			
			var deserializedChunkData = await DownloadChunkAsync(chunk, logger, cancellationToken)
				?? throw new InvalidDataException($"Chunk {chunk.Hash} of {file.FileName} could not be downloaded");

			fileStream.Seek((long)chunk.Offset, SeekOrigin.Begin);
			await fileStream.WriteAsync(deserializedChunkData, cancellationToken);

			logger.LogInformation("Patched chunk {StartOffset}-{EndOffset} ({Hash}) for file {FileName}", chunk.Offset, chunk.Offset + chunk.Length, chunk.Hash, file.FileName);
		});
	}

	/// <summary>
	/// Makes three checks, and any failure returns null, which the callers turn into
	/// InvalidDataException. The transport result must succeed, the Adler checksum of the encrypted
	/// bytes must equal chunk.Checksum, and the SHA-1 of the decrypted bytes must equal the chunk's
	/// hex hash, which also serves as its download key.
	/// </summary>
	private async Task<byte[]?> DownloadChunkAsync(PublicManifestDto.ChunkData chunk, ILogger logger, CancellationToken cancellationToken)
	{
		var (downloadSuccess, data, statusCode) = await _source.GetChunkAsync(_manifest.DepotId.ToString(), chunk.Hash, cancellationToken);
		if (!downloadSuccess)
		{
			logger.LogError("Failed to download chunk {ChunkHash} from depot {DepotId} - {StatusCode}", chunk.Hash, _manifest.DepotId, statusCode);
			return null;
		}

		var checksum = CryptoHelper.AdlerHash(data);
		if (checksum != chunk.Checksum)
		{
			logger.LogError("Checksum mismatch for chunk {ChunkHash} received {ReceivedChecksum} expected {ExpectedChecksum}", chunk.Hash, checksum, chunk.Checksum);
			return null;
		}

		var decryptedData = CryptoHelper.SymmetricDecrypt(data, _manifest.EncryptionKey);
		var decryptedHash = SHA1.HashData(decryptedData);

		var expectedHash = BuildPatchUtils.DecodeHexString(chunk.Hash);
		if (!decryptedHash.SequenceEqual(expectedHash))
		{
			logger.LogError("Decrypted chunk hash mismatch for chunk {ChunkHash}", chunk.Hash);
			return null;
		}

		return decryptedData;
	}

	/// <summary>
	/// Delete file <paramref name="reference"/> and check for file locks to give user meaningful ideas what was wrong
	/// </summary>
	/// <param name="reference">Path to the file</param>
	/// <param name="logger">Logger to log the issues to</param>
	public static void DeleteFileRefChecked(FileReference reference, ILogger logger)
	{
		try
		{
			// Only UnauthorizedAccessException is caught. After logging, the method returns
			// normally, so the caller carries on as though the file were gone.
			FileReference.Delete(reference);
		}
		catch (UnauthorizedAccessException x)
		{
			logger.LogError(x, "Failed to delete file {FileReference}, checking for locking processes", reference);
			try
			{
				// A failure while looking up locking processes is logged rather than thrown, so
				// the first error still ends in a normal return.
				var processes = FileUtil.WhoIsLocking(reference.FullName);
				logger.LogError("File {FileReference} is locked by {Number} of processes", reference, processes.Count);
				foreach (var proc in processes)
					logger.LogError("File {FileReference} is locked by process {ProcessId} ({ProcessName})", reference, proc.Id, proc.ProcessName);
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Failed to check for locking processes for file {FileReference}", reference);
			}
		}
	}

	/// <summary>
	/// Delete directory <paramref name="reference"/> and check for file locks to give user meaningful ideas what was wrong
	/// </summary>
	/// <param name="reference">Path to the directory</param>
	/// <param name="bRecursive">Should the deletion be recursive?</param>
	/// <param name="logger">Logger to log the issues to</param>
	public static void DeleteDirectoryRefChecked(DirectoryReference reference, bool bRecursive, ILogger logger)
	{
		// A directory that is already missing only produces a warning and is not treated as an
		// error.
		if (!DirectoryReference.Exists(reference))
		{
			logger.LogWarning("Directory {DirectoryReference} does not exist - Probably removed manually", reference);
			return;
		}

		try
		{
			DirectoryReference.Delete(reference, bRecursive);
		}
		catch (UnauthorizedAccessException x)
		{
			logger.LogError(x, "Failed to delete directory {DirectoryReference}, checking for locking processes", reference);
			try
			{
				var processes = FileUtil.WhoIsLocking(reference.FullName);
				logger.LogError("Directory {DirectoryReference} is locked by {Number} of processes", reference, processes.Count);
				foreach (var proc in processes)
					logger.LogError("Directory {DirectoryReference} is locked by process {ProcessId} ({ProcessName})", reference, proc.Id, proc.ProcessName);
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Failed to check for locking processes for directory {DirectoryReference}", reference);
			}
		}
		catch (IOException x)
		{
			// IOException gets the same lock report as the access failure, and both return
			// normally.
			logger.LogError(x, "Failed to delete directory {DirectoryReference}, checking for locking processes", reference);
			try
			{
				var processes = FileUtil.WhoIsLocking(reference.FullName);
				logger.LogError("Directory {DirectoryReference} is locked by {Number} of processes", reference, processes.Count);
				foreach (var proc in processes)
					logger.LogError("Directory {DirectoryReference} is locked by process {ProcessId} ({ProcessName})", reference, proc.Id, proc.ProcessName);
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Failed to check for locking processes for directory {DirectoryReference}", reference);
			}
		}
	}
}
