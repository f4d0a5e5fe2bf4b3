/*
 * Forwards a click on this entry to its DropDownList, passing itself to identify the chosen entry.
 */
using UnityEngine;

[RequireComponent(typeof(UIButton))]
[RequireComponent(typeof(BoxCollider))]
[RequireComponent(typeof(UIDragScrollView))]

public class DropDownEntry : MonoBehaviour 
{
	public UILabel		label;
	public DropDownList	dropDownList;

	public void OnClickEntry()
	{
		// Clicks on an entry without an assigned list are ignored.
		if ( dropDownList != null)
		{
			dropDownList.OnClickEntry( this);
		}
	}
}
