// Stand-in for the WebViewObject native web view plugin: keeps the page, margins and visibility; there is no page renderer or script engine.
using System;
using System.Collections.Generic;
using UnityEngine;

public class WebViewObject : MonoBehaviour
{
	public string url;
	public bool visible;
	public int marginLeft, marginTop, marginRight, marginBottom;
	/// <summary>Scripts handed to the page, oldest first; no script runs, so the page never calls back.</summary>
	public readonly List<string> evaluatedScripts = new List<string>();
	Action<string> callFromJS;

	public void Init(Action<string> callback)
	{
		callFromJS = callback;
	}

	public void SetMargins(int left, int top, int right, int bottom)
	{
		marginLeft = left;
		marginTop = top;
		marginRight = right;
		marginBottom = bottom;
	}

	public void LoadURL(string url)
	{
		this.url = url;
	}

	public void SetVisibility(bool visibility)
	{
		visible = visibility;
	}

	public void EvaluateJS(string js)
	{
		evaluatedScripts.Add(js);
	}
}
