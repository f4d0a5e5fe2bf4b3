/*
 * Track data extended with a features integer array and lap count.
 */
using UnityEngine;

public class TrkTrackData : TrackData
{
    public int[] features;
    public int laps;
}
