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
            // Layout is a little-endian Int32 count followed by that many Int32 heights; a short
            // stream fails mid-read.
            Int32 num = r.ReadInt32();
            td.heights = new int[num];

            for (int i = 0; i < num; i++)
            {
                td.heights[i] = r.ReadInt32();
            }
        }

        return td;
    }
}
