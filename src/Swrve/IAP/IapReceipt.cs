using System.Security.Cryptography.X509Certificates;

using Swrve;
using Swrve.Device;
using Swrve.Helpers;

namespace Swrve.IAP {
	// All platform provider receipts should extend this base class
	// Design: The receipt and each stores should know how to extract its own base64 encoded string receipt
	public interface IapReceipt {
		/// <summary>
		/// Returns a string, so the implementer does the base64 encoding.
		/// </summary>
		string GetBase64EncodedReceipt();
	}
}
