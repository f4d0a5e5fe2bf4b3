/*
 * On start, sizes the attached UIRoot's manual height from Platform.CalcMenuHeight.
 */
using UnityEngine;

[RequireComponent(typeof(UIRoot))]
public class MenuRoot : MonoBehaviour {
	void Start(){
		var nguiRoot = gameObject.GetComponent<UIRoot>();
		nguiRoot.manualHeight = Platform.CalcMenuHeight();
	}
}
