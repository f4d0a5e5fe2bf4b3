/*
 * Wraps a store receipt string, and the public constructor extracts what each store needs. Apple
 * receipts are flagged as base64 or raw, Google receipts are split into a JSON payload and a
 * signature, and Amazon receipts are kept as given. Properties are read-only outside the class,
 * and GetSwrveAppleReceipt builds the IAP receipt object matching the Apple flag.
 */
using System;
using System.Collections.Generic;


using Drasania.Net;

public class PurchaseReceipt
{
	private PurchaseReceipt (Purchases.Store store)
	{
		this.store = store;
	}
	
	public PurchaseReceipt (Purchases.Store store, string unibillReceipt, string transactionId)
	{
		this.store = store;
		this.unibillReceipt = unibillReceipt;
		this.transactionId = transactionId;
		
		switch(store)
		{
		case global::Purchases.Store.Apple:
			ReadAppleReceipt(unibillReceipt);
			break;
		case global::Purchases.Store.Google:
			ReadGoogleReceipt(unibillReceipt);
			break;
		case global::Purchases.Store.Amazon:
			ReadAmazonReceipt(unibillReceipt);
			break;
		default:
			break;
		}
	}
	
	public Purchases.Store store { get; private set; }
	
	public string unibillReceipt { get; private set; }
	public string googleReceipt { get; private set; }
	public string googleSignature { get; private set; }
	
	public bool isAppleBase64Encoded { get; private set; }
	
	public string transactionId { get; private set; }
	
	private void ReadAppleReceipt (string unibillReceipt)
	{
		// A double quote anywhere marks the receipt as raw rather than base64.
		isAppleBase64Encoded = !unibillReceipt.Contains("\"");
	}
	
	public global::Swrve.IAP.IapReceipt GetSwrveAppleReceipt ()
	{
		if(isAppleBase64Encoded)
		{
			return global::Swrve.IAP.Base64EncodedReceipt.FromString(unibillReceipt);
		}
		return global::Swrve.IAP.RawReceipt.FromString(unibillReceipt);
	}
	
	/// <summary>
	/// Expects a JSON object with string fields json and signature; on any failure the exception is
	/// logged and both properties stay null.
	/// </summary>
	private void ReadGoogleReceipt(string unibillReceipt)
	{
		try
		{
			Dictionary<string, object> json = (Dictionary<string, object>)JSON.DeserializeString(unibillReceipt, false);

			string receipt = json.GetRequiredValue<string>("json");
			string signature = json.GetRequiredValue<string>("signature");
			
			googleReceipt = receipt;
			googleSignature = signature;
		}
		catch(Exception e)
		{
			UnityEngine.Debug.LogException(e);
		}
	}
	
	private void ReadAmazonReceipt(string unibillReceipt)
	{
		// does not need special handling
	}
}
