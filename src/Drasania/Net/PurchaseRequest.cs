using System.Collections.Generic;

namespace Drasania.Net
{
	/// <summary>
	/// A store purchase handed to the game server for checking: the product, the store's transaction
	/// and its receipt as the store gave it.
	/// </summary>
	public class PurchaseRequest
	{
		public string productId;
		public string transactionId;
		public string receipt;

		public PurchaseRequest(string productId, string transactionId, string receipt)
		{
			this.productId = productId;
			this.transactionId = transactionId;
			this.receipt = receipt;
		}

		public Dictionary<string, object> ToDictionary()
		{
			return new Dictionary<string, object> { { "productId", productId }, { "transactionId", transactionId }, { "receipt", receipt } };
		}
	}
}
