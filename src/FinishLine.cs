/*
 * Places lap markers and a wider finish marker along a track, each made from a named sprite with
 * its own material copy using the given shader. Init creates the markers and takes each lap
 * marker's x from GetLapLinePosition. SetupLine fits each marker to the track height and slope at
 * its x, and OnDestroy destroys the markers' game objects.
 */
using System.Collections.Generic;
using UnityEngine;

public class FinishLine : MonoBehaviour {
	Sprite finishLine;
	HashSet<Sprite> lapLines = new HashSet<Sprite>();
	
	public void Init(MutableDictionary environmentInfo, Shader shader, Track track) {
		var lapLineSpriteName = "lap_line";
		var finishLineSpriteName = "finish_line";
		
		lapLines.Clear();
		// The loop runs numLaps times, so zero laps gives only the finish marker.
		for (int i = 0; i < track.numLaps; ++i) {
			var lapLineAsSprite = Sprite.Create(lapLineSpriteName);
			var mr = lapLineAsSprite.GetComponent<MeshRenderer>();
			// Copying the shared material lets the shader and queue change without touching other
			// renderers that share the original.
			var mat = new Material(mr.sharedMaterial);

			mat.shader = shader;
			// 3001 is one past Unity's Transparent queue, so these markers draw after ordinary
			// transparent geometry.
			mat.renderQueue = 3001;
			mr.sharedMaterial = mat;

			float xPos = GetLapLinePosition(track, i);
			SetupLine(track, lapLineAsSprite, xPos, 1.0f);

			lapLines.Add(lapLineAsSprite);
		}

		finishLine = Sprite.Create(finishLineSpriteName);
		{
			var mr = finishLine.GetComponent<MeshRenderer>();
			var mat = new Material(mr.sharedMaterial);

			mat.shader = shader;
			mat.renderQueue = 3001;
			mr.sharedMaterial = mat;
		
			SetupLine(track, finishLine, track.finishLinePosition, 2.0f);
		}
	}
	
	void OnDestroy() {
		if (finishLine) {
			Destroy(finishLine.gameObject);
		}
		finishLine = null;
		foreach(var lapLine in lapLines) {
			if (lapLine != null && lapLine.gameObject != null) {
				Destroy(lapLine.gameObject);
			}
		}
		lapLines.Clear();
	}
	
	float GetLapLinePosition(Track track, int lap) {
		if (lap == 0) {
			return track.startLapPosition;
		} else {
			float padding = track.lapPadding;
			if (track.numLaps > 1) {
				// Example: start 10, padding 2, middle 20 and lap 2 give 10 - 1 + 2 * 21 = 51.
				return track.startLapPosition - padding / 2 + lap * (track.middleLinePosition + padding / 2);
			} else {
				return track.startLapPosition - padding / 2 + track.lapLength + track.lapPadding / 2;
			}
		}
	}	
	void SetupLine(Track track, Sprite line, float x, float w) {
		var y = track.GetInterpolatedHeightAt(x);
		var normal = track.GetPlaneAt(x).normal;

		const float kTopMargin = 0.1f;
		const float kBottomMargin = 0.9f;
		// Markers cover 0.8 of the drive area width, so a width of 10 gives a marker 8 units high.
		const float driveLimitHeight = kBottomMargin - kTopMargin;
		
		line.transform.rotation = Quaternion.LookRotation(new Vector3(-normal.x, -normal.y), new Vector3(0.0f, 0.0f, 1.0f));
		line.size = new Vector2(w, track.driveAreaWidth * driveLimitHeight);
		line.ReMesh();
		line.transform.localPosition = new Vector3(x, y, -track.driveAreaWidth / 2);
	}	
}
