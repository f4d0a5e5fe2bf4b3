/*
 * Contract for data that converts to and from a string-keyed dictionary, saves, merges and wipes
 * itself, plus RequestState values that track a request from None through Requesting to Success or
 * Failure.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Generic interface for Synchronizable data.
/// </summary>
public interface Synchronizable
{
	Dictionary<string, object> AsDictionary();
	void FromDictionary(Dictionary<string, object> dict);
	void Save();
	bool Merge(Dictionary<string, object> dictionaryToMerge);
	void Wipe();
	string identifier { get; }
	bool isPublic { get; }
}


public enum RequestState {
	None = 0,
	Requesting = 1,
	Success = 2,
	Failure = 3
}
