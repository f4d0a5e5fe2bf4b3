using UnityEngine;
using System;
using CameraExtensionMethods;

// Requires a hmap or csv to create the track.
[RequireComponent(typeof(MeshFilter))]
public class TrackMesh : Track
{

    // Fields -------------------------------------------
    // --------------------------------------------------
    private Mesh mesh;
    private int[] visibleTriangleIndices = new int[600];
    private int lastStripOffset = -1;
    private int lastNumberOfStripsForCamera = -1;
    private bool dirty = false;
    public Camera camera;
    private int numberOfStripsForCamera = 0;

    [SerializeField] private int sideBufferSize = 5;


    // Methods ------------------------------------------
    // --------------------------------------------------
    private void Start()
    {

        // Build mesh
        if (!mesh)
        {
            MeshFilter mf = gameObject.GetComponent<MeshFilter>();
            mesh = mf.mesh;
        }

        // Default to the main camera
        if (!camera)
        {
            camera = Camera.main;
        }
    }

    const int startupSize = 200;
    private const int growExtraTriangles = 16;

    /** Update the culling of the track, so the visible ends (outside the borders of
  * the screen) are not drawn
  */
    private void UpdateCulling()
    {
        Vector3 cameraMiddle = camera.transform.position;
        // The extents of the world XZ plane in the camera frustum, at the plane z = transform.position.Z.
        float planeWidth = camera.GetViewSizeAtDistance(transform.position.z - cameraMiddle.z).x;
        // For example a 40 unit wide view with scale.x 2 gives 20 strips.
        this.numberOfStripsForCamera = Mathf.CeilToInt(planeWidth / scale.x);
        // As the camera moves down the track, offset the first strip rendered by how far the camera has moved.
        int firstStrip = (int)(cameraMiddle.x / scale.x - numberOfStripsForCamera) / 2;

        // we want to round firstStrip down to a multiple of sideBufferSize.
        firstStrip -= firstStrip % sideBufferSize;

        // Rounding to a multiple of sideBufferSize makes firstStrip change in steps, which keeps
        // this test false for most frames.
        bool triangleIndicesHaveChanged = (firstStrip != lastStripOffset || numberOfStripsForCamera != lastNumberOfStripsForCamera);

        // The visible index buffer is rebuilt only when the first strip or the strip count moves,
        // so a still camera costs nothing per frame.
        if (triangleIndicesHaveChanged)
        {
            int numVerticesPerStrip = 2;
            int numStrips = numberOfStripsForCamera + sideBufferSize;
            int numTrianglesPerStrip = numVerticesPerStrip * 2 * 3; // there are two triangles per pair of vertices, and each triangle has three vertices.
            // Assuming width and bufferSize are both even, this part of the culling will only show whole triangles. At small
            // angles you can see small parts of the terrain get culled and appear again, but those parts are very small and it is neatly unnoticeable.

            int actualNumberOfTriangles = numStrips * numTrianglesPerStrip;
            // Holds 6 indices per height column, so dividing by numTrianglesPerStrip (12) gives
            // half the column count.
            int allTriangles = driveAreaIndices.Length;

            // The index of the first triangle we want to draw. If we go from zero to the upper limit,
            // we would need to access further than intended when the last part of the track is visible.
            int newFirstTriangle = Mathf.Min(Mathf.Max(0, firstStrip), (allTriangles / numTrianglesPerStrip) - numStrips);

            // Recreate the renderTriangles array if not big enough, with some extra room.
            if (visibleTriangleIndices == null || visibleTriangleIndices.Length < actualNumberOfTriangles)
            {
                // Grows with 48 ints of slack so small changes in strip count do not reallocate
                // every time.
                visibleTriangleIndices = new int[actualNumberOfTriangles + (numVerticesPerStrip * 3 * 4 * 2)];
            }

            // Copy all the relevant triangles to renderTriangles
            Array.Copy(driveAreaIndices, newFirstTriangle * numTrianglesPerStrip, visibleTriangleIndices, 0, actualNumberOfTriangles);
            Array.Clear(visibleTriangleIndices, actualNumberOfTriangles, visibleTriangleIndices.Length - actualNumberOfTriangles);

            // Set mesh indices to renderTriangles
            mesh.triangles = visibleTriangleIndices;

            // Save the settings for this camera setting.
            this.lastStripOffset = firstStrip;
            this.lastNumberOfStripsForCamera = numberOfStripsForCamera;
        }

    }

