// Stand-in for NGUI's UIInput: a text field that takes typed characters while it is the selected object.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class UIInput : MonoBehaviour
{
	public enum KeyboardType { Default, ASCIICapable, NumbersAndPunctuation, URL, NumberPad, PhonePad, NamePhonePad, EmailAddress }

	/// <summary>Returns the character to insert at charIndex of text, or 0 to refuse it.</summary>
	public delegate char OnValidate(string text, int charIndex, char addedChar);

	static public UIInput current;
	static UIInput mSelection;

	/// <summary>Shows the value; its text at start is the default text shown while the field is empty.</summary>
	public UILabel label;
	/// <summary>0 means no limit.</summary>
	public int characterLimit = 0;
	public KeyboardType keyboardType = KeyboardType.Default;
	public OnValidate onValidate;
	public List<EventDelegate> onSubmit = new List<EventDelegate>();
	public List<EventDelegate> onChange = new List<EventDelegate>();

	string mValue = "";
	string mDefaultText = "";
	bool mDoInit = true;
	int mSelectionStart;
	int mSelectionEnd;

	/// <summary>The field that typing goes to.</summary>
	static public UIInput selection
	{
		get { return mSelection; }
	}

	public string value
	{
		get
		{
			if (mDoInit) Init();
			return mValue;
		}
		set
		{
			if (mDoInit) Init();
			value = value ?? "";
			if (mValue == value)
			{
				return;
			}
			mValue = value;
			if (isSelected)
			{
				mSelectionStart = mSelectionEnd = value.Length;
			}
			UpdateLabel();
			ExecuteOnChange();
		}
	}

	public bool isSelected
	{
		get { return mSelection == this; }
		set
		{
			if (!value)
			{
				if (isSelected) UICamera.selectedObject = null;
			}
			else
			{
				UICamera.selectedObject = gameObject;
			}
		}
	}

	public int cursorPosition
	{
		get { return isSelected ? mSelectionEnd : value.Length; }
		set
		{
			if (isSelected) mSelectionEnd = Mathf.Clamp(value, 0, mValue.Length);
		}
	}

	public int selectionStart
	{
		get { return isSelected ? mSelectionStart : value.Length; }
		set
		{
			if (isSelected) mSelectionStart = Mathf.Clamp(value, 0, mValue.Length);
		}
	}

	public int selectionEnd
	{
		get { return isSelected ? mSelectionEnd : value.Length; }
		set
		{
			if (isSelected) mSelectionEnd = Mathf.Clamp(value, 0, mValue.Length);
		}
	}

	void Init()
	{
		mDoInit = false;
		if (label != null) mDefaultText = label.text;
	}

	void Start()
	{
		if (mDoInit) Init();
	}

	void OnDisable()
	{
		if (isSelected)
		{
			UICamera.selectedObject = null;
			mSelection = null;
		}
	}

	/// <summary>Sent by UICamera when the field gains or loses the selection; gaining it selects all of the text, as NGUI does on focus.</summary>
	void OnSelect(bool selected)
	{
		if (mDoInit) Init();
		if (selected)
		{
			mSelection = this;
			mSelectionStart = 0;
			mSelectionEnd = mValue.Length;
		}
		else if (mSelection == this)
		{
			mSelection = null;
		}
		UpdateLabel();
	}

	void UpdateLabel()
	{
		if (label != null)
		{
			label.text = mValue.Length == 0 && !isSelected ? mDefaultText : mValue;
		}
	}

	void ExecuteOnChange()
	{
		if (onChange.Count > 0)
		{
			UIInput prev = current;
			current = this;
			EventDelegate.Execute(onChange);
			current = prev;
		}
	}

	/// <summary>Replaces the selected text with the typed text: '\b' erases, each other character passes onValidate and the character limit.</summary>
	public void Insert(string text)
	{
		int lo = Mathf.Min(mSelectionStart, mSelectionEnd), hi = Mathf.Max(mSelectionStart, mSelectionEnd);
		string right = mValue.Substring(hi);
		StringBuilder sb = new StringBuilder(mValue.Substring(0, lo));
		foreach (char typed in text)
		{
			if (typed == '\b')
			{
				if (sb.Length > 0) sb.Length--;
				continue;
			}
			if (characterLimit > 0 && sb.Length + right.Length >= characterLimit)
			{
				break;
			}
			char c = onValidate != null ? onValidate(sb.ToString(), sb.Length, typed) : typed;
			if (c != 0) sb.Append(c);
		}
		mSelectionStart = mSelectionEnd = sb.Length;
		sb.Append(right);
		mValue = sb.ToString();
		UpdateLabel();
		ExecuteOnChange();
	}

	public void Submit()
	{
		UIInput prev = current;
		current = this;
		EventDelegate.Execute(onSubmit);
		current = prev;
	}

	/// <summary>
	/// Host entry for typing on the device keyboard: the text goes into the selected field, and '\n'
	/// submits it as the return key does. False when no active field is selected.
	/// </summary>
	static public bool TypeIntoSelected(string text)
	{
		if (!NGUITools.GetActive(mSelection))
		{
			return false;
		}
		string[] parts = (text ?? "").Split('\n');
		for (int i = 0; i < parts.Length && mSelection != null; ++i)
		{
			if (i > 0) mSelection.Submit();
			if (parts[i].Length > 0 && mSelection != null) mSelection.Insert(parts[i]);
		}
		return true;
	}
}
