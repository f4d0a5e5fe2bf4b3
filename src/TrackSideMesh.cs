/*
 * Builds decorative track-side meshes and culls them to the camera each frame. BuildSide lays
 * random atlas sprites, or tinted skirt quads, end to end along the track's height profile,
 * splitting a sprite where the ground bends too far from a straight line. BuildSkirtFollowingTrack
 * instead emits one quad per height-map column. Both keep the full vertex and index arrays in
 * m_vertices and m_indices. UpdateCulling then copies a chunk-aligned window of m_indices around
 * the camera into the mesh. It reads cameraTransform and halfCameraWidth, which only
 * SetCameraViewSize assigns, so that call has to come before the first Update.
 */
using UnityEngine;
using System.Collections.Generic;
using CameraExtensionMethods;

[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]

public class TrackSideMesh : MonoBehaviour
{

    /// <summary>
    /// Assigned to the renderer whenever a skirt is built, after which the renderer's material
    /// color is set to the requested tint.
    /// </summary>
    [SerializeField]
    private Material skirtBaseMaterial;

    private Track track;

    private Mesh mesh;
    /// <summary>
    /// Complete triangle list in increasing x order, six entries per quad; UpdateCulling walks it
    /// in steps of six and copies slices of it to the mesh.
    /// </summary>
    private int[] m_indices;
    private Vector3[] m_vertices;
    /// <summary>
    /// Buffer handed to mesh.triangles; it may be longer than the visible window, with its tail
    /// zeroed.
    /// </summary>
    private int[] m_visibleIndices;

    /// <summary>
    /// Offsets into m_indices, in multiples of six, of the window last sent to the mesh; each
    /// culling pass searches outward from them, so a small camera move needs only a few steps.
    /// </summary>
    private int firstStrip;
    private int lastStrip;

    private Transform cameraTransform;

    // cut off the mesh into discrete chunks of its own triangles of this size
    private int bufferChunks = 10;
    /// <summary>
    /// Half the visible width at this mesh's depth, set by SetCameraViewSize.
    /// </summary>
    private float halfCameraWidth;

    private void Update()
    {
        UpdateCulling();
    }

