/*
 * Abstract contract for loading and saving TrackData through streams.
 */
using System.IO;

public abstract class TrackFormat
{
    public abstract TrackData Load(Stream inputStream);
    public abstract Stream Save(TrackData data, Stream outputStream = null);
}
