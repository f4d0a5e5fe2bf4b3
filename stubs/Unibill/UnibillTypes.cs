// Stand-in for the Unibill billing SDK's event, enum and platform types.
using System.Collections.Generic;
using UnityEngine;

namespace Unibill
{
	public enum UnibillState
	{
		SUCCESS,
		SUCCESS_WITH_ERRORS,
		CRITICAL_ERROR
	}

	/// <summary>
	/// Only ITEM_UNAVAILABLE is declared here; Unibill's own enum has many more error codes.
	/// </summary>
	public enum UnibillError
	{
		ITEM_UNAVAILABLE
	}

	/// <summary>
	/// Unibill also has a Subscription type, which this stub lacks.
	/// </summary>
	public enum PurchaseType
	{
		Consumable,
		NonConsumable
	}

	public enum PurchaseFailureReason
	{
		UserCancelled,
		PaymentDeclined
	}

	public class PurchaseEvent
	{
		public PurchasableItem PurchasedItem { get; private set; }
		public string Receipt { get; private set; }
		public string TransactionId { get; private set; }

		public PurchaseEvent(PurchasableItem item, string receipt, string transactionId)
		{
			PurchasedItem = item;
			Receipt = receipt;
			TransactionId = transactionId;
		}
	}

	public class PurchaseFailedEvent
	{
		public PurchasableItem PurchasedItem { get; private set; }
		public PurchaseFailureReason Reason { get; private set; }
		public string Message { get; private set; }

		public PurchaseFailedEvent(PurchasableItem item, PurchaseFailureReason reason, string message)
		{
			PurchasedItem = item;
			Reason = reason;
			Message = message;
		}
	}
}

namespace Unibill.Impl
{
	public enum BillingPlatform
	{
		GooglePlay,
		AmazonAppStore,
		AppleAppStore,
		iOS,
		UnityEditor
	}

	public static class AmazonAppStoreBillingService
	{
		public static bool isSandbox;
	}

	public class Biller
	{
		public readonly UnibillConfiguration InventoryDatabase = new UnibillConfiguration();
	}

	public class UnibillConfiguration
	{
		// The store follows the device: Google Play on Android, the App Store on iOS, none elsewhere.
		public BillingPlatform CurrentPlatform
		{
			get
			{
				switch (Application.platform)
				{
					case RuntimePlatform.Android:
						return BillingPlatform.GooglePlay;
					case RuntimePlatform.IPhonePlayer:
						return BillingPlatform.iOS;
					default:
						return BillingPlatform.UnityEditor;
				}
			}
		}
	}
}
