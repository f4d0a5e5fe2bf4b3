/*
 * Holds inspector-assigned banner, logo and event-text widgets for a loading display.
 */
using UnityEngine;

public class JamEventLoading : MonoBehaviour
{
	public UISprite banner;
	public UISprite logo;
	public UILabel eventText;
}
