// Stand-in for the Unity engine's Material and Shader (shader by name, properties kept in a table).
using System.Collections.Generic;

namespace UnityEngine
{
	public class Shader : Object
	{
		public Shader()
		{
			name = "";
		}

		/// <summary>No shaders are compiled here, so every name is found.</summary>
		public static Shader Find(string name) => new Shader { name = name };
	}

	public class Material : Object
	{
		// Replaced, never changed in place, so copies of a material may share it.
		Dictionary<string, object> props = new Dictionary<string, object>();
		int queue = -1;

		public Material() : this(Shader.Find(""))
		{
		}

		public Material(Shader shader)
		{
			this.shader = shader;
			name = "";
		}

		public Material(Material source)
		{
			shader = source.shader;
			props = source.props;
			queue = source.queue;
			name = source.name;
		}

		public Shader shader { get; set; }

		/// <summary>-1 (the default) stands for the shader's queue, Geometry.</summary>
		public int renderQueue { get { return queue >= 0 ? queue : (int)Rendering.RenderQueue.Geometry; } set { queue = value; } }
		public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
		public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
		public Vector2 mainTextureScale { get { return GetTextureScale("_MainTex"); } set { SetTextureScale("_MainTex", value); } }
		public Vector2 mainTextureOffset { get { return GetTextureOffset("_MainTex"); } set { SetTextureOffset("_MainTex", value); } }

		void Set(string key, object value)
		{
			props = new Dictionary<string, object>(props);
			props[key] = value;
		}

		T Get<T>(string key, T fallback)
		{
			object v;
			return props.TryGetValue(key, out v) ? (T)v : fallback;
		}


		public void SetColor(string propertyName, Color value) => Set(propertyName, value);
		public Color GetColor(string propertyName) => Get(propertyName, Color.white);
		public void SetTexture(string propertyName, Texture value) => Set(propertyName, value);
		public Texture GetTexture(string propertyName) => Get<Texture>(propertyName, null);
		public void SetTextureOffset(string propertyName, Vector2 value) => Set("offset:" + propertyName, value);
		public Vector2 GetTextureOffset(string propertyName) => Get("offset:" + propertyName, Vector2.zero);
		public void SetTextureScale(string propertyName, Vector2 value) => Set("scale:" + propertyName, value);
		public Vector2 GetTextureScale(string propertyName) => Get("scale:" + propertyName, Vector2.one);
	}
}
