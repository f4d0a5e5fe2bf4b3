/*
 * Reads and writes track heights as an Int32 count followed by that many Int32 values, reading
 * through LittleEndianBinaryReader and writing each value byte-reversed through a BinaryWriter.
 */
using System;
using UnityEngine;
using System.IO;

public class ITrackFormat_v1 : TrackFormat
{
    public ITrackFormat_v1()
    {

    }

    public override TrackData Load(Stream inputStream)
    {
        TrackData td = new TrackData();

        using (LittleEndianBinaryReader r = new LittleEndianBinaryReader(inputStream))
        {
            Int32 num = r.ReadInt32();
            td.heights = new int[num];

            for (int i = 0; i < num; i++)
            {
                td.heights[i] = r.ReadInt32();
            }
        }

        return td;
    }

    public override Stream Save(TrackData data, Stream outputStream = null)
    {
        // Load's layout, each Int32 high byte first as LittleEndianBinaryReader reads it.
        BinaryWriter w = new BinaryWriter(outputStream ?? new MemoryStream());
        w.Write(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(data.heights.Length));
        foreach (int h in data.heights)
            w.Write(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(h));
        // When no stream is passed, the new MemoryStream comes back positioned after the written
        // data, so a reader must seek to 0 first.
        return w.BaseStream;
    }
}
