using System.Collections.Generic;
using System.Linq;

namespace Drasania.Net
{
	/// <summary>
	/// A sponsored event run alongside jam rounds: its texts by key, its files (PNG images, fetched
	/// into the event's folder; "atlas" is the atlas texture) and the sprites of its atlas. When
	/// there is no event, exists is false.
	/// </summary>
	public class JamEvent : CachedItem<JamEvent>
	{
		public string id;
		public bool exists;
		public Dictionary<string, string> texts = new Dictionary<string, string>();
		public List<string> files = new List<string>();
		public List<UISpriteData> sprites = new List<UISpriteData>();

		public override bool Equals(JamEvent other)
		{
			return other != null && id == other.id && exists == other.exists && texts.IsContentEqual(other.texts) && files.IsContentEqual(other.files)
				&& sprites.Select(s => s.name + s.x + "," + s.y + "," + s.width + "," + s.height).SequenceEqual(other.sprites.Select(s => s.name + s.x + "," + s.y + "," + s.width + "," + s.height));
		}
	}
}
