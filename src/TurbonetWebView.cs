/*
 * Opens a web view showing Url inside the given margins and adds page script that reports clicks
 * back to Unity.
 */
using UnityEngine;

public class TurbonetWebView : MonoBehaviour {
	public string Url;
	public int marginLeft;
	public int marginRight;
	public int marginTop;
	public int marginBottom;
    WebViewObject webViewObject;

	// Use this for initialization
	void Start () {
        webViewObject =
            (new GameObject("WebViewObject")).AddComponent<WebViewObject>();
        // Messages sent from the page arrive in this callback and are only logged.
        webViewObject.Init(
            (msg) => {
                Debug.Log(string.Format("CallFromJS[{0}]", msg));
            });
		webViewObject.SetMargins(marginLeft, marginTop, marginRight, marginBottom);
		webViewObject.LoadURL(Url);
		webViewObject.SetVisibility(true);
		
		switch (Application.platform)
		{
			case RuntimePlatform.OSXEditor:
			case RuntimePlatform.OSXPlayer:
			case RuntimePlatform.IPhonePlayer:
				// On macOS and iOS, defines window.Unity.call, which sends a message by briefly
				// inserting an iframe whose source is a 'unity:' URL.
				webViewObject.EvaluateJS("window.addEventListener('load', function() {" +
	"\twindow.Unity = {" +
		"\t\tcall:function(msg) {" +
			"\t\t\tvar iframe = document.createElement('IFRAME');" +
			"\t\t\tiframe.setAttribute('src', 'unity:' + msg);" +
			"\t\t\tdocument.documentElement.appendChild(iframe);" +
			"\t\t\tiframe.parentNode.removeChild(iframe);" +
			"\t\t\tiframe = null;" +
		"\t\t}" +
	"\t}}, false);");
				break;
		}
		// After the page loads, every click on it calls Unity.call('clicked').
		webViewObject.EvaluateJS("window.addEventListener('load', function() {" +
	"\twindow.addEventListener('click', function() {" +
		"\t\tUnity.call('clicked');" +
	"\t}, false);}, false);");
	}
}
