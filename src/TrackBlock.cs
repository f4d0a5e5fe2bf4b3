/*
 * Decorates a track with box and cylinder meshes sitting on its surface. Mesh copies get UVs
 * remapped into atlas sprites and are grouped into two Doodad kinds with their own slope limits.
 * Walking along x, it places groups of neighbouring objects separated by random gaps, and a failed
 * placement ends the current group. Each placed object is made twice, at a near and a far depth
 * under separate roots with different materials. Every object is marked static, and both roots are
 * batched at the end.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(MeshRenderer))]
[RequireComponent(typeof(MeshFilter))]
public class TrackBlock : MonoBehaviour {
	public static void BuildBlocks(Track track, int seed) {
		var prefab = GameResources.LoadPrefab("Stadium/TrackBlock");
		var mesh = GameResources.LoadMesh("Stadium/TrackBlockMesh");
		var mesh2 = GameResources.LoadMesh("Stadium/TrackCylinderMesh");

		// Index 0 holds cylinders with strict limits, index 1 boxes that tolerate steeper slopes.
		Doodad[] doodads = new Doodad[2];
		for (int i = 0; i < doodads.Length; i++) {
			doodads[i] = new Doodad();
		}

		var spacingX = 0.75f;
		var spawnProbability = 0.5f;
		var neighborProbability = 0.3f;
		var doodadSpacingX1 = 1;
		var doodadSpacingX2 = 3;
		var doodadTrackOffsetZ = -track.driveAreaWidth + 1;
		var doodadTrackOffsetZ2 = -1;
		var neighboursMinCount = 3;
		var neighboursMaxCount = 12;
		doodads[1].maxHeightDiff = 0.85f;
		doodads[1].maxAngle = 60f;
		doodads[0].maxHeightDiff = 0.1f;
		doodads[0].maxAngle = 5f;

		var atlas = GameResources.LoadAtlas("Atlases/stadium");
		atlas.SetTextureQuality();

		// box blue
		Mesh mesh4 = UnityEngine.Object.Instantiate<Mesh>(mesh);
		Mesh mesh5 = UnityEngine.Object.Instantiate<Mesh>(mesh);
		Mesh mesh6 = UnityEngine.Object.Instantiate<Mesh>(mesh2);

		SetAtlasTexCoords(mesh4, "box_blue", atlas);
		SetAtlasTexCoords(mesh5, "box_red", atlas);
		SetAtlasTexCoords(mesh6, "cylinder_blue", atlas);
		doodads[1].AddMesh(track, mesh4, 0.7f, false);
		doodads[1].AddMesh(track, mesh5, 0.7f, false);
		doodads[0].AddMesh(track, mesh6, 0.8f, false);

		UnityEngine.Random.seed = (int)DateTime.Now.Ticks;
		var sponsor = (string)null;
		var numSponsoredBoxes = 0;
		var numSponsoredCylinders = 0;
		if (sponsor != null) {
			if (numSponsoredBoxes > 0) {
				Mesh meshC = UnityEngine.Object.Instantiate<Mesh>(mesh);
				var index = 1 + UnityEngine.Random.Range(0, numSponsoredBoxes);
				SetAtlasTexCoords(meshC, sponsor + "_box_v" + index, atlas);
				doodads[1].AddMesh(track, meshC, 0.7f, true);
			}
			if (numSponsoredCylinders > 0) {
				Mesh meshC = UnityEngine.Object.Instantiate<Mesh>(mesh2);
				var index = 1 + UnityEngine.Random.Range(0, numSponsoredCylinders);
				SetAtlasTexCoords(meshC, sponsor + "_cylinder_v" + index, atlas);
				doodads[0].AddMesh(track, meshC, 0.8f, true);
			}
		}
	
		// Reseeding with seed makes mesh choice, group sizes and gaps repeat for the same track
		// and seed.
		UnityEngine.Random.seed = seed;

		var plane = new Plane2();
		var requestedPos = new Vector2();
		var normal = new Vector2();
		var doodadPoint = new Vector2();
		TrackBlock block = null, block2 = null;
		var root = new GameObject("BatchRoot Near");
		root.transform.parent = track.transform;
		root.transform.localScale = Vector3.one;
		var root2 = new GameObject("BatchRoot Far");
		root2.transform.parent = track.transform;
		root2.transform.localScale = Vector3.one;
		var batchObjects = new List<GameObject>();
		var batchObjects2 = new List<GameObject>();

		var mat = ((GameObject)prefab).GetComponent<Renderer>().sharedMaterial;
		// The near copy renders in queue 3069, after the far copy in 2458.
		mat.renderQueue = 3069;
		mat.mainTexture = atlas.texture;

		var mat2 = new Material(mat);
		mat2.renderQueue = 2458;
		mat2.mainTexture = atlas.texture;

		for (var i = 0; i < doodads.Length; i++) {
			doodads[i].SelectRandomMesh(true);
		}

		// The first group has 7 or 8 objects, since the upper bound is exclusive.
		var group = UnityEngine.Random.Range(7, 9);
		var globalGroupRemaining = group;

		var x = 10f;
		while (x < track.actualLength) {
			if (globalGroupRemaining > 0) {
				var doodadPlaced = false;
				for (var i = 0; i < doodads.Length; i++) {
					// Cylinders are tried only at fixed slots of a group, and then with 30%
					// chance. For a group of 7 the slots are remaining counts 7, 4 and 1; for
					// groups of 5 or 6 only the first and last. Otherwise the box is tried.
					if (i == 0) {
						if (group >= 7) {
							if (globalGroupRemaining != group && globalGroupRemaining != (group + 1) / 2 && globalGroupRemaining != 1) {
								continue;
							}
						} else if (group >= 5) {
							if (globalGroupRemaining != group && globalGroupRemaining != 1) {
								continue;
							}
						} else { continue; }
						if (UnityEngine.Random.value > neighborProbability) {
							continue; // have boxes in groups, cylinders a bit more random
						}
					}
					requestedPos.x = x + doodads[i].extentX;
					if (requestedPos.x > track.actualLength) {
						break;
					}
					requestedPos.y = track.GetInterpolatedHeightAt(requestedPos.x);
					plane = track.GetPlaneAt(requestedPos.x);
					if (!doodads[i].IsAngleAllowed(plane)) {
						continue;
					}
					// Every height sample under the footprint must lie within maxHeightDiff of the
					// plane at the centre, or the object is skipped.
					var firstDoodadPoint = Mathf.RoundToInt(requestedPos.x / track.scale.x) - doodads[i].extentPoints;
					var lastDoodadPoint = firstDoodadPoint + 2*doodads[i].extentPoints;
					var maxHeightDiff = 0f;
					bool tooSteep = false;
					for (var doodadPointIndex = firstDoodadPoint; doodadPointIndex <= lastDoodadPoint; doodadPointIndex++) {
						if (doodadPointIndex < 0 || doodadPointIndex >= track.hmap.xsize) {
							continue;
						}
						track.GetPointAt(doodadPointIndex, out doodadPoint); // get track-height at doodad position -- not necessarily matching off the track layer
						var curDiff = Mathf.Abs(plane.Distance(doodadPoint));
						if (curDiff > maxHeightDiff) {
							maxHeightDiff = curDiff;
							if (curDiff > doodads[i].maxHeightDiff) {
								tooSteep = true;
								break;
							}
						}
					}
					if (tooSteep) {
						continue;
					}
					// The normal turned a quarter turn gives the surface direction used for the
					// rotation.
					normal.Set(plane.normal.y, -plane.normal.x);
					Quaternion rot = Drasania.Math.ToRotation(normal);
					block = TrackBlock.Create(prefab, ref doodads[i], new Vector3(requestedPos.x, requestedPos.y, doodadTrackOffsetZ), rot, root, atlas);
					block2 = TrackBlock.Create(prefab, ref doodads[i], new Vector3(requestedPos.x, requestedPos.y, doodadTrackOffsetZ2), rot, root2, atlas);
					block.GetComponent<Renderer>().sharedMaterial = mat;
					block2.GetComponent<Renderer>().sharedMaterial = mat2;
					// The next object starts at this one's right edge plus spacingX.
					x = requestedPos.x + doodads[i].extentX;
					doodadPlaced = true;
					break;
				}
				if (doodadPlaced) {
					x += spacingX;
					globalGroupRemaining--;
					batchObjects.Add(block.gameObject);
					batchObjects2.Add(block2.gameObject);
				} else {
					if (globalGroupRemaining == group - 1 && UnityEngine.Random.value > spawnProbability) {
						UnityEngine.Object.DestroyImmediate(block.gameObject);
						UnityEngine.Object.DestroyImmediate(block2.gameObject);
					}
					// Any failed placement ends the group; the next iteration starts a gap.
					globalGroupRemaining = 0;
				}
			} else {
				var isFinishLineSection = x > track.finishLinePosition - 20 && x < track.finishLinePosition + 80;
				for (var i = 0; i < doodads.Length; i++) {
					doodads[i].SelectRandomMesh(isFinishLineSection);
				}
				// Between groups the new size is 3 to 12. The gap is 1 to 3 box widths plus
				// spacing, e.g. 2 * 2 * 0.7 + 0.75 = 3.55 units for a box extentX of 0.7. Near the
				// finish line sponsored meshes are picked when any exist.
				group = UnityEngine.Random.Range(neighboursMinCount, neighboursMaxCount + 1);
				globalGroupRemaining = group;
				x += UnityEngine.Random.Range(doodadSpacingX1, doodadSpacingX2 + 1) * 2 * doodads[1].extentX + spacingX;
			}
		}
		StaticBatchingUtility.Combine(root);
		StaticBatchingUtility.Combine(root2);
	}

	/// <summary>
	/// Maps each 0..1 UV into the sprite's rectangle in atlas coordinates, e.g. u 0.5 in a rect at
	/// x 0.25 with width 0.25 becomes 0.375.
	/// </summary>
	static void SetAtlasTexCoords(Mesh mesh, string texture, UIAtlas atlas) {
		var sprite = atlas.GetSprite(texture);
		var rect = new Rect(sprite.x, sprite.y, sprite.width, sprite.height);
		rect = NGUIMath.ConvertToTexCoords(rect, atlas.texture.width, atlas.texture.height);
		var uvs = mesh.uv;
		for (var i = 0; i < uvs.Length; ++i) {
			var uv = uvs[i];
			uv.x = rect.x + uv.x * rect.width;
			uv.y = rect.y + uv.y * rect.height;
			uvs[i] = uv;
		}
		mesh.uv = uvs;
	}

	/// <summary>
	/// Uses the doodad's current mesh and scale, and marks the object static so
	/// StaticBatchingUtility.Combine can merge it.
	/// </summary>
	static TrackBlock Create(UnityEngine.Object prefab, ref Doodad doodad, Vector3 pos, Quaternion rot, GameObject root, UIAtlas atlas) {
		var go = (GameObject)UnityEngine.Object.Instantiate(prefab);
		go.name = prefab.name;
		var mf = go.GetComponent<MeshFilter>();
		mf.mesh = doodad.mesh;
		var tb = go.GetComponent<TrackBlock>();
		var tr = tb.transform;
		tr.parent = root.transform;
		tr.localPosition = pos;
		tr.localRotation = rot;
		tr.localScale = doodad.scale;
		go.isStatic = true;
		return tb;
	}

	/// <summary>
	/// One kind of decoration: candidate meshes plus the size and slope limits they share.
	/// </summary>
	class Doodad {
		public UnityEngine.Mesh mesh;
		public List<Mesh> meshes = new List<Mesh>();
		public List<Mesh> sponsorMeshes = new List<Mesh>();
		public float maxHeightDiff;
		public float extentX;
		public int extentPoints;
		public Vector3 scale;
		float minNormalY;

		public float maxAngle {
			set {
				// sin(90° + a) equals cos(a), so 60° gives 0.5 and 5° about 0.996; a plane passes
				// when its normal's y is larger.
				minNormalY = Mathf.Sin(Mathf.Deg2Rad * (90f + value));
			}
		}

		public bool IsAngleAllowed(Plane2 plane) {
			return plane.normal.y > minNormalY;
		}

		public void AddMesh(Track track, Mesh mesh, float scale, bool sponsor) {
			if (sponsor) {
				sponsorMeshes.Add(mesh);
			} else {
				meshes.Add(mesh);
			}
			// Scale and extents follow the last mesh added. For example, extent 0.7 gives
			// extentPoints ceil(0.7 / 1.8) = 1 column each side.
			this.scale = new Vector3(scale, scale, scale);
			this.extentX = scale * mesh.bounds.extents.x;
			this.extentPoints = Mathf.CeilToInt(this.extentX / track.scale.x);
			this.mesh = mesh;
		}

		/// <summary>
		/// Falls back to the regular meshes when sponsors are not requested or none exist.
		/// </summary>
		public void SelectRandomMesh(bool useSponsors) {
			if (useSponsors && sponsorMeshes.Count > 0) {
				mesh = sponsorMeshes[UnityEngine.Random.Range(0, sponsorMeshes.Count)];
			} else {
				mesh = meshes[UnityEngine.Random.Range(0, meshes.Count)];
			}
		}
	}
}
