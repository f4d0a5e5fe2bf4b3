using UnityEngine;

/// <summary>
/// Marks the object that receives the OnClick.../OnHover.../OnPress... messages of the MenuButtons
/// below it; a MenuButton without a target takes the nearest one on itself or its parents.
/// </summary>
public class ClickTarget : MonoBehaviour
{
}