    void LateUpdate()
    {
        // Heights edited through SetHeight do not mark the mesh dirty; those edits are pushed with
        // ApplyChanges.
        if (dirty)
        {
            ReMesh();
        }
        // Runs after any rebuild, because ReMesh resets the triangles to the full index list.
        UpdateCulling();
    }

    private void ReMesh()
    {
        // Add terrain to the mesh
        if (!mesh)
        {
            MeshFilter mf = gameObject.GetComponent<MeshFilter>();
            mesh = mf.mesh;
        }
        // Clear comes first so that assigning a vertex array of a different length does not clash
        // with the old triangle indices.
        mesh.Clear();
        mesh.vertices = driveAreaVertices;
        mesh.colors = driveAreaColors;
        mesh.uv = driveAreaTexCoords;
        mesh.triangles = driveAreaIndices;
        mesh.bounds = driveAreaBounds;
        // Normals must be recalculated before softening, since SoftenNormalsInHills reads
        // mesh.normals.
        mesh.RecalculateNormals();
        SoftenNormalsInHills(mesh);
    }

    private void SoftenNormalsInHills(Mesh mesh)
    {
        Vector3[] normals = mesh.normals;
        for (int i = 0; i < normals.Length; i++)
        {
            // Only normals leaning far toward -x are changed; everything past -0.3 is squeezed to
            // a tenth of its excess, so -0.5 becomes -0.32.
            if (normals[i].x < -0.3f)
            {
                normals[i].x = -0.3f + (normals[i].x - -0.3f) * 0.1f;
                // y is rebuilt so the normal stays unit length, assuming z is near zero for this
                // flat strip.
                normals[i].y = Mathf.Sqrt(1f - (normals[i].x * normals[i].x));
            }
        }
        mesh.normals = normals;
    }

    public override void LoadFile(MutableDictionary environmentInfo, TrackData data, int laps, bool endlessMode, bool isEditableTrack)
    {
        base.LoadFile(environmentInfo, data, laps, endlessMode, isEditableTrack);

        // figure out the scaling and offset of the track texture

        Vector2 smudgeScale = new Vector2((float)environmentInfo["smudgeScaleX"], (float)environmentInfo["smudgeScaleY"]);
        Vector2 trackTextureScale = new Vector2((float)environmentInfo["trackTextureScaleX"], (float)environmentInfo["trackTextureScaleY"]);
        Vector2 trackTextureOffset = new Vector2((float)environmentInfo["trackTextureOffsetX"], (float)environmentInfo["trackTextureOffsetY"]);

        // normalize dumb numbers
        if (smudgeScale.x <= 0 && !environmentInfo.HasKey("trackTextureScaleX")) smudgeScale.x = 1;
        if (smudgeScale.y <= 0 && !environmentInfo.HasKey("trackTextureScaleY")) smudgeScale.y = 1;

        if (trackTextureScale.x <= 0 && !environmentInfo.HasKey("trackTextureScaleX")) trackTextureScale.x = 1;
        if (trackTextureScale.y <= 0 && !environmentInfo.HasKey("trackTextureScaleY")) trackTextureScale.y = 1;


        if (endlessMode)   // in endless mode, shrink the texture until it fits. There was some issues with non-integer
        {                        // scaling and positioning.
            // In endless mode the repeat count is rounded to a whole number so the texture lines
            // up where the track wraps; with a period of 100 and scale 0.123, 12.3 rounds to 12
            // and the scale becomes 0.12.
            float texturePeriod = hmap.xsize - 1 + padding;
            int numberOfRepeats = (int)((texturePeriod * trackTextureScale.x) + 0.5);
            int smudgeRepeats = (int)((texturePeriod * smudgeScale.x) + 0.5);
            trackTextureScale.x = numberOfRepeats / texturePeriod;
            smudgeScale.x = smudgeRepeats / texturePeriod;
        }

        string trackTexture = (string)environmentInfo["trackTexture"];
        Texture2D texture = GameResources.LoadTexture(trackTexture);
        texture.wrapMode = TextureWrapMode.Repeat;
        GetComponent<Renderer>().material.mainTexture = texture;
        GetComponent<Renderer>().material.mainTextureScale = trackTextureScale;
        GetComponent<Renderer>().material.mainTextureOffset = trackTextureOffset;
        BuildDriveAreaVertices();
        CalculateLighting();
        ReMesh();
    }


    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    private void OnDrawGizmosSelected()
    {
        Gizmos.DrawWireCube(this.transform.position + driveAreaBounds.center, driveAreaBounds.size);
    }

