using System;

namespace Swrve
{
	public interface ISwrveStorage
	{
	    /// <summary>
	    /// Every method takes an optional userId, defaulting to null, alongside the tag.
	    /// </summary>
	    void Save(string tag, string data, string userId = null);
		/// <summary>
		/// Load the playerprefs "data" of the specific user.
		/// </summary>
		/// <param name="tag">Tag.</param>
		/// <param name="userId">User ID.</param>
		string Load(string tag, string userId = null);
		/// <summary>
		/// Remove the playerprefs "data" of the specific user.
		/// </summary>
		/// <param name="tag">Tag.</param>
		/// <param name="userId">User ID.</param>
		void Remove(string tag, string userId = null);
		
		/// <summary>
		/// Registers a callback with no arguments, named for failures of the secure save and load
		/// methods below.
		/// </summary>
		void SetSecureFailedListener(Action callback);
		/// <summary>
		/// Save string "data" into a secure file.
		/// </summary>
		/// <param name="tag">Tag.</param>
		/// <param name="data">Data.</param>
		/// <param name="userId">User ID.</param>
		void SaveSecure(string tag, string data, string userId = null);
		/// <summary>
		/// Load as string from secure file.
		/// </summary>
		/// <param name="tag">Tag.</param>
		/// <param name="userId">User ID.</param>
		string LoadSecure(string tag, string userId = null);
	}
}
