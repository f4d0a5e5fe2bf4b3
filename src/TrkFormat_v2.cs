/*
 * Reads and writes a binary track layout in this order: a zero int, the magic value, the version,
 * a header size, the header struct's bytes, a count, then that many heights followed by that many
 * feature ints. IsValidInternal checks the leading ints and, when the magic does not match,
 * retries with the alternate byte-order reader. LoadHeader reuses that check so the stream is left
 * at the header size, and Load then reads both arrays. SaveHeader and Save write the same sequence
 * with a plain BinaryWriter.
 */
using UnityEngine;
using System;
using System.IO;
using System.Runtime.InteropServices;

public class TrkFormat_v2 : TrackFormat {
    private static readonly int expectedVersion = 2;
    private static readonly int expectedMagic = 12648430; // 0xC0FFEE

    /// <summary>
    /// Restores the caller's stream position, so a later Load can start from the same place;
    /// exceptions from reading are caught inside IsValidInternal and reported as false.
    /// </summary>
    public static bool IsValid(Stream stream) {
        long fileOffset = stream.Position;
        bool isLittleEndian = false;
        bool isValid = IsValidInternal(stream, out isLittleEndian);
        stream.Seek(fileOffset, SeekOrigin.Begin );
        return isValid;
    }

    /// <summary>
    /// On success the stream sits just past the version int, and isLittleEndian is true only when
    /// the first magic read failed and the reread matched.
    /// </summary>
    private static bool IsValidInternal(Stream inputStream, out bool isLittleEndian) {
        isLittleEndian = false;
        try {
            BinaryReader reader = new BinaryReader(inputStream);
            int drawingDataSize = reader.ReadInt32();
            if (drawingDataSize != 0) {
                return false;
            }

            int magic = reader.ReadInt32();
            if (magic != expectedMagic) {
                reader = new LittleEndianBinaryReader(inputStream);
                // Rewinds to the start of the stream and reads the first two ints again through
                // the other reader.
                inputStream.Seek(0, SeekOrigin.Begin);

                // Validate Little Endian files
                drawingDataSize = reader.ReadInt32();
                magic = reader.ReadInt32();
                isLittleEndian = true;
                if (magic != expectedMagic) {
                    Debug.LogError("magic bork");
                    return false;
                }
            }

            int version = reader.ReadInt32();
            if (version != expectedVersion) {
                Debug.LogError("version bork");
                return false;
            }
        }
        catch (Exception e) {
            Debug.LogException(e);
            return false;
        }
        return true;
    }

    /**
     * By sticking the header stuff in a function we can get at it and
     * do custom stuff with it (like progress bars and stuff) before we return it.
     **/
    public static TrkTrackData LoadHeader(Stream inputStream, out BinaryReader reader, out int dataLength) {
        TrkTrackData data = new TrkTrackData();
        bool isLittleEndian = false; // have to cache this
        // Validation consumes the leading ints, so the reader created next starts exactly at the
        // header size field.
        if (!IsValidInternal(inputStream, out isLittleEndian)) {
            throw new Exception(string.Format("Not a valid .trk format"));
        }
        reader = isLittleEndian ?
            new LittleEndianBinaryReader(inputStream) :
            new BinaryReader(inputStream);

        int headerSize = reader.ReadInt32();
        // One int field marshals to 4 bytes; on any other size the header is skipped and laps
        // keeps its default.
        if (headerSize != Marshal.SizeOf(typeof(FileHeader))) {
            inputStream.Seek(headerSize, SeekOrigin.Current);
            Debug.LogError("TrkFormat_v2: Header size doesn't match, new format or invalid file");
        } else {
            // Laps leads the header and is read in the file's byte order; the rest is skipped.
            data.laps = reader.ReadInt32();
            reader.ReadBytes(headerSize - sizeof(int));
        }

        dataLength = reader.ReadInt32();
        if (dataLength > 0 && inputStream.CanSeek) {
            long remaining = inputStream.Length - inputStream.Position;
            // Each track step stores a height and a feature, 8 bytes in all, so 100 steps need 800
            // remaining bytes; the long cast keeps the product from overflowing int.
            if ((long)dataLength * 2L * sizeof(int) > remaining) {
                throw new Exception(string.Format("Track length {0} exceeds file size", dataLength));
            }
        }
        return data;
    }

    public static void SaveHeader( TrkTrackData data, Stream outputStream, out BinaryWriter writer ) {
        writer = new BinaryWriter(outputStream);
        writer.Write((Int32)0);
        writer.Write(expectedMagic);
        writer.Write(expectedVersion);

        int headerSize = Marshal.SizeOf(typeof(FileHeader));
        writer.Write(headerSize);

        FileHeader header = new FileHeader();
        header.laps = data.laps;

        byte[] headerData = new byte[headerSize];
        // The struct is marshalled through an unmanaged buffer to get its raw bytes, and the
        // buffer is freed right after the copy.
        IntPtr buffer = Marshal.AllocHGlobal(headerSize);
        Marshal.StructureToPtr(header, buffer, true);
        Marshal.Copy(buffer, headerData, 0, headerSize );
        Marshal.FreeHGlobal(buffer);
        writer.Write(headerData);

        // The count comes from heights alone; Save pads or trims features to match it.
        writer.Write((Int32)data.heights.Length);
    }

    public override TrackData Load(Stream inputStream) {
        BinaryReader reader; int dataLength;
        TrkTrackData data = LoadHeader(inputStream, out reader, out dataLength);

        // load the actual track data
        if (dataLength > 0) {
            // The whole heights block precedes the features block, mirroring the two loops in
            // Save.
            data.heights = new int[dataLength];
            data.features = new int[dataLength];
            for (int i = 0; i < dataLength; ++i) {
                data.heights[i] = reader.ReadInt32();
            }
            for (int i = 0; i < dataLength; ++i) {
                data.features[i] = reader.ReadInt32();
            }
        } else {
            // A zero or negative count is rejected rather than producing empty arrays.
            throw new Exception(string.Format("Track has no length"));
        }
        return data;
    }

    public override Stream Save(TrackData data, Stream outputStream = null) {
        TrkTrackData trkData = (TrkTrackData)data;
        // The fix-up to at least one lap is applied to the caller's own object.
        if(trkData.laps <= 0) trkData.laps = 1;
        if (outputStream == null) {
            // When a new MemoryStream is created, it is returned positioned at its end.
            outputStream = new MemoryStream();
        }
        BinaryWriter writer;
        SaveHeader(trkData, outputStream, out writer);
        for (int i = 0; i < trkData.heights.Length; ++i) {
            writer.Write(trkData.heights[i]);
        }
        for (int i = 0; i < trkData.heights.Length; ++i) {
            // Missing features are written as 0, and features beyond the heights count are
            // dropped.
            if(i < trkData.features.Length) 
                writer.Write(trkData.features[i]);
            else
                writer.Write(0);
        }
        return outputStream;
    }

    /// <summary>
    /// Sequential layout keeps the marshalled fields in declaration order, so the saved bytes and
    /// the size check agree.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
    private struct FileHeader {
        public int laps;
    }
}
