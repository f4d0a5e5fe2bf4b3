/*
 * Packs files into password-protected zip archives and passes the archive bytes through
 * SecurityUtil's FastEncrypt and FastDecrypt. For a single file, PackFile compresses into memory
 * with Compress and then encrypts into the output, and UnpackFile decrypts into memory and then
 * lets Decompress extract one named entry. AppendZip and DeleteZipEntry decrypt an existing
 * archive and copy its other file entries into a temp archive. That temp archive then replaces the
 * original and is encrypted again. Most methods log exceptions with Debug.LogException and return
 * false instead of throwing.
 */
using UnityEngine;
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using System.Collections.Generic;

public static class ZipUtil
{
	/// <summary>
	/// Packs the file at inputFilePath into outputFilePath, creating or truncating it. Only the
	/// bare file name, with no directories, becomes the entry name.
	/// </summary>
	public static bool PackFile(string inputFilePath, string outputFilePath)
	{        
		try {
			using (FileStream input = File.OpenRead(inputFilePath))
			using (FileStream output = File.Open(outputFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
			{
				return PackFile(Path.GetFileName(inputFilePath), input, output);
			}
		} catch (System.Exception e) {
			Debug.LogException(e);
			return false;
		}
	}

	// Zip and encrypt a stream to one single output
	public static bool PackFile(string fileName, Stream input, Stream output)
	{
		// Returns false on any exception, including a failed open in the caller's streams.
		try {
			// The buffer capacity is taken from input.Length cast to int, so input must be a
			// seekable stream with a known length.
			using (var ms = new MemoryStream((int)input.Length))
			{
                bool result = true;
				// Compress leaves ms open because it clears IsStreamOwner, which lets ms be
				// rewound and read here; encryption is skipped when compression reports failure.
				result &= Compress(fileName, input, ms);
                if (result)
                {
                    ms.Seek(0, SeekOrigin.Begin);
                    SecurityUtil.FastEncrypt(ms, output);
                }
                return result;
			}
		} catch (System.Exception e) {
			Debug.LogException(e);
			return false;
		}
	}

	// Note: appends or changes
	public static bool AppendZip(string fileName, Stream input, string zipPath)
	{
		// Set once zipPath has been decrypted, so the catch block can encrypt it again and leave
		// the archive on disk in its encrypted form.
		bool decrypted = false;
		try {
			byte[] buffer = new byte[4096];        
			// The new archive is built in a temp file, so the original is only replaced after the
			// whole copy has succeeded.
			var tmpZip = Paths.CreateTempFile();

			using (var finalZipStream = new ZipOutputStream(File.OpenWrite(tmpZip))) {
				// Level 0 stores entries without deflate compression; DeleteZipEntry uses level 9
				// instead.
				finalZipStream.SetLevel (0);
				finalZipStream.Password = SecurityUtil.GetPassword();


				if (File.Exists(zipPath)) {
					// zipPath is decrypted by path and then opened directly as a zip, so the
					// decryption has to happen on the file itself.
					SecurityUtil.FastDecrypt (zipPath);
					decrypted = true;
					using (FileStream oldZipStream = File.OpenRead (zipPath)) {
						var zf = new ZipFile (oldZipStream);
						// Clearing IsStreamOwner keeps the ZipFile from closing oldZipStream,
						// which its using block disposes instead.
						zf.IsStreamOwner = false;
						zf.Password = SecurityUtil.GetPassword();

						foreach (ZipEntry oldEntry in zf) {
							// Directory entries are dropped, so the rebuilt archive holds only
							// files.
							if (!oldEntry.IsFile) {
								continue;
							}

							// Name to get from new file!
							String entryFileName = oldEntry.Name;
                            // An existing entry with the same name is skipped, so the new data
                            // replaces it instead of producing a duplicate, for example when
                            // appending "a.json" to an archive that already holds "a.json".
                            if (entryFileName == fileName)
                            {
                                continue;
                            }

							Stream currentStream = zf.GetInputStream (oldEntry);
							ZipEntry newEntry = new ZipEntry (entryFileName);
							newEntry.DateTime = oldEntry.DateTime;
							// The old entry's timestamp and uncompressed size carry over; the data
							// is re-encrypted with the same password while being copied.
							newEntry.Size = oldEntry.Size;
							finalZipStream.PutNextEntry (newEntry);
							StreamUtils.Copy (currentStream, finalZipStream, buffer);
							finalZipStream.CloseEntry ();
						}
					}
				}

				// The incoming entry gets the current UTC time, and its declared size is
				// input.Length, with the data copied from the stream's current position.
				ZipEntry allServerResourcesNewEntry = new ZipEntry(fileName);
				allServerResourcesNewEntry.DateTime = DateTime.UtcNow;
				allServerResourcesNewEntry.Size = input.Length;
				finalZipStream.PutNextEntry (allServerResourcesNewEntry);
				StreamUtils.Copy (input, finalZipStream, buffer);
				finalZipStream.CloseEntry ();
			}

			// File.Delete does nothing when zipPath was never there, so a first append creates the
			// archive.
			File.Delete(zipPath);
			// Cleared once the decrypted file is gone, so a failed Move does not try to encrypt a
			// path that no longer exists.
			decrypted = false;
			File.Move(tmpZip, zipPath);
			SecurityUtil.FastEncrypt (zipPath);
			return true;
		} catch (System.Exception e) {
			Debug.LogException(e);
			if (decrypted) {
				SecurityUtil.FastEncrypt (zipPath);
			}
			return false;
		}
	}

	/// <summary>
	/// Rebuilds the archive without the entry named fileName, keeping every other file entry, and
	/// then encrypts the result in place. When zipPath does not exist, an empty archive is written
	/// there.
	/// </summary>
	public static bool DeleteZipEntry(string fileName, string zipPath)
	{
		try {
			byte[] buffer = new byte[4096];        
			var tmpZip = Paths.CreateTempFile();

			using (var finalZipStream = new ZipOutputStream(File.OpenWrite(tmpZip)))
			{
				// Level 9 gives maximum deflate compression for the copied entries.
				finalZipStream.SetLevel(9);
				finalZipStream.Password = SecurityUtil.GetPassword();


				if (File.Exists(zipPath))
				{
					SecurityUtil.FastDecrypt(zipPath);
					using (FileStream oldZipStream = File.OpenRead(zipPath))
					{
						var zf = new ZipFile(oldZipStream);
						zf.IsStreamOwner = false;
						zf.Password = SecurityUtil.GetPassword();

						foreach (ZipEntry oldEntry in zf)
						{
							if (!oldEntry.IsFile)
							{
								continue;
							}

							// Name to get from new file!
							String entryFileName = oldEntry.Name;
							// The ordinal string match drops every entry with this exact name; a
							// name that matches nothing leaves the contents unchanged.
							if (entryFileName == fileName)
							{
								continue;
							}

							Stream currentStream = zf.GetInputStream(oldEntry);
							ZipEntry newEntry = new ZipEntry(entryFileName);
							newEntry.DateTime = oldEntry.DateTime;
							newEntry.Size = oldEntry.Size;
							finalZipStream.PutNextEntry(newEntry);
							StreamUtils.Copy(currentStream, finalZipStream, buffer);
							finalZipStream.CloseEntry();
						}
					}
				}
			}

			// The temp archive replaces the decrypted original and is then encrypted at zipPath.
			File.Delete(zipPath);
			File.Move(tmpZip, zipPath);
			SecurityUtil.FastEncrypt(zipPath);
			return true;
		} catch (System.Exception e) {
			Debug.LogException(e);
			return false;
		}
	}

	/// <summary>
	/// Unpacks the entry packedFileName from the encrypted file at inputFilePath into
	/// outputFilePath, creating or truncating it. Exceptions are logged, not thrown.
	/// </summary>
	public static bool UnpackFile(string packedFileName, string inputFilePath, string outputFilePath)
	{
		try {
			using (FileStream input = File.OpenRead(inputFilePath))
			using (FileStream output = File.Create(outputFilePath))
			{
				return UnpackFile(packedFileName, input, output, false);
			}
		} catch (System.Exception e) {
			Debug.LogException(e);
			return false;
		}
	}

	// Unpack init file
	public static bool UnpackFile(string packedFileName, Stream input, Stream output, bool throwExceptions = false)
	{
		try {
			using (var ms = new MemoryStream((int)input.Length))
			{
				// The whole input is decrypted into memory first, because Decompress reads the zip
				// from the start of ms.
				SecurityUtil.FastDecrypt(input, ms);
				ms.Seek(0, SeekOrigin.Begin);
				return Decompress(packedFileName, ms, output, throwExceptions);
			}
		} catch (System.Exception e) {
			// With throwExceptions set, the caller receives the exception instead of false, and
			// nothing is logged.
			if (throwExceptions)
				throw e;
			
			Debug.LogException(e);
			return false;
		}
	}    


	/// <summary>
	/// Writes inStream as a single Deflated entry named name, at level 9 and with the shared
	/// password, into outStream.
	/// </summary>
	public static bool Compress(string name, Stream inStream, Stream outStream)
	{
		try {
			using (var zipStream = new ZipOutputStream(outStream))
			{
				zipStream.Password = SecurityUtil.GetPassword();
				zipStream.SetLevel(9);
				// Keeps outStream open after zipStream is disposed, so the caller can rewind it
				// and read it back.
				zipStream.IsStreamOwner = false;

				var entry = new ZipEntry(name);
				entry.CompressionMethod = CompressionMethod.Deflated;
				zipStream.PutNextEntry(entry);

				var buffer = new byte[1024 * 400];
				int sourceBytes;
				while ((sourceBytes = inStream.Read(buffer, 0, buffer.Length)) != 0)
				{
					zipStream.Write(buffer, 0, sourceBytes);
				}

				// Finish writes the central directory; without it, outStream would not hold a
				// readable archive.
				zipStream.Finish();
				zipStream.Close();
			}
			return true;
		} catch (System.Exception e) {
			Debug.LogException(e);
			return false;
		}
	}

	/// <summary>
	/// Adds or refreshes fileToCompress in the encrypted archive zipFile, working on a decrypted
	/// copy in memory. Returns false if the source file is missing or the update throws, and true
	/// otherwise, including when nothing needed to be written.
	/// </summary>
	public static bool Compress(string zipFile, string fileToCompress)
	{
		bool isUpdateZip = File.Exists (zipFile);
		if (!File.Exists(fileToCompress)) {
			return false;
		}

		using (var ms = new MemoryStream()) {
			// An existing archive is decrypted into ms and rewound so that ZipFile can read it
			// from the start; otherwise ZipFile.Create starts an empty archive in ms.
			if (isUpdateZip) {
				using (var fsIn = File.Open(zipFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
					SecurityUtil.FastDecrypt (fsIn, ms);
					ms.Position = 0;
				}
			}
			string fileName = Path.GetFileName(fileToCompress);
			DateTime finalWriteTimeUtc = File.GetLastWriteTimeUtc (fileToCompress);
			bool mustWriteChanges = false;

			try {
				using (var zf = isUpdateZip ? new ZipFile (ms) : ZipFile.Create(ms)) {
					var existingEntry = zf.GetEntry (fileName);
					zf.IsStreamOwner = false;
					bool mustDelete = false;

					bool writeFile = true;
					if (existingEntry != null) {
						// A stored entry newer than the file is left alone. For example, an entry
						// stamped 10:05 UTC and a file written at 10:00 UTC skip the write, while
						// equal times replace the entry, because only a strictly later entry is
						// kept.
						if (existingEntry.DateTime.ToUniversalTime() > finalWriteTimeUtc) {
							writeFile = false;
						} else {
							mustDelete = true;
						}
					}

					if (writeFile) {
						zf.BeginUpdate();
						if (mustDelete) {
							zf.Delete (fileName);
						}
						zf.Add(fileToCompress, fileName);
						zf.CommitUpdate();
						mustWriteChanges = true;
					}
				}
			} catch (System.Exception e) {
				Debug.LogException(e);
				// On a failed update the archive file is deleted rather than kept in an unknown
				// state.
				File.Delete(zipFile);
				return false;
			}  
			ms.Position = 0;
			// The archive is encrypted back to disk only when an entry was written, so a skipped
			// update leaves the file untouched.
			if (mustWriteChanges) {
				using (var fsOut = File.Open(zipFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) {
					SecurityUtil.FastEncrypt(ms, fsOut);
				}
			}
		}

		// Reaching here means the update succeeded or was skipped as up to date.
		return true;
	}

	/// <summary>
	/// Reads zip entries from inStream in order and copies the data of the first entry whose name
	/// equals name into outStream. Returns true when one is found and false when none matches.
	/// </summary>
	public static bool Decompress(string name, Stream inStream, Stream outStream, bool throwExceptions = false)
	{
		try {
			using (var zipStream = new ZipInputStream(inStream))
			{
				zipStream.Password = SecurityUtil.GetPassword();
				zipStream.IsStreamOwner = false;

				ZipEntry theEntry;
				while ((theEntry = zipStream.GetNextEntry()) != null)
				{
					// The comparison is ordinal and case-sensitive, so "Data" does not match
					// "data".
					if (!name.Equals(theEntry.Name))
                    {
						continue;
                    }

					// Do not close those streams, they will be closed from the outside
					var buffer = new byte[4096];
					int sourceBytes;
					while ((sourceBytes = zipStream.Read(buffer, 0, buffer.Length)) != 0)
					{
						outStream.Write(buffer, 0, sourceBytes);
					}
					// Returns at the first match, so a later entry with the same name is never
					// read.
					return true;
				}
			}
			return false;
		} catch (System.Exception e) {
			if (throwExceptions)
				throw e;
			
			Debug.LogException(e);
			return false;
		}
	}

	/// <summary>
	/// Returns the declared uncompressed size of the entry named name, or -1 when no entry matches.
	/// If isEncrypted is set, the stream is first decrypted into memory.
	/// </summary>
	public static long GetFileSize(string name, Stream inStream, bool isEncrypted)
	{
		var stream = inStream;
		var position = inStream.Position;
		if (isEncrypted) {
			stream = new MemoryStream((int)inStream.Length);
			SecurityUtil.FastDecrypt(inStream, stream);
			// Puts inStream back where the caller had it, since decryption reads it through.
			inStream.Seek(position, SeekOrigin.Begin);
			stream.Seek(0, SeekOrigin.Begin);
		}

		using (var zipStream = new ZipInputStream(stream))
		{
			zipStream.Password = SecurityUtil.GetPassword();
			zipStream.IsStreamOwner = false;

			ZipEntry theEntry;
			while ((theEntry = zipStream.GetNextEntry()) != null)
			{
				if (!name.Equals(theEntry.Name)) {
					continue;
				}

				// This is the entry's declared size from its header; the data itself is not read.
				return theEntry.Size;
			}
		}

		if (isEncrypted) {
			stream.Dispose();
		}

		return -1;
	}

	/// <summary>
	/// Opens zipfile by path as a plain zip, without decrypting it, and returns the stored CRC of
	/// entry file, or 0 when there is no such entry.
	/// </summary>
	public static long GetCRC32(string zipfile, string file)
	{
		using (ZipFile zip = new ZipFile(zipfile)) {
			ZipEntry entry = zip.GetEntry(file);
			if (entry != null) {
				return entry.Crc;
			}
		}
		return 0;
	}

    /// <summary>
    /// Serializes the dictionary to JSON in memory and packs it as a single entry named "data" into
    /// path through an AtomicFileWriter. LoadJSONEncrypted expects that entry name.
    /// </summary>
    public static void SaveJSONEncrypted(Dictionary<string, object> dictionary, string path)
    {
        using (MemoryStream ms = new MemoryStream())
        {
            JSON.SaveToStream(ms, dictionary);
            ms.Seek(0, SeekOrigin.Begin);

            using (AtomicFileWriter output = AtomicFileWriter.Open(path))
            {
                // A failed pack is only logged; the method does not report it to its caller.
                if (!PackFile("data", ms, output))
                    Debug.LogError("Failed to Unpack stream");
            }   
        }
    }

    /// <summary>
    /// Decrypts and unzips the "data" entry written by SaveJSONEncrypted, then parses it as JSON.
    /// Returns null when unpacking fails and throwExceptions is false.
    /// </summary>
    public static Dictionary<string, object> LoadJSONEncrypted(string path, bool throwExceptions = false)
    {
        using (MemoryStream ms = new MemoryStream())
        {
            // Nothing here catches a failure to open the file, so a missing path throws out of
            // this method whatever throwExceptions says.
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (UnpackFile("data", input, ms, throwExceptions))
                {
                    ms.Seek(0, SeekOrigin.Begin);
                    return JSON.LoadFromStream(ms, throwExceptions);
                }
            }
        }

        // Reached when UnpackFile returns false, for example when the archive holds no "data"
        // entry.
        return null;
    }

	/// <summary>
	/// Adapts an existing stream to SharpZipLib's IStaticDataSource, so it can be passed wherever
	/// the library asks for a data source.
	/// </summary>
	public class StreamSource: ICSharpCode.SharpZipLib.Zip.IStaticDataSource
	{
		private Stream stream;

		public StreamSource(Stream stream)
		{
			this.stream = stream;
		}

		/// <summary>
		/// Each call returns the same stream object that was passed to the constructor, at whatever
		/// position it currently has.
		/// </summary>
		public Stream GetSource()
		{
			return stream;
		}
	}

}
