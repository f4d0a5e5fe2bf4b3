/*
 * Adds a drop shadow to the UILabel on the same object by creating a second, black UILabel as its
 * child. The child sits at a small offset and one depth step lower, so it draws behind the
 * original. Start finds the source label, creates the shadow once and copies the label's settings
 * across. LateUpdate copies the text again only when its check is enabled or the language has
 * changed, and the text differs from the last copy.
 */
using UnityEngine;

public class AddLabelShadow : MonoBehaviour {
	
	public Font shadowFont;
	/// <summary>
	/// When true, LateUpdate compares the text every frame; when false, it does so only after a
	/// language switch.
	/// </summary>
	public bool checkForChange = false;
	/// <summary>
	/// Local offset of the shadow from the label; the default moves it 2.5 units right and 2.5
	/// units down.
	/// </summary>
	public Vector3 offset = new Vector3(2.5f,-2.5f,0.0f);
	
	private LanguageCode language;
	private string currentText;
	private UILabel uiLabel;
	private UILabel shadowLabel;
	
	void Start()
	{
		uiLabel = gameObject.GetComponent<UILabel>();
		
		if(shadowFont == null)
		{
			// With no font assigned, the shadow uses the label's own font.
			shadowFont = uiLabel.trueTypeFont;
		}
		
		if(!shadowLabel)
		{
			CreateShadow();
		}
		
		UpdateShadow();
	}
	
	// Update is called once per frame
	void LateUpdate () 
	{
		if(checkForChange || (language != Language.CurrentLanguage()))
		{
			if(currentText != uiLabel.text)
			{
				UpdateShadow();
			}
		}
	}
	
	/// <summary>
	/// Parents the shadow under this object before resetting its local transform, so the offset is
	/// measured from the label's position and scale.
	/// </summary>
	void CreateShadow()
	{
		GameObject shadowObj = new GameObject();
		shadowLabel = shadowObj.AddComponent<UILabel>();
		shadowLabel.trueTypeFont = shadowFont;
		
		shadowLabel.name = uiLabel.name + "_Shadow";
		shadowLabel.gameObject.layer = uiLabel.gameObject.layer;
		
		shadowLabel.rawPivot = uiLabel.rawPivot;
		shadowLabel.transform.parent = gameObject.transform;
		shadowLabel.transform.localScale = Vector3.one;
		
		shadowLabel.transform.localPosition = Vector3.zero;
		shadowLabel.transform.localRotation = Quaternion.identity;
		
		shadowLabel.transform.localPosition += offset;
		
		shadowLabel.fontStyle = uiLabel.fontStyle;
		shadowLabel.effectStyle = uiLabel.effectStyle;
		shadowLabel.effectDistance = uiLabel.effectDistance;
	}
	
	void UpdateShadow()
	{
		if(uiLabel && shadowLabel)
		{
			shadowLabel.fontSize = uiLabel.fontSize;
			shadowLabel.alignment = uiLabel.alignment;
			shadowLabel.maxLineCount = uiLabel.maxLineCount;
			shadowLabel.height = uiLabel.height;
			shadowLabel.width = uiLabel.width;
			shadowLabel.text = uiLabel.text;
			shadowLabel.pivot = uiLabel.pivot;
			
			// One depth below the label makes the shadow render underneath it.
			shadowLabel.depth = uiLabel.depth-1; 
			shadowLabel.color = Color.black;
		}
		else
		{
			Debug.Log("AddLabelShadow couldn't find UILabels: " + gameObject.name);
		}
		
		// Remembering the copied text and language lets LateUpdate skip any work until one of them
		// changes.
		currentText = uiLabel.text;
		language = Language.CurrentLanguage();
	}
}
