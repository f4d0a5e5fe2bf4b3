/*
 * Chooses a track parser from a file extension and returns whatever that parser loads from the
 * stream; unknown extensions and failed .trk checks throw.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;

public static class TrackLoader
{
    static Dictionary<string, int> vects;
    public static TrackData LoadFile(string fileName)
    {
		// Lowercasing lets ".TRK" match, because LoadStream compares case-sensitively; direct
		// LoadStream callers must pass a lowercase extension with its dot.
		string ext = Path.GetExtension(fileName).ToLower();
		
        using (FileStream fs = File.OpenRead(fileName)) {
            return LoadStream(fs, ext);
        }
    }
    public static TrackData LoadStream(Stream stream, string ext)
    {
		TrackFormat format = null;
        
		switch(ext) {
        case ".itrack":
            format = new ITrackFormat_v1();
            break;
        case ".trk":
            // Only .trk streams are validated before loading.
            if(TrkFormat_v2.IsValid(stream)) {
                format = new TrkFormat_v2();
            } else {
                throw new System.Exception(string.Format("Not a valid .trk format"));
            }
            break;
		default:
			throw new System.Exception(string.Format("No format available for extension '{0}'", ext));
		}
        
		return format.Load(stream);
    }
}
