using UnityEngine;

/// <summary>
/// Marks a mesh that TrackSelectOverlays sweeps its shared overlay texture across.
/// </summary>
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class OverlayObject : MonoBehaviour
{
}
