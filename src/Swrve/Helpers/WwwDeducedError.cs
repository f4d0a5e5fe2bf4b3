namespace Swrve.Helpers {
	/// <summary>
	/// NoError is 0, the default. Header and body application errors are separate members.
	/// </summary>
	public enum WwwDeducedError
	{
		NoError, // No error detected
		NetworkError,
		ApplicationErrorHeader,
		ApplicationErrorBody,
	};

}
