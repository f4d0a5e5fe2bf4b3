/*
 * Draws one saved height prefab as a small line graph on a button, or blanks and disables the
 * button when its slot holds no prefab.
 */
using UnityEngine;

public class TrackPrefabButton : MonoBehaviour {
    private LineRenderer lineRenderer;
    private UIButton button;

    private int[] heights;
    private int highestPoint;
    private int lowestPoint;

    public UIButton deleteButton;

    void Awake() {
        lineRenderer = gameObject.GetComponent<LineRenderer>();
        button = gameObject.GetComponent<UIButton>();
    }

    /// <summary>
    /// Scales the heights into a 90 by 50 box centred on the origin: x runs from -45 to 45 by
    /// index, and y runs from -25 at the lowest height to 25 at the highest. E.g. heights 0, 4, 2
    /// give the points (-45,-25), (0,25) and (45,0). A flat piece divides by 1, so every point sits
    /// at -25.
    /// </summary>
    public void Setup(int[] heights) {
        this.heights = heights;
        highestPoint = int.MinValue;
        lowestPoint = int.MaxValue;
        foreach (var height in heights) {
            if (highestPoint < height)
                highestPoint = height;
            if (lowestPoint > height)
                lowestPoint = height;
        }
        button.isEnabled = true;
        deleteButton.gameObject.SetActive(true);

        lineRenderer.enabled = true;
        lineRenderer.SetVertexCount(heights.Length);
        lineRenderer.SetColors(Color.white, Color.white);
        lineRenderer.SetWidth(0.005f, 0.005f);
        lineRenderer.sortingOrder = 10000;

        int count = heights.Length;
        float delta = Mathf.Max(1, highestPoint - lowestPoint);
        Vector3 posOffset = transform.localPosition;
        for (int i = 0; i < count; i++) {
            float x = ((float) i / Mathf.Max(1, count - 1)) * 2.0f - 1.0f;
            float y = ((heights[i] - lowestPoint) / delta) * 2.0f - 1.0f;
            lineRenderer.SetPosition(i, new Vector3(x * 45, y * 25, 1));
        }
    }

    public void Disable() {
        lineRenderer.enabled = false;
        button.isEnabled = false;
        deleteButton.gameObject.SetActive(false);
    }
}
