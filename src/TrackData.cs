/*
 * Raw per-column heights that Track.LoadFile loads into its height map.
 */
using Drasania;

public class TrackData {
	public int[] heights;
}
