/*
 * Keeps registered synchronizable objects in step with per-user data on the server. Each Update
 * runs only while the user is authenticated and low-resource mode is off. It then polls the active
 * client, runs any requested forced sync, and starts a periodic sync when TimeUtil reports the
 * 300-second interval as out of date. A sync fetches server data for every registered identifier,
 * merges each entry into its local object and saves it. It uploads the local state of entries that
 * the server lacks, that Merge asks to upload, or whose merge threw. On logout every registered
 * object is wiped and saved.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Drasania.Net;

public class Synchronizer : MonoSingleton<Synchronizer> {
	const float secondsBetweenSynchronizations = 300;

	/// <summary>
	/// Keyed by identifier; registering another object with the same identifier replaces the
	/// earlier one.
	/// </summary>
	Dictionary<string, Synchronizable> synchronizeables =
		new Dictionary<string, Synchronizable>();
	ForcedSynchronization forcedSync;
	AuthenticatedClient client;
	DateTime lastSynchronization;

	public delegate void OnSyncFailure(ResponseStatus status, string errorMessage);
	public delegate void OnSyncSuccess();

	public bool isSynchronized { get; private set; }
	public bool needsForcedSynchronization { get; set; }

	/// <summary>
	/// Uses the given client, or makes one when the user is authenticated. Otherwise it reports
	/// INVALID_CREDENTIALS through onFailure at once and returns a handle with no client, without
	/// sending any request.
	/// </summary>
	public ForcedSynchronization ForceSynchronization(bool saveToDisk, OnSyncSuccess onSuccess = null,
		OnSyncFailure onFailure = null, AuthenticatedClient client = null
	) {
		if (client == null) {
			if (TurboNet.instance.IsAuthenticated()) {
				client = TurboNet.instance.InstantiateAuthenticatedClient();
			} else {
				if (onFailure != null) {
					onFailure(ResponseStatus.INVALID_CREDENTIALS, "You are not logged in.");
				}
				return new ForcedSynchronization(null);
			}
		}
		Synchronize(saveToDisk, client, onSuccess, onFailure);
		return new ForcedSynchronization(client);
	}

	public void AddSynchronizeable(Synchronizable synchronizeable) {
		Debug.Log("Adding synchronizable \"" + synchronizeable.identifier + "\"");
		synchronizeables[synchronizeable.identifier] = synchronizeable;
	}

	public void RemoveSynchronizeable(Synchronizable synchronizeable) {
		Debug.Log("Removing synchronizable \"" + synchronizeable.identifier + "\"");
		RemoveSynchronizeable(synchronizeable.identifier);
	}

	public void RemoveSynchronizeable(string identifier) {
		synchronizeables.Remove(identifier);
	}

	protected override void Init() {
		var turboNet = TurboNet.instance;
		// Backdated by the same 300 seconds as the interval, so the first Update already sees a
		// sync as due.
		lastSynchronization = DateTime.UtcNow.AddSeconds(-300);
		turboNet.userLoggedOutListener += () => WipeAll();
		DontDestroyOnLoad(gameObject);
	}

	void Update() {
		var turboNet = TurboNet.instance;
		if (turboNet.useLowResources || !turboNet.IsAuthenticated()) { return; }
		if (client != null) {
			client.Poll();
		}
		if (needsForcedSynchronization) {
			Debug.LogWarning("Forcing synchronization...");
			needsForcedSynchronization = false;
			// Both callbacks clear forcedSync, so the polling below stops once the request ends
			// either way.
			forcedSync = Synchronizer.instance.ForceSynchronization(true, delegate {
				forcedSync = null;
			}, delegate {
				forcedSync = null;
			});
		}
		if (forcedSync != null) {
			forcedSync.Poll();
		}
		if (!TimeUtil.IsUpToDate(DateTime.UtcNow, lastSynchronization, secondsBetweenSynchronizations)) {
			Synchronize();
		}
	}

	void Synchronize() {
		client = TurboNet.instance.InstantiateAuthenticatedClient();
		var saveToDisk = true;
		Synchronize(saveToDisk, client);
	}

	void Synchronize(bool saveToDisk, AuthenticatedClient client,
		OnSyncSuccess successCallback = null, OnSyncFailure failureCallback = null
	) {
		// Stamped before the request goes out, so Update does not start another sync while this
		// one is pending; it is stamped again when the response arrives.
		this.lastSynchronization = DateTime.UtcNow;
		var onSuccess = new AuthenticatedClient.RequestSucceededDelegate(() => {
			isSynchronized = true;
			if (successCallback != null) {
				successCallback();
			}
		});
		var onFailure = new Client.RequestFailedDelegate((status, errorMessage) => {
			Debug.LogWarning("User data synchronization request failed: " + errorMessage);
			if (failureCallback != null) {
				failureCallback(status, errorMessage);
			}
		});
		var onResponse = new AuthenticatedClient.UserDataResponseDelegate(data => {
			Debug.Log("Merge user data.");
			// A null response is treated as empty, so every registered entry is uploaded.
			if (data == null) {
				data = new Dictionary<string, string>();
			}
			var uploadData = new Dictionary<string, string>();
			var isPublicMap = new Dictionary<string, bool>();
			foreach (var keyValuePair in synchronizeables) {
				var identifier = keyValuePair.Key;
				var uploadSynchronizable = false;
				if (data.ContainsKey(identifier)) {
					Dictionary<string, object> synchronizableData = null;
					try {
						// On a parse failure the entry is reported and neither merged nor
						// uploaded.
						synchronizableData = JSON.DeserializeString(data[identifier]);
					} catch(Exception ex) {
						var description = "Failed to deserialize json for synchronizable " + identifier;
						Debug.LogError(description);
						Debug.LogException(ex);
						BugReportUtil.SendReport("SynchronizerDeserialize",
							description + "\ndata=" + data[identifier], ex);
					}
					if (synchronizableData != null) {
						try {
							uploadSynchronizable = keyValuePair.Value.Merge(synchronizableData);
							keyValuePair.Value.Save();
						} catch(Exception ex) {
							var description = "Failed to merge synchronizable " + identifier;
							Debug.LogError(description);
							Debug.LogException(ex);
							BugReportUtil.SendReport("SynchronizerMerge",
								description + "\ndata=" + data[identifier], ex);
							// When merging throws, the local state is uploaded instead.
							uploadSynchronizable = true;
						}
					}
				} else {
					uploadSynchronizable = true;
				}
				if (uploadSynchronizable) {
					uploadData[identifier] = JSON.Serialize(keyValuePair.Value.AsDictionary());
					isPublicMap[identifier] = keyValuePair.Value.isPublic;
				}
			}
			lastSynchronization = DateTime.UtcNow;
			if (uploadData.Count > 0) {
				Debug.Log("Upload user data.");
				client.SetUserData(uploadData, isPublicMap, onSuccess, onFailure);
			} else {
				// Nothing to upload still counts as success, so isSynchronized becomes true
				// without a second request.
				onSuccess();
			}
		});
		// Stored so Update polls this client.
		this.client = client;
		// Reset here and set to true only by onSuccess; a failure leaves it false.
		isSynchronized = false;
		Debug.Log("Request user data synchronization.");
		client.GetUserData(new List<string>(synchronizeables.Keys), onResponse, onFailure);
	}

	void WipeAll() {
		foreach (var keyValuePair in synchronizeables) {
			keyValuePair.Value.Wipe();
			keyValuePair.Value.Save();
		}
	}
}
