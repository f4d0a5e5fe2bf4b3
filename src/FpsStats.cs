/*
 * Measures frames per second over fixed intervals and keeps minimum, maximum and average rates
 * while recording, after a warm-up of 120 frames. StartRecording resets the stats, and Update must
 * then be called every frame with the frame time. StopRecording sends the stats to analytics when
 * any frames were recorded and sending is enabled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class FpsStats
{
    private float accum = 0;
    private float frames = 0;
    private float timeleft;
    public float updateInterval = 0.5f;

    private float minFps;
    private float maxFps;
    private float accumulatedFps;
    private float numRecordedFrames;

    // Since the fps is slow in the beginning and will during the start of the race we
    // skip some time to not count the start as a part of the stats.

    private bool recording;

    private static readonly bool sendToAnalytics = false;
    public void StartRecording()
    {
        timeleft = updateInterval;
        ResetFpsStats();
        recording = true;
    }

    public void StopRecording(TrackDescriptor currentTrack)
    {
        if (recording && numRecordedFrames > 0 && sendToAnalytics)
        {
            SendFpsStats(currentTrack);
        }
        recording = false;
    }

    private float GetMaxFps()
    {
        return maxFps;
    }

    private float GetMinFps() {
        return minFps;
    }

    private float GetAverageFps() {
        // Each frame adds timeScale/deltaTime to accumulatedFps, so this is the mean per-frame
        // rate. StopRecording checks that numRecordedFrames is positive before it is used.
        return accumulatedFps / numRecordedFrames;
    }

    private void ResetFpsStats() {
        minFps = float.MaxValue;
        maxFps = 0;
        accumulatedFps = 0;
        // Starting at -120 turns the first 120 frames into a warm-up. With 30-frame intervals the
        // count goes -90, -60, -30, 0, and only the fifth interval enters the stats.
        numRecordedFrames = -120;
        recording = false;
    }

    private void SendFpsStats(TrackDescriptor curTrack) {
        if (curTrack != null) {
            MonoSingleton<Analytics>.instance.Track("FPS Stats", new Dictionary<string, object>{
                {"minFps", GetMinFps()},
                {"maxFps", GetMaxFps()},
                {"averageFps", GetAverageFps()},
                {"track", curTrack.name},
                {"environmemt", curTrack.environment},
                {"isJam", curTrack.isJamTrack}
            });
        }
    }

    public void Update(float deltaTime, float timeScale)
    {
        // A zero delta would divide by zero below, and the whole update is also skipped when
        // analytics sending is off.
        if (deltaTime == 0.0f || !sendToAnalytics)
            return;

        // Update the fps calculations
        timeleft -= deltaTime;
        accum += timeScale/deltaTime;
        ++frames;

        // Interval ended - start new interval
        if (timeleft <= 0.0)
        {
            if (recording)
            {
                if (numRecordedFrames >= 0) {
                    var curFps = accum / frames;
                    minFps = Math.Min(minFps, curFps);
                    maxFps = Math.Max(maxFps, curFps);
                    accumulatedFps += accum;
                }
                if (numRecordedFrames < 0) {
                    // Adding at most the remaining deficit caps the count at 0, so the interval
                    // that ends the warm-up adds no frames.
                    numRecordedFrames += Math.Min(frames, -numRecordedFrames);
                } else {
                    numRecordedFrames += frames;
                }
            }

            timeleft = updateInterval;
            accum = 0.0f;
            frames = 0.0f;
        }
    }
}
