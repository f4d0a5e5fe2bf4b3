using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// The signs a player puts on a track in the track preview. They are kept per track in a small
/// file under the documents folder: one entry per sign with its type and position.
/// </summary>
public class Annotations : MonoBehaviour
{
	public enum AnnotationType
	{
		Green
	}

	private readonly List<AnnotationSign> signs = new List<AnnotationSign>();
	private readonly Dictionary<AnnotationSign, AnnotationType> signTypes = new Dictionary<AnnotationSign, AnnotationType>();

	private static string GetSavePath(TrackDescriptor track)
	{
		return Paths.Combine(Paths.DocumentsPath, "Annotations", Paths.RemoveInvalidCharacters(track.filename ?? track.name) + ".json");
	}

	public GameObject AddAnnotation(AnnotationType type, Vector2 position, Func<AnnotationSign, bool> onPress)
	{
		GameObject sign = new GameObject("Annotation " + type);
		sign.transform.parent = transform;
		sign.transform.position = new Vector3(position.x, position.y, 0f);
		sign.AddComponent<BoxCollider>();
		AnnotationSign annotationSign = sign.AddComponent<AnnotationSign>();
		annotationSign.onPress = delegate(AnnotationSign pressed) { onPress(pressed); };
		signs.Add(annotationSign);
		signTypes[annotationSign] = type;
		return sign;
	}

	/// <summary>
	/// Signs destroyed since they were added are left out.
	/// </summary>
	public void SaveAnnotations(TrackDescriptor track)
	{
		List<object> entries = new List<object>();
		foreach (AnnotationSign sign in signs)
		{
			if (sign == null)
			{
				continue;
			}
			Vector3 position = sign.transform.position;
			entries.Add(new Dictionary<string, object> { { "type", signTypes[sign].ToString() }, { "x", position.x }, { "y", position.y } });
		}
		string path = GetSavePath(track);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		JSON.SaveToFile(path, new Dictionary<string, object> { { "annotations", entries } });
	}

	/// <summary>
	/// Replaces the signs shown with the ones saved for the track; a track without a file has none.
	/// </summary>
	public void LoadAnnotations(TrackDescriptor track, Func<AnnotationSign, bool> onPress)
	{
		foreach (AnnotationSign sign in signs)
		{
			if (sign != null)
			{
				Destroy(sign.gameObject);
			}
		}
		signs.Clear();
		signTypes.Clear();
		string path = GetSavePath(track);
		if (!File.Exists(path))
		{
			return;
		}
		MutableDictionary saved = new MutableDictionary(path);
		MutableDictionary.Array entries = (MutableDictionary.Array)saved["annotations"];
		for (int i = 0; entries != null && i < entries.Count; i++)
		{
			AnnotationType type;
			if (Enum.TryParse((string)entries[i]["type"], out type))
			{
				AddAnnotation(type, new Vector2((float)entries[i]["x"], (float)entries[i]["y"]), onPress);
			}
		}
	}
}
