using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A button label showing the chosen value and a list of entries that Toggle opens and closes.
/// Picking an entry sets value, closes the list and calls onSelect with the entry's text.
/// </summary>
public class DropDownList : ClickTarget
{
	[SerializeField]
	private UILabel label;
	[SerializeField]
	private GameObject list;
	[SerializeField]
	private float entryHeight = 40f;

	public Action<string> onSelect;

	private List<string> values = new List<string>();
	private readonly List<DropDownEntry> entries = new List<DropDownEntry>();

	/// <summary>The chosen entry's text; null until one is chosen.</summary>
	public string value { get; private set; }

	public bool isOpen
	{
		get { return list.activeSelf; }
	}

	/// <summary>
	/// Fills the list. With a placeholder the label shows it and nothing is chosen yet; else the
	/// entry at selectedIndex is chosen (none for an index out of range). onSelect is not called.
	/// </summary>
	public void Init(List<string> values, int selectedIndex, string placeholder = null)
	{
		this.values = new List<string>(values);
		value = placeholder == null && selectedIndex >= 0 && selectedIndex < values.Count ? values[selectedIndex] : null;
		label.text = placeholder ?? value ?? string.Empty;

		foreach (DropDownEntry old in entries)
		{
			Destroy(old.gameObject);
		}
		entries.Clear();
		for (int i = 0; i < values.Count; i++)
		{
			GameObject go = new GameObject("Entry" + i);
			GameObjectTools.AddChild(list.transform, go.transform);
			go.transform.localPosition = new Vector3(0f, -entryHeight * i, 0f);
			go.layer = gameObject.layer;
			DropDownEntry entry = go.AddComponent<DropDownEntry>();
			entry.dropDownList = this;
			entry.label = go.AddComponent<UILabel>();
			entry.label.text = values[i];
			AddButton(go, "DropDownEntry", i.ToString());
			entries.Add(entry);
		}
		list.SetActive(false);
	}

	public void Toggle()
	{
		list.SetActive(!list.activeSelf);
	}

	/// <summary>An entry's own click (through its button).</summary>
	public void OnClickEntry(DropDownEntry entry)
	{
		Select(entries.IndexOf(entry));
	}

	private void OnClickDropDownEntry(MenuButton.ClickEvent e)
	{
		Select(int.Parse(e.arguments[0]));
	}

	private void Select(int index)
	{
		if (index < 0 || index >= values.Count)
		{
			return;
		}
		value = values[index];
		label.text = value;
		list.SetActive(false);
		if (onSelect != null)
		{
			onSelect(value);
		}
	}
}
