// Stand-in for the WebViewObject native web view plugin: keeps the page, margins and visibility; there is no page renderer or script engine.
using System;
using UnityEngine;

public class WebViewObject : MonoBehaviour
{
	public string url;
	public bool visible;
	public int marginLeft, marginTop, marginRight, marginBottom;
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

	/// <summary>There is no script engine, so no script runs and the page never calls back.</summary>
	public void EvaluateJS(string js)
	{
	}
}
