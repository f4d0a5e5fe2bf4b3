/*
 * Shows a set of login choices. Each click handler, including cancel, first pops the current popup
 * through the PopupSystem singleton and then calls its matching callback only if one is assigned.
 * Start relabels the vendor-specific button as Google Play, and that button fires
 * onClickGooglePlay.
 */
using UnityEngine;

public class LoginFlowFirst : Popup
{
	public System.Action onClickFacebook;
	public System.Action onClickTwitter;
	public System.Action onClickGameCenter;
	public System.Action onClickGooglePlay;
	public System.Action onClickGameCircle;
	public System.Action onClickCancel;
	
	[SerializeField] private GameObject buttonVendorSpecific;
	[SerializeField] private UISprite buttonIconVendorSpecific;
	[SerializeField] private UILabel buttonLabelVendorSpecific;
	
	protected override void Start()
	{
		// The label and icon are set before base.Start() runs.
		buttonLabelVendorSpecific.text = "Google Play";
		buttonIconVendorSpecific.spriteName = "google";
		
		base.Start();
	}
	
	private void OnClickFacebook()
	{
		MonoSingleton<PopupSystem>.instance.Pop(null);
		
		if(onClickFacebook != null)
			onClickFacebook();
	}
	
	private void OnClickTwitter()
	{
		MonoSingleton<PopupSystem>.instance.Pop(null);
		
		if(onClickTwitter != null)
			onClickTwitter();
	}
	
	private void OnClickVendorSpecific()
	{
		MonoSingleton<PopupSystem>.instance.Pop(null);
		
		if(onClickGooglePlay != null)
			onClickGooglePlay();
	}
	
	private void OnClickCancel()
	{
		MonoSingleton<PopupSystem>.instance.Pop(null);
		
		if(onClickCancel != null)
			onClickCancel();
	}
	
	/// <summary>
	/// Both back paths reuse the cancel handler, so the popup closes and onClickCancel fires
	/// exactly as for the cancel button.
	/// </summary>
	override protected void OnClickBack()
	{
		OnClickCancel();
	}
	
	override protected void DoBack()
	{
		OnClickCancel();
	}
}