    public void BuildDriveAreaVertices()
    {
        int numVertices = hmap.xsize * 2;
        driveAreaVertices = new Vector3[numVertices];
        driveAreaTexCoords = new Vector2[numVertices];
        driveAreaColors = new Color[numVertices];

        float minHeight;
        float maxHeight;

        // The first leftSideWall.Length columns are passed to FindExtremeY.
        hmap.FindExtremeY(out minHeight, out maxHeight, leftSideWall.Length);

        this.driveAreaBounds = new Bounds
        {
            min = new Vector3(0, minHeight * scale.y, -driveAreaWidth),
            max = new Vector3(hmap.xsize * scale.x, maxHeight * scale.y, 0)
        };

        // Six indices per column; the last two columns get none, so their slots stay zero and form
        // degenerate triangles.
        driveAreaIndices = new int[((numVertices / 2) * 6)];

        int[] heightMap = hmap.heightData;

        float overallTexPosition = 0f;
        float fraction = 1f / driveAreaWidth;

        for (int w = 0; w < hmap.xsize; w++)
        {
            int i = w * 2;
            // Make a from left to right. Colorcoding for safety. Vertex makes an X pattern on mesh.normals, hence order has been redone
            float x = w * scale.x;
            float y = heightMap[w] * scale.y;
            driveAreaVertices[i] = new Vector3(x, y, -driveAreaWidth);
            driveAreaVertices[i + 1] = new Vector3(x, y, 0);

            float texX = overallTexPosition * fraction;
            driveAreaTexCoords[i] = new Vector2(texX, 0);
            driveAreaTexCoords[i + 1] = new Vector2(texX, 1);

            // Columns inside the left wall advance the texture by a fixed fraction; later columns
            // advance by the slope length, so steep parts are not stretched.
            if (w < leftSideWall.Length)
            {
                overallTexPosition += 1f / leftSideWall.Length;
            }
            else
            {
                // w is at least leftSideWall.Length here, so w - 1 is valid only while the wall
                // length is at least one.
                float lastY = heightMap[w - 1] * scale.y;
                float deltaX = scale.x;
                float deltaY = y - lastY;
                float realLen2D = Mathf.Sqrt(deltaX * deltaX + deltaY * deltaY);
                overallTexPosition += realLen2D;
            }
            driveAreaColors[i] = Color.white;
            driveAreaColors[i + 1] = Color.white;

            // Column w links to column w + 1, so the last pair of columns gets no triangles.
            if (w < hmap.xsize - 2)
            {
                driveAreaIndices[6 * w] = i;
                driveAreaIndices[6 * w + 1] = i + 1;
                driveAreaIndices[6 * w + 2] = i + 2;

                driveAreaIndices[6 * w + 3] = i + 2;
                driveAreaIndices[6 * w + 4] = i + 1;
                driveAreaIndices[6 * w + 5] = i + 3;
            }
        }
    }

    private void BuildBit(int x)
    {
        int i = x * 2;
        int[] heightMap = hmap.heightData;
        driveAreaVertices[i] = new Vector3(x * scale.x, heightMap[x] * scale.y, -driveAreaWidth);
        driveAreaVertices[i + 1] = new Vector3(x * scale.x, heightMap[x] * scale.y, 0);
        // These texture coordinates follow the slope length used by BuildDriveAreaVertices.
        UpdateTexCoords(x, x);
        driveAreaColors[i] = Color.white;
        driveAreaColors[i + 1] = Color.white;

        if (x < hmap.xsize - 2)
        {
            driveAreaIndices[6 * x] = i;
            driveAreaIndices[6 * x + 1] = i + 1;
            driveAreaIndices[6 * x + 2] = i + 2;

            driveAreaIndices[6 * x + 3] = i + 2;
            driveAreaIndices[6 * x + 4] = i + 1;
            driveAreaIndices[6 * x + 5] = i + 3;
        }
    }

