/*
 * Lists thirteen response statuses, from SUCCESS through various error cases.
 */
using UnityEngine;

namespace Drasania.Net{
	public enum ResponseStatus{
		/// <summary>
		/// As the first member, SUCCESS is the enum's default value.
		/// </summary>
		SUCCESS,
		INVALID_CREDENTIALS,
		INVALID_ACCESS_TOKEN,
		DEVICE_NOT_VERIFIED,
		DEVICE_BANNED,
		EXTERNAL_SERVICE_TIMEOUT,
		OLD_VERSION,
		USER_MESSAGE,
		WRONG_PARAMETERS,
		FAILED,
		BELONGS_TO_OTHER_USER,
		WWW_ERROR,
		INVALID_RESPONSE
	}
}
