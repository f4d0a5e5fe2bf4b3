// Stand-in for the Unity engine's Camera, Canvas, Light and RenderSettings (projection maths, no drawing).
namespace UnityEngine
{
	public class Camera : Behaviour
	{
		float? fixedAspect;

		public float fieldOfView { get; set; } = 60f;
		public bool orthographic { get; set; }
		public float orthographicSize { get; set; } = 5f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;

		/// <summary>Viewport rect in 0-1 units of the screen (or of the target texture).</summary>
		public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
		public RenderTexture targetTexture { get; set; }

		/// <summary>The first enabled camera, on an active object, tagged MainCamera.</summary>
		public static Camera main
		{
			get
			{
				foreach (Camera c in FindObjectsOfType<Camera>())
				{
					if (c.isActiveAndEnabled && c.gameObject.tag == "MainCamera")
					{
						return c;
					}
				}
				return null;
			}
		}

		public Rect pixelRect
		{
			get
			{
				float sw = targetTexture != null ? targetTexture.width : Screen.width;
				float sh = targetTexture != null ? targetTexture.height : Screen.height;
				Rect r = rect;
				return new Rect(r.x * sw, r.y * sh, r.width * sw, r.height * sh);
			}
		}

		/// <summary>Width over height of the view; follows the pixel rect until set.</summary>
		public float aspect
		{
			get
			{
				Rect r = pixelRect;
				return fixedAspect ?? (r.height > 0f ? r.width / r.height : 1f);
			}
			set { fixedAspect = value; }
		}

		// Half the view's width and height at the given distance in front of the camera.
		Vector2 HalfView(float distance)
		{
			float half = orthographic ? orthographicSize : distance * (float)System.Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
			return new Vector2(half * aspect, half);
		}

		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
			Vector2 half = HalfView(p.z);
			return new Vector3(0.5f + 0.5f * p.x / half.x, 0.5f + 0.5f * p.y / half.y, p.z);
		}

		public Vector3 ViewportToWorldPoint(Vector3 position)
		{
			Vector2 half = HalfView(position.z);
			Vector3 p = new Vector3((position.x * 2f - 1f) * half.x, (position.y * 2f - 1f) * half.y, position.z);
			return transform.position + transform.rotation * p;
		}

		public Vector3 ScreenToViewportPoint(Vector3 position)
		{
			Rect r = pixelRect;
			return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z);
		}

		public Vector3 ViewportToScreenPoint(Vector3 position)
		{
			Rect r = pixelRect;
			return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
		}

		public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));

		/// <summary>A ray from the near plane through the viewport point.</summary>
		public Ray ViewportPointToRay(Vector3 position)
		{
			Vector3 origin = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
			Vector3 direction = orthographic ? transform.rotation * Vector3.forward : origin - transform.position;
			return new Ray(origin, direction.normalized);
		}

		public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
	}

	public class Canvas : Behaviour
	{
		public RenderMode renderMode { get; set; }
		public int sortingOrder { get; set; }
		public Camera worldCamera { get; set; }
	}

	public class Light : Behaviour
	{
		public Color color { get; set; } = Color.white;
		public float intensity { get; set; } = 1f;
	}

	public static class RenderSettings
	{
		public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
	}
}