    public int? PosToHeightMapIndex(Vector3 pos)
    {
        return PosToHeightMapIndex(pos.x);
    }

    public int? PosToHeightMapIndex(float posX)
    {
        if (hmap == null)
            return null;
        // convert from world space to identify the hmap[x] position
        int x = Mathf.RoundToInt(posX / scale.x);
        // x is a full height map index; the range test is made on the index shifted by startExtent
        // into data.heights.
        return (x - startExtent).IsWithin(0, data.heights.Length - 1) ? (int?)x : null;
    }

    public void SetHeights(int[] heights)
    {
        // data.heights keeps only the middle part, without the startExtent and endExtent padding.
        Array.Resize<int>(ref data.heights, heights.Length - startExtent - endExtent);
        for (int i = 0; i < data.heights.Length; i++)
        {
            data.heights[i] = heights[i + startExtent];
        }
        hmap.heightData = heights;
        hmap.xsize = heights.Length;
        UpdateBounds();
    }

    public void SetHeight(int index, float y)
    {
        // convert from world space to identify the hmap[x] position
        int worldSpaceY = Mathf.RoundToInt(y / scale.y);
        int i = index - startExtent;
        data.heights[i] = worldSpaceY;
        hmap.heightData[index] = worldSpaceY;
        // Editing the first editable point also levels all padding before it, so the start stays
        // flat.
        if (i == 0)
        {
            for (int pos = 0; pos < index; pos++)
            {
                hmap.heightData[pos] = worldSpaceY;
            }
        }
        // Editing the last editable point likewise levels all padding after it.
        if (i == data.heights.Length - 1)
        {
            for (int pos = index + 1; pos < hmap.heightData.Length; pos++)
            {
                hmap.heightData[pos] = worldSpaceY;
            }
        }
        UpdateBounds();
    }

    public float GetHeight(int index)
    {
        return hmap.heightData[index] * scale.y;
    }

    public void UpdateBounds()
    {
        float minHeight, maxHeight;
        hmap.FindExtremeY(out minHeight, out maxHeight, leftSideWall.Length);
        this.driveAreaBounds = new Bounds
        {
            min = new Vector3(0, minHeight * scale.y, -driveAreaWidth),
            max = new Vector3(hmap.xsize * scale.x, maxHeight * scale.y, 0)
        };
    }

    public void UpdateMeshAt(int index)
    {
        int i = index - startExtent;
        bool isFirst = i == 0;
        bool isLast = i == data.heights.Length - 1;
        // A point touches its neighbours, so one column either side is rebuilt, or all padding
        // when the edited point is an end point.
        int start = isFirst ? 0 : index - 1;
        int end = isLast ? hmap.heightData.Length - 1 : index + 1;
        for (int pos = start; pos <= end; pos++)
        {
            BuildBit(pos);
        }
        UpdateTexCoords(end + 1, hmap.xsize - 1);
    }

    private void UpdateTexCoords(int first, int last)
    {
        float fraction = 1f / driveAreaWidth;
        int[] heightMap = hmap.heightData;
        for (int w = first; w <= last; w++)
        {
            float texX = 0f;
            if (w > 0)
            {
                int v = w - 1;
                float step;
                if (v < leftSideWall.Length)
                {
                    step = 1f / leftSideWall.Length;
                }
                else
                {
                    float deltaY = heightMap[v] * scale.y - heightMap[v - 1] * scale.y;
                    step = Mathf.Sqrt(scale.x * scale.x + deltaY * deltaY);
                }
                texX = driveAreaTexCoords[2 * v].x + step * fraction;
            }
            driveAreaTexCoords[2 * w] = new Vector2(texX, 0);
            driveAreaTexCoords[2 * w + 1] = new Vector2(texX, 1);
        }
    }

