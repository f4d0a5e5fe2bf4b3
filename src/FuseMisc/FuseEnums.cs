namespace FuseMisc {

	/// <summary>
	/// Error codes all FUSE error responses can return.
	/// </summary>
	public enum FuseError {
	    NONE = 0,                       // No Error Returned
	    NOT_CONNECTED = 1,              // Not connected to FUSE server
	    REQUEST_FAILED = 2,             // Certain reasons this could happen:  cert invalid, no http connection, request timed out
	    SERVER_ERROR = 3,               // Fuse server error
	    BAD_DATA = 4,                   // Failed to parse data, or poorly formatted request
	    SESSION_FAILURE = 5,            // Player's session could not be validated
	    INVALID_REQUEST = 6,            // Request was not valid (missing required fields, bad signature, etc.)
	    UNDEFINED = 7					// Undefined error
	};

	/// <summary>
	/// Enum for the way the player paid.
	/// </summary>
	public enum IAPState {
		/// <summary>
		/// The values are implicit: PURCHASED is 0, CANCELED is 1 and REFUNDED is 2.
		/// </summary>
		PURCHASED,
		CANCELED,
		REFUNDED
	};

	/// <summary>
	/// GENDER.
	/// </summary>
	public enum Gender {
		/// <summary>
		/// UNKNOWN is 0, so an unset Gender reads as unknown.
		/// </summary>
		UNKNOWN,
		MALE,
		FEMALE
	};

	/// <summary>
	/// All possible account types for FUSE.
	/// </summary>
	public enum AccountType {
	    /// <summary>
	    /// Values are explicit, and members marked unused keep their numbers, so the numbering has
	    /// no gaps to reuse.
	    /// </summary>
	    NONE = 0,          // Unused, Guest Accounts are considered USER Account Type
	    GAMECENTER = 1,    // Game Center Account
	    FACEBOOK = 2,      // Facebook Account only
		TWITTER = 3,	   // Used to return the account type of the data being returned
	    OPENFEINT = 4,     // Unused
	    USER = 5,          // App registered guest account
	    EMAIL = 6,         // Unused
		DEVICE_ID = 7,     // Unused
		GOOGLE_PLAY = 8		// Google play account
	};
}
