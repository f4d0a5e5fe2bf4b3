// Stand-in for the Unity engine's LayerMask (layer bit masks and the project's layer names).
namespace UnityEngine
{
	public struct LayerMask
	{
		// The engine's built-in layers and the project's user layers.
		static readonly string[] layerNames = new string[32]
		{
			"Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
			"Menu", null, null, null, null, null, null, null,
			null, null, null, null, null, null, null, null,
			null, null, null, null, null, null, null, null
		};

		int m_Mask;

		public int value { get { return m_Mask; } set { m_Mask = value; } }

		public static implicit operator int(LayerMask mask) { return mask.m_Mask; }

		public static implicit operator LayerMask(int intVal)
		{
			LayerMask mask;
			mask.m_Mask = intVal;
			return mask;
		}

		// Layer number of the named layer, or -1 when there is none.
		public static int NameToLayer(string layerName)
		{
			return layerName == null ? -1 : System.Array.IndexOf(layerNames, layerName);
		}
	}
}
