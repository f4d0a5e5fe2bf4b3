/*
 * Interface that returns a carrier's name, ISO country code and carrier code, each as a string.
 */
using UnityEngine;

namespace Swrve.Device
{

	public interface ICarrierInfo {
		string GetName();
		string GetIsoCountryCode();
		string GetCarrierCode();
	}

}