    public void ApplyChanges()
    {
        mesh.Clear();
        mesh.vertices = driveAreaVertices;
        mesh.colors = driveAreaColors;
        mesh.uv = driveAreaTexCoords;
        mesh.triangles = driveAreaIndices;
        mesh.bounds = driveAreaBounds;
        mesh.RecalculateNormals();
        SoftenNormalsInHills(mesh);
    }

    // converts an x coordinate in world space to the corresponding coordinate in the height map
    private int GetHmapX(float worldSpaceX)
    {
        return Mathf.RoundToInt(worldSpaceX / scale.x);
    }

    // converts a y coordinate in world space to the corresponding coordinate in the height map
    private int GetHmapY(float worldSpaceY)
    {
        return Mathf.RoundToInt(worldSpaceY / scale.y);
    }

    public float GetWorldX(int hmapX)
    {
        return hmapX * scale.x;
    }

    public float GetWorldY(int hmapY)
    {
        return hmapY * scale.y;
    }

    private void CalculateLighting()
    {
    }

    /// <summary>
    /// Recalculates the tangents of the mesh, required for normal mapping.
    /// </summary>
    /// <param name="mesh">The mesh to calculate tangents for.</param>
    public static void RecalculateMeshTangents(Mesh mesh)
    {
        int[] triangles = mesh.triangles;
        Vector3[] vertices = mesh.vertices;
        Vector2[] uv = mesh.uv;
        Vector3[] normals = mesh.normals;

        int triangleCount = triangles.Length;
        int vertexCount = vertices.Length;

        Vector3[] tan1 = new Vector3[vertexCount];
        Vector3[] tan2 = new Vector3[vertexCount];

        Vector4[] tangents = new Vector4[vertexCount];

        // Tangents are summed per vertex over every triangle sharing it, then orthonormalized
        // against the normal.
        for (long a = 0; a < triangleCount; a += 3)
        {
            long i1 = triangles[a + 0];
            long i2 = triangles[a + 1];
            long i3 = triangles[a + 2];

            Vector3 v1 = vertices[i1];
            Vector3 v2 = vertices[i2];
            Vector3 v3 = vertices[i3];

            Vector2 w1 = uv[i1];
            Vector2 w2 = uv[i2];
            Vector2 w3 = uv[i3];

            float x1 = v2.x - v1.x;
            float x2 = v3.x - v1.x;
            float y1 = v2.y - v1.y;
            float y2 = v3.y - v1.y;
            float z1 = v2.z - v1.z;
            float z2 = v3.z - v1.z;

            float s1 = w2.x - w1.x;
            float s2 = w3.x - w1.x;
            float t1 = w2.y - w1.y;
            float t2 = w3.y - w1.y;

            // A triangle with collinear texture coordinates makes this divide by zero and gives
            // infinite values.
            float r = 1.0f / (s1 * t2 - s2 * t1);

            Vector3 sdir = new Vector3((t2 * x1 - t1 * x2) * r, (t2 * y1 - t1 * y2) * r,
                                        (t2 * z1 - t1 * z2) * r);
            Vector3 tdir = new Vector3((s1 * x2 - s2 * x1) * r, (s1 * y2 - s2 * y1) * r,
                                        (s1 * z2 - s2 * z1) * r);

            tan1[i1] += sdir;
            tan1[i2] += sdir;
            tan1[i3] += sdir;

            tan2[i1] += tdir;
            tan2[i2] += tdir;
            tan2[i3] += tdir;
        }


        for (long a = 0; a < vertexCount; ++a)
        {
            Vector3 n = normals[a];
            Vector3 t = tan1[a];

            Vector3.OrthoNormalize(ref n, ref t);

            tangents[a].x = t.x;
            tangents[a].y = t.y;
            tangents[a].z = t.z;
            // w stores the handedness of the tangent frame as -1 or 1.
            tangents[a].w = (Vector3.Dot(Vector3.Cross(n, t), tan2[a]) < 0.0f) ? -1.0f : 1.0f;
        }

        mesh.tangents = tangents;
    }
}
