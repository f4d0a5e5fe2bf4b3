/*
 * Static helpers for parenting, instantiating, clearing and relayering GameObjects; every AddChild
 * overload ends in the Transform, Transform version.
 */
using System;
using UnityEngine;
using Object=UnityEngine.Object;

public class GameObjectTools
{
	public GameObjectTools()
	{
	}

	public static void AddChild(GameObject parent,GameObject child)
	{
		AddChild(parent.transform,child.transform);
	}

	public static void AddChild(GameObject parent,Transform child)
	{
		AddChild(parent.transform,child);
	}

	public static void AddChild(Transform parent,GameObject child)
	{
		AddChild(parent,child.transform);
	}

	/// <summary>
	/// Assigning parent keeps the world pose, which changes the local values; restoring them
	/// afterwards keeps the child's local offset, scale and rotation relative to the new parent.
	/// </summary>
	public static void AddChild(Transform parent,Transform child)
	{
		Vector3 localPosition = child.localPosition;
		Vector3 localScale = child.localScale;
		Quaternion localRotation = child.localRotation;

		child.parent = parent;

		child.localPosition = localPosition;
		child.localScale = localScale;
		child.localRotation = localRotation;
	}

	public static T Instantiate<T> (GameObject prefab) where T : Component
	{
		GameObject instance = Object.Instantiate<GameObject>(prefab);

		// If the prefab has no T, the new instance still remains in the scene but no component is
		// returned.
		var component = instance.GetComponent<T>();

		return component;
	} 

	public static void DestroyAllChildrenImmediate(Transform parent)
	{
		while(parent.childCount > 0)
		{
			// DestroyImmediate removes the child at once, so childCount drops on each pass; taking
			// the last child avoids shifting indices.
			Transform child = parent.GetChild(parent.childCount - 1);
			UnityEngine.Object.DestroyImmediate(child.gameObject);
		}
	}

	public static void SetLayer(GameObject gameObject,int layer)
	{
		gameObject.layer = layer;

		for(int i = 0;i < gameObject.transform.childCount;i++)
		{
			SetLayer(gameObject.transform.GetChild(i).gameObject,layer);
		}
	}
}
