using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Drasania.Net
{
	/// <summary>
	/// Premium rounds bought or gifted, handed to the server (savepremiumpurchase). Each purchase waits
	/// in a file until the server has it, and is sent again after a failure; the server counts a
	/// purchase id once. onApplied runs after each one the server took.
	/// </summary>
	public class PremiumJam : Pollable
	{
		const double retrySeconds = 30;

		readonly AuthenticatedClient client;
		readonly string path;
		readonly Action onApplied;
		readonly List<Dictionary<string, object>> pending = new List<Dictionary<string, object>>();
		bool isSending;
		DateTime lastTry = DateTime.MinValue;

		public PremiumJam(AuthenticatedClient client, string path, Action onApplied)
		{
			this.client = client;
			this.path = path;
			this.onApplied = onApplied;
			try
			{
				if (File.Exists(path))
				{
					pending.AddRange(JSON.LoadFromFile(path, true).GetRequiredValue<List<object>>("pending").Cast<Dictionary<string, object>>());
				}
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		public bool hasPendingPurchases
		{
			get { return pending.Count > 0; }
		}

		/// <summary>
		/// A store purchase comes with its receipt; a gift has none and names its gift code, which
		/// the server honours once per player.
		/// </summary>
		public void SavePurchase(int numRounds, PurchaseReceipt receipt, string giftCode = null)
		{
			var purchase = new Dictionary<string, object> { { "purchaseId", UUID.Generate() }, { "rounds", (long)numRounds }, { "giftCode", giftCode } };
			if (receipt != null)
			{
				purchase["store"] = receipt.store.ToString();
				purchase["transactionId"] = receipt.transactionId;
				purchase["receipt"] = receipt.unibillReceipt;
			}
			pending.Add(purchase);
			Save();
			PrivateProfile profile = MonoSingleton<PrivateProfile>.instance;
			if (receipt != null)
			{
				profile.premiumRoundsBought += numRounds;
			}
			else
			{
				profile.premiumRoundsFree += numRounds;
			}
			profile.UpdateModificationDateAndSave();
			Send();
		}

		void Save()
		{
			try
			{
				JSON.SaveToFile(path, new Dictionary<string, object> { { "pending", pending.Cast<object>().ToList() } });
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		/// <summary>
		/// A purchase the server refuses (a bad receipt, a used gift code) is dropped; one that did
		/// not arrive is tried again later.
		/// </summary>
		void Send()
		{
			if (isSending || pending.Count == 0)
			{
				return;
			}
			isSending = true;
			lastTry = DateTime.UtcNow;
			Dictionary<string, object> purchase = pending[0];
			client.SendRequest("savepremiumpurchase", purchase, (data, success, status) =>
			{
				isSending = false;
				if (success || status == ResponseStatus.WRONG_PARAMETERS || status == ResponseStatus.USER_MESSAGE)
				{
					pending.Remove(purchase);
					Save();
				}
				if (success)
				{
					lastTry = DateTime.MinValue;
					if (onApplied != null)
					{
						onApplied();
					}
				}
			});
		}

		public void Poll()
		{
			if (!isSending && pending.Count > 0 && !TimeUtil.IsUpToDate(DateTime.UtcNow, lastTry, retrySeconds))
			{
				Send();
			}
		}
	}
}