    private void UpdateCulling()
    {
        float cameraPos = cameraTransform.position.x;
        float paddingTiles = 3;
        // Without a GameSystem instance, the margin on each side grows from 3 to 20 world units.
        if (!MonoSingleton<GameSystem>.hasInstance)
        {
            paddingTiles = 20;
        }
        float renderStart = cameraPos - halfCameraWidth - paddingTiles;
        float renderEnd = cameraPos + halfCameraWidth + paddingTiles;
        int numVerticesPerTileSegment = 6;
        int newFirstStrip = firstStrip;
        // Step right from last frame's start until a quad's first vertex reaches the left edge; if
        // none does, the start is clamped to the last quad.
        while (newFirstStrip < m_indices.Length && m_vertices[m_indices[newFirstStrip]].x < renderStart)
        {
            newFirstStrip += numVerticesPerTileSegment;
        }
        if (newFirstStrip >= m_indices.Length)
        {
            newFirstStrip = m_indices.Length - numVerticesPerTileSegment;
        }
        // Backtrack a little
        while (newFirstStrip >= 0 && m_vertices[m_indices[newFirstStrip]].x > renderStart - 5)
        {
            newFirstStrip -= numVerticesPerTileSegment;
        }
        // The backtrack above leaves the start at least 5 units left of renderStart, or below
        // zero, which is clamped here before rounding down to a 60-index chunk (130 becomes 120).
        if (newFirstStrip < 0)
        {
            newFirstStrip = 0;
        }
        // round down to chunk size
        newFirstStrip = newFirstStrip - newFirstStrip % (bufferChunks * numVerticesPerTileSegment);

        // Now from lastStrip to the right:
        int newLastStrip = lastStrip;
        // Mirror of the left edge: step back while past renderEnd, then forward until a quad
        // reaches renderEnd.
        while (newLastStrip >= 0 && m_vertices[m_indices[newLastStrip]].x > renderEnd)
        {
            newLastStrip -= numVerticesPerTileSegment;
        }
        if (newLastStrip < 0)
        {
            newLastStrip = 0;
        }
        while (newLastStrip < m_indices.Length && m_vertices[m_indices[newLastStrip]].x < renderEnd)
        {
            newLastStrip += numVerticesPerTileSegment;
        }
        // round up to chunk size
        newLastStrip = newLastStrip + bufferChunks * numVerticesPerTileSegment - newLastStrip % (bufferChunks * numVerticesPerTileSegment);
        // Might go just a bit too far
        if (newLastStrip >= m_indices.Length)
        {
            // The round-up above always adds at least one chunk: with chunks of 60, offset 130
            // becomes 180 and 120 also becomes 180; this clamp keeps the end on the last quad.
            newLastStrip = m_indices.Length - numVerticesPerTileSegment;
        }

        // The mesh's triangles are reassigned only when the window has moved; otherwise the mesh
        // keeps the last list.
        if (firstStrip != newFirstStrip || lastStrip != newLastStrip)
        {
            // The copied range is newFirstStrip up to but not including newLastStrip, so the quad
            // starting at newLastStrip is not drawn.
            int renderLength = newLastStrip - newFirstStrip;
            if (m_visibleIndices == null || renderLength > m_visibleIndices.Length)
            {
                // Twice the needed length is allocated so that somewhat wider windows later can
                // reuse the same buffer.
                m_visibleIndices = new int[2 * renderLength];
            }
            System.Array.Copy(m_indices, newFirstStrip, m_visibleIndices, 0, renderLength);
            // Zeroed leftovers become triangles with all three corners on vertex 0, which cover no
            // area and draw nothing.
            for (int i = renderLength; i < m_visibleIndices.Length; i++)
            {
                m_visibleIndices[i] = 0;
            }
            mesh.triangles = m_visibleIndices;
            firstStrip = newFirstStrip;
            lastStrip = newLastStrip;
        }
    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    private void OnDrawGizmosSelected()
    {
        // Draws the mesh bounds as a wire box, offset by this object's position, while the object
        // is selected.
        if (mesh != null)
        {
            Gizmos.DrawWireCube(this.transform.position + mesh.bounds.center, mesh.bounds.size);
        }
    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    private void DrawCameraDebugLines(float cameraPosX)
    {
        // Draws two 10-unit vertical lines, standing on the track surface, at the left and right
        // edges of the visible width around cameraPosX.
        if (!DebugSettings.instance.drawCameraDebugLines)
            return;

        Debug.DrawLine(new Vector3(cameraPosX - halfCameraWidth, track.GetInterpolatedHeightAt(cameraPosX - halfCameraWidth), this.transform.position.z),
                       new Vector3(cameraPosX - halfCameraWidth, track.GetInterpolatedHeightAt(cameraPosX - halfCameraWidth) + 10, this.transform.position.z));

        Debug.DrawLine(new Vector3(cameraPosX + halfCameraWidth, track.GetInterpolatedHeightAt(cameraPosX + halfCameraWidth), this.transform.position.z),
                       new Vector3(cameraPosX + halfCameraWidth, track.GetInterpolatedHeightAt(cameraPosX + halfCameraWidth) + 10, this.transform.position.z));
    }

    public void SetCameraViewSize(Camera bikeCamera)
    {
        cameraTransform = bikeCamera.transform;
        // View width at the depth of this mesh, measured from the camera's z; culling then
        // compares vertex x against camera x plus or minus half of it.
        float planeWidth = bikeCamera.GetViewSizeAtDistance(transform.position.z - cameraTransform.position.z).x;
        halfCameraWidth = planeWidth / 2;
        float middlePos = bikeCamera.transform.position.x;
    }

    private UIAtlas atlas;

    public void BuildSide(MutableDictionary environmentInfo, Track track, int seed, float atZ, float yOffset, float stretch, bool isSkirt, Color color, bool isNear)
    {

        // The atlas is named by the environment entry; the sprites and the non-skirt material both
        // come from it.
        atlas = GameResources.LoadAtlas("Atlases/" + (string)environmentInfo["environment"]);
        atlas.SetTextureQuality();

        this.track = track;
        // A fixed seed makes the same sequence of sprite choices repeat for the same seed.
        UnityEngine.Random.seed = seed;

        MutableDictionary sides = (MutableDictionary)environmentInfo["trackSideSprites"];
        MutableDictionary.Array array;
        if (isNear)
        {
            // Near sides use the front sprite list, far sides the back list.
            array = (MutableDictionary.Array)sides["front"];
        }
        else
        {
            array = (MutableDictionary.Array)sides["back"];
        }

        UISpriteData[] sprites = new UISpriteData[array.Count];
        for (int i = 0; i < sprites.Length; i++)
        {
            sprites[i] = atlas.GetSprite((string)array[i]);
        }

        if (isSkirt)
        {
            GetComponent<Renderer>().material = skirtBaseMaterial;
            GetComponent<Renderer>().material.color = color;
        }
        else
        {
            GetComponent<Renderer>().material = atlas.spriteMaterial;
        }
        if (mesh == null)
        {
            MeshFilter mf = GetComponent<MeshFilter>();
            if (mf != null)
            {
                mesh = mf.mesh;
            }
        }

        // Converts sprite pixel sizes and the allowed height difference to world units: a sprite
        // 500 pixels wide after GetOriginalTextureSize spans 6 units.
        Vector2 textureSizeMultiplier = new Vector2(0.012f, 0.012f);

        List<Vector3> vertices = new List<Vector3>();
        List<Vector2> texCoords = new List<Vector2>();
        List<int> indices = new List<int>();

        float z = atZ;

        float x = 0f;

        float allowedHightDiff = (float)environmentInfo["allowedTrackSideHightDiff"] * textureSizeMultiplier.y;
        int stripIndex = 0;

        // Each pass lays one sprite starting at x; the loop stops once x reaches the track's
        // actualLength, and does not run for a non-skirt side with no sprites.
        while (x < track.actualLength && (isSkirt || sprites.Length > 0))
        {
            UISpriteData sprite = sprites[UnityEngine.Random.Range(0, sprites.Length)];

            Vector2 textureSize = new Vector2(Platform.GetOriginalTextureSize(sprite.width) * textureSizeMultiplier.x, Platform.GetOriginalTextureSize(sprite.height) * textureSizeMultiplier.y);
            float targetX = textureSize.x;

            // The heights at the sprite's two ends define a straight baseline that the inner
            // columns are tested against.
            float startY = track.GetInterpolatedHeightAt(x);
            float endY = track.GetInterpolatedHeightAt(x + targetX);

            // The columns tested are those after x up to the one at the sprite's end.
            int startIndex = track.GetColumn(x) + 1;
            int endIndex = track.GetColumn(x + targetX);

            float uvPosX = 0;

            bool usePointB = true;
            Vector2 pointB = new Vector2(x, startY);

            Vector2 p;
            // A column straying from the baseline by more than allowedHightDiff forces a split
            // there; a column within tolerance is remembered in pointB, moved onto the baseline.
            for (int i = startIndex; i <= endIndex && i < track.hmap.xsize; i++)
            {
                track.GetPointAt(i, out p);
                // Fraction along the sprite: 0 at x and 1 at x + targetX.
                float righter = (p.x - x) / targetX;

                float heightDiff = p.y - Mathf.Lerp(startY, endY, righter);

                if (Mathf.Abs(heightDiff) > allowedHightDiff)
                {
                    // If an in-tolerance column is pending, a piece up to it is closed first, so
                    // the split starts from the last column that fitted.
                    if (!usePointB)
                    {
                        CreateSlice(yOffset, vertices, texCoords, z, x, startY, sprite, textureSize, stretch, uvPosX, isSkirt);
                        // uvPosX is the fraction of sprite width used so far: a 6-unit sprite
                        // split 2 units in gives 1/3, so the next piece continues the texture
                        // instead of restarting it.
                        uvPosX += (pointB.x - x) / textureSize.x;
                        CreateSlice(yOffset, vertices, texCoords, z, pointB.x, pointB.y, sprite, textureSize, stretch, uvPosX, isSkirt);

                        // targetX shrinks to the width still left, so the final piece still ends
                        // at the sprite's original end.
                        targetX -= pointB.x - x;
                        x = pointB.x;
                        startY = pointB.y;

                        GenerateTriangleStrip(isSkirt, stripIndex++, indices);
                    }

                    CreateSlice(yOffset, vertices, texCoords, z, x, startY, sprite, textureSize, stretch, uvPosX, isSkirt);
                    uvPosX += (p.x - x) / textureSize.x;
                    CreateSlice(yOffset, vertices, texCoords, z, p.x, p.y, sprite, textureSize, stretch, uvPosX, isSkirt);

                    targetX -= p.x - x;
                    x = p.x;
                    startY = p.y;

                    GenerateTriangleStrip(isSkirt, stripIndex++, indices);

                    usePointB = true;
                }
                else
                {
                    pointB.x = p.x;
                    pointB.y = p.y - heightDiff;
                    // usePointB false means pointB holds a pending column.
                    usePointB = false;
                }
            }

            // The final piece runs from the current x to the sprite's end, with its right edge at
            // u = 1.
            CreateSlice(yOffset, vertices, texCoords, z, x, startY, sprite, textureSize, stretch, uvPosX, isSkirt);
            CreateSlice(yOffset, vertices, texCoords, z, x + targetX, endY, sprite, textureSize, stretch, 1f, isSkirt);
            x += targetX;

            // Every piece adds two slices of two vertices each and one strip of six indices, so
            // strip n uses vertices 4n to 4n+3.
            GenerateTriangleStrip(isSkirt, stripIndex++, indices);
        }

        mesh.Clear();
        // The arrays are kept for UpdateCulling.
        mesh.vertices = m_vertices = vertices.ToArray();
        mesh.uv = texCoords.ToArray();
        mesh.triangles = m_indices = indices.ToArray();
        // Bounds span x from 0 to the laid length, with 100 units added to the drive area's height
        // and a depth of 100 around its centre.
        mesh.bounds = new Bounds
        {
            size = new Vector3(x, track.driveAreaBounds.size.y + 100, 100),
            center = new Vector3(x / 2, track.driveAreaBounds.center.y, track.driveAreaBounds.center.z)
        };

    }

    private void GenerateTriangleStrip(bool isSkirt, int stripIndex, List<int> indices)
    {
        int yOffset = 0;
        int interleave = 2;
        // Strip n starts at vertex 4n; v and v+1 are the first slice's pair, v+2 and v+3 the
        // second's, giving triangles (v, v+2, v+1) and (v+1, v+2, v+3).
        int v = stripIndex * interleave * 2;
        if (!isSkirt)
        {
            // avoid needing to specify y (which causes artefacts in the img), only draw triangles going with the y position
            indices.Add(v);
            indices.Add(v + interleave);
            indices.Add(v + 1);

            indices.Add(v + 1);
            indices.Add(v + interleave);
            indices.Add(v + interleave + 1);
        }
        else
        {
            // With yOffset at zero, this branch emits the same six indices as the sprite branch.
            indices.Add(v + yOffset);
            indices.Add(v + interleave + yOffset);
            indices.Add(v + 1 + yOffset);

            indices.Add(v + 1 + yOffset);
            indices.Add(v + interleave + yOffset);
            indices.Add(v + interleave + yOffset + 1);
        }
    }

    private void CreateSlice(float yOffset, List<Vector3> vertices, List<Vector2> texCoords, float z, float x, float y, UISpriteData sprite, Vector2 textureSize, float stretch, float uvPosX, bool isSkirt)
    {
        // Sprite slices stand on the ground height plus yOffset and reach textureSize.y above
        // that.
        float upperY = y + yOffset + textureSize.y;
        float lowerY = y + yOffset;
        if (isSkirt)
        {
            vertices.Add(new Vector3(x, lowerY, z));
            texCoords.Add(new Vector2(0, 0));
            // The skirt's bottom vertex sits at the absolute height -stretch rather than relative
            // to y; both skirt vertices get zero UVs.
            vertices.Add(new Vector3(x, -stretch, z));
            texCoords.Add(new Vector2(0, 0));
        }
        else
        {

            Rect rect = new Rect(sprite.x, sprite.y, sprite.width, sprite.height);
            // avoid texture bleeding
            float texturePadding = 1f;
            // Trims 1 pixel from each side and 5 from the height, keeping sampling away from
            // neighbouring sprites in the atlas.
            rect.x += texturePadding;
            rect.width -= texturePadding * 2;
            rect.height -= texturePadding * 5;

            // Converts the pixel rect to normalized atlas coordinates; uvPosX then picks a column
            // across it.
            Rect tc = NGUIMath.ConvertToTexCoords(rect, atlas.texture.width, atlas.texture.height);
            vertices.Add(new Vector3(x, upperY, z));
            texCoords.Add(new Vector2(tc.x + uvPosX * tc.width, tc.y + tc.height));
            vertices.Add(new Vector3(x, lowerY, z));
            texCoords.Add(new Vector2(tc.x + uvPosX * tc.width, tc.y));

        }
    }

    /**
  * A skirt that follows the track's width and x positions
  */
    public void BuildSkirtFollowingTrack(MutableDictionary environmentInfo, Track track, float stretch, Color color)
    {
        GetComponent<Renderer>().material = skirtBaseMaterial;
        GetComponent<Renderer>().material.color = color;
        if (mesh == null)
        {
            MeshFilter mf = GetComponent<MeshFilter>();
            if (mf != null)
            {
                mesh = mf.mesh;
            }
        }

        // One vertex pair per height-map column and two triangles per gap: 3 columns give 6
        // vertices and 12 indices.
        int numVertices = 2 * track.hmap.xsize;
        int numStrips = (2 * (track.hmap.xsize - 1));

        m_vertices = new Vector3[numVertices];
        m_indices = new int[3 * numStrips];

        // The skirt hangs at the drive area's near edge, from the track height down by stretch.
        float z = -track.driveAreaWidth;
        for (int i = 0; i < track.hmap.xsize - 1; i++)
        {
            float x = track.scale.x * i;
            float y = track.GetHeightAt(i);
            m_vertices[2 * i].Set(x, y, z);
            m_vertices[2 * i + 1].Set(x, y - stretch, z);
            m_indices[6 * i] = (2 * i);
            m_indices[6 * i + 1] = (2 * i + 2);
            m_indices[6 * i + 2] = (2 * i + 1);
            m_indices[6 * i + 3] = (2 * i + 2);
            m_indices[6 * i + 4] = (2 * i + 3);
            m_indices[6 * i + 5] = (2 * i + 1);
        }
        // The last column is written after the loop because it has no quad to its right.
        int last = track.hmap.xsize - 1;
        float lastX = track.scale.x * last;
        float lastY = track.GetHeightAt(last);
        m_vertices[2 * last].Set(lastX, lastY, z);
        m_vertices[2 * last + 1].Set(lastX, lastY - stretch, z);

        mesh.Clear();
        mesh.vertices = m_vertices;
        mesh.triangles = m_indices;
        mesh.bounds = new Bounds
        {
            size = new Vector3(track.scale.x * track.hmap.xsize, track.driveAreaBounds.size.y + 100, 100),
            center = new Vector3(track.scale.x * track.hmap.xsize / 2, track.driveAreaBounds.center.y, track.driveAreaBounds.center.z)
        };
    }

}
