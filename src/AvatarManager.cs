using System.Collections.Generic;
using System.IO;
using System;
using Drasania.Net;
using UnityEngine;

public class AvatarManager : Pollable {
	public struct Size {
		public int width;
		public int height;
		public Size(int w, int h) {
			this.width = w; this.height = h;
		}
	}

	static readonly TimeSpan timeLimitOnStorageCacheSinceLastAccess = TimeSpan.FromMinutes(5);
	static readonly TimeSpan timeLimitTilNextDownload = TimeSpan.FromHours(2);
	static readonly TimeSpan intervalBetweenDownloadAttempts = TimeSpan.FromSeconds(8);
	static readonly int maxCachedAvatars = 50;

	AvatarDownload currentRedownload;
	DateTime lastRedownload = DateTime.UtcNow;
	Queue<AvatarDownload> redownloadQueue = new Queue<AvatarDownload>();
	HashSet<string> redownloadUserIds = new HashSet<string>();

	AuthenticatedClient client;
	List<Listener> listeners = new List<Listener>();
	TwitterRequestHandler twitterRequests = new TwitterRequestHandler();

	static Dictionary<string, AvatarDownload> cache = new Dictionary<string, AvatarDownload>();
	static LinkedList<string> cacheKeys = new LinkedList<string>();

	public bool isRetrying {
		get { return redownloadQueue.Count > 0; }
	}

	public static Size pictureSize {
		get {
			if(Platform.device.wantedQuality == 2) {
				return new Size(180, 180);
			}
			if(Platform.device.wantedQuality == 1) {
				return new Size(130, 130);
			}
			return new Size(90, 90);
		}
	}

	class Listener {
		public WWW www;
		public AvatarDownload avatar;
		public System.Action<Avatar> callback;

		public Listener(AvatarDownload avatar, System.Action<Avatar> callback) {
			this.avatar = avatar; this.callback = callback;
		}

		public Listener(WWW www, System.Action<Avatar> callback) {
			this.www = www; this.callback = callback;
		}

		public Listener(System.Action<Avatar> callback) {
			this.callback = callback;
		}

		public bool isWWW {
			get { return www != null; }
		}

		public bool isAvatar {
			get { return avatar != null; }
		}
	}

	class AvatarDownload : Pollable {
		public enum State {
			Idle,
			Error,
			Downloading
		}

		public DateTime lastAccess;
		public LinkedListNode<string> positionInCache;
		public Profile profile { get; private set; }
		public bool hasChosenAvatar { get; private set; }
		public State state { get; private set; }
		private Texture2D texture;
		private WWW www;
		public DateTime lastDownload { get; private set; }
		private Client client;
		private readonly TwitterRequestHandler twitterRequests = new TwitterRequestHandler();

		public AvatarDownload(Profile profile) {
			this.profile = profile;
			this.state = State.Idle;
			this.lastDownload = DateTime.MinValue;
			string picturePath = Path.GetFullPath(Path.Combine(Paths.SocialPicturesPathNoCreate, profile.userId + ".png"));
			if(File.Exists(picturePath)) {
				this.lastDownload = File.GetLastWriteTimeUtc(picturePath);
				if(TimeUtil.IsUpToDate(DateTime.UtcNow, lastDownload, timeLimitTilNextDownload)) {
					byte[] getBytes = File.ReadAllBytes(picturePath);
					Texture2D getTexture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
					if(getTexture.LoadImage(getBytes)) {
						this.texture = getTexture;
					}
				}
			}
		}

		public string picturePath {
			get { return GetPicturePath(profile.userId); }
		}

		public static string GetPicturePath(string userId) {
			return Path.GetFullPath(Path.Combine(Paths.SocialPicturesPath, userId + ".png"));
		}

		public Avatar GetAvatar() {
			return new Avatar(texture, hasChosenAvatar);
		}

		public void Download() {
			if(state == State.Downloading) return;
			state = State.Downloading;
			lastDownload = DateTime.UtcNow;

			IDictionary<string, object> fields = new Dictionary<string, object>();
			fields["userId"] = profile.userId;
			client = TurboNet.instance.InstantiateClient();
			client.SendRequest("getuseravatar", fields, (responseData, success, status) => {
				if(success) {
					string imageUrl = responseData.GetValue<string>("imageUrl", null);
					hasChosenAvatar = responseData.GetValue<bool>("hasChosenAvatar", false);
					if(hasChosenAvatar) {
						if(imageUrl == null) {
							texture = null;
							state = State.Idle;
						} else {
							if(profile.userId == PublicProfile.GetMe().userId) {
								PlayerPrefs.SetString("myRawAvatarUrl", imageUrl);
								PlayerPrefs.Save();
							}

							int max = Mathf.Max(pictureSize.width, pictureSize.height);
							imageUrl = imageUrl + "=s" + max;
							www = new WWW(imageUrl);
						}
					} else if(profile.facebookId != null) {
						AvatarManager.Size size = AvatarManager.pictureSize;
						www = new WWW("http://graph.facebook.com/v2.2/" + profile.facebookId + "/picture?redirect=true&width=" + size.width + "&height=" + size.height);
					} else if(profile.twitterId != null && TurboNet.instance.IsLoggedIn<TwitterCredentials>()) {
						twitterRequests.SendRequest(HTTPRequestHandler.Method.GET, "users/show.json?user_id=" + profile.twitterId, null, (success2, dictionary, list, error, errorCode) => {
							if(success2 && dictionary != null) {
								try {
									string twitterImageUrl = dictionary.GetRequiredValue<string>("profile_image_url");
									twitterImageUrl = twitterImageUrl.Replace("_normal.", ".");
									www = new WWW(twitterImageUrl);
								} catch(Exception e) {
									Debug.LogException(e);
									texture = null;
									state = State.Idle;
								}
							} else {
								texture = null;
								state = State.Idle;
							}
						});
					} else {
						texture = null;
						state = State.Idle;
					}
				} else {
					state = State.Error;
				}
			});
		}

		public void Poll() {
			if(client != null)
				client.Poll();

			twitterRequests.Poll();
			UpdateWWW();
		}

		void UpdateWWW() {
			if(www == null) return;

			bool hasError = !string.IsNullOrEmpty(www.error);
			if(www.isDone || hasError) {
				WWW tempWWW = this.www;
				www = null;

				if(hasError) {
					state = State.Error;
					#if !ONE_FINGER_MODE
					Debug.LogWarning(profile.name + " avatar download error=" + tempWWW.error + " url=" + tempWWW.url);
					#endif
				} else if(tempWWW.texture == null || tempWWW.texture.width == 8) {
					texture = null;
					state = State.Idle;
					#if !ONE_FINGER_MODE
					Debug.LogWarning(profile.name + " avatar download missing image at url=" + tempWWW.url);
					#endif
				} else {
					texture = tempWWW.texture;
					FixAlpha(texture);
					try {
						File.WriteAllBytes(picturePath, tempWWW.bytes);
					} catch(System.Exception e) {
						Debug.LogError("Failed to write downloaded picture to \"" + picturePath + "\": " + e.ToString());
					}
					state = State.Idle;

					string nomediaFile = Paths.Combine(Paths.SocialPicturesPath, ".nomedia");
					if(!File.Exists(nomediaFile)) {
						try {
							File.WriteAllText(nomediaFile, "DERP");
						} catch(System.Exception e) {
							Debug.LogError("Failed to create nomediaFile \"" + nomediaFile + "\": " + e.ToString());
						}
					}
				}
			}
		}

		void FixAlpha(Texture2D texture) {
			Color32[] pixels = texture.GetPixels32();
			for(int i = 0; i < pixels.Length; ++i) {
				pixels[i].a = 255;
			}
			texture.SetPixels32(pixels);
			texture.Apply();
		}
	}

	static void AddToCache(AvatarDownload avatar) {
		string key = avatar.profile.userId;
		cache[key] = avatar;
		avatar.positionInCache = cacheKeys.AddFirst(key);
		if(cacheKeys.Count > maxCachedAvatars) {
			LinkedListNode<string> last = cacheKeys.Last;
			while(last != cacheKeys.First && cache[last.Value].state != AvatarDownload.State.Idle) {
				last = last.Previous;
			}
			if(last != cacheKeys.First) {
				cache.Remove(last.Value);
				cacheKeys.Remove(last);
			}
		}
	}

	public static void SetPicture(Texture2D newTexture, UISprite oldSprite, UITexture uiTexture = null) {
		if(uiTexture == null && oldSprite != null) {
			Transform parent = oldSprite.transform.parent;
			if(parent != null) {
				Transform existing = parent.FindChild(oldSprite.name + "_texture");
				if(existing != null) {
					uiTexture = existing.GetComponent<UITexture>();
				} else {
					GameObject textureObject = new GameObject(oldSprite.name + "_texture");
					GameObjectTools.AddChild(parent, textureObject.transform);
					textureObject.transform.localPosition = oldSprite.transform.localPosition;
					textureObject.layer = oldSprite.gameObject.layer;
					uiTexture = textureObject.AddComponent<UITexture>();
					uiTexture.width = oldSprite.width;
					uiTexture.height = oldSprite.height;
					uiTexture.material = new Material(oldSprite.material);
					uiTexture.depth = oldSprite.depth + 1;
				}
			}
		}

		if(newTexture == null) {
			if(uiTexture != null) {
				uiTexture.mainTexture = null;
				uiTexture.enabled = false;
			}
		} else if(uiTexture != null) {
			uiTexture.mainTexture = newTexture;
			uiTexture.enabled = true;
		}
	}

	public void GetAvatar(Profile profile, Action<Avatar> callback) {
		AvatarDownload avatar = null;

		string userId = profile.userId;
		if(userId == null) {
			callback(new Avatar());
			return;
		}

		if(cache.ContainsKey(userId)) {
			avatar = cache[userId];
			cacheKeys.Remove(avatar.positionInCache);
			cacheKeys.AddFirst(avatar.positionInCache);
		} else {
			AddToCache(avatar = new AvatarDownload(profile));
		}

		avatar.lastAccess = DateTime.UtcNow;
		if(avatar.state == AvatarDownload.State.Idle && TimeUtil.IsUpToDate(DateTime.UtcNow, avatar.lastDownload, timeLimitTilNextDownload)) {
			callback(avatar.GetAvatar());
		} else {
			listeners.Add(new Listener(avatar, callback));
			avatar.Download();
		}
	}

	string facebookPicturePath {
		get { return Path.GetFullPath(Path.Combine(Paths.SocialPicturesPath, "facebook")); }
	}

	public void GetFacebookAvatar(string facebookId, Action<Avatar> callback) {
		string picturePath = Path.Combine(facebookPicturePath, facebookId + ".png");
		if(File.Exists(picturePath)) {
			byte[] bytes = File.ReadAllBytes(picturePath);
			Texture2D texture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
			if(texture.LoadImage(bytes)) {
				callback(new Avatar(texture));
				return;
			}
		}

		AvatarManager.Size size = pictureSize;
		WWW www = new WWW("http://graph.facebook.com/v2.2/" + facebookId + "/picture?redirect=true&width=" + size.width + "&height=" + size.height);
		listeners.Add(new Listener(www, callback));
	}

	string twitterPicturePath {
		get { return Path.GetFullPath(Path.Combine(Paths.SocialPicturesPath, "twitter")); }
	}

	public void GetTwitterAvatar(string twitterId, Action<Avatar> callback) {
		if(!TurboNet.instance.IsLoggedIn<TwitterCredentials>()) {
			callback(new Avatar());
			return;
		}

		string picturePath = Path.Combine(twitterPicturePath, twitterId + ".png");
		if(File.Exists(picturePath)) {
			byte[] bytes = File.ReadAllBytes(picturePath);
			Texture2D texture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
			if(texture.LoadImage(bytes)) {
				callback(new Avatar(texture));
				return;
			}
		}

		twitterRequests.SendRequest(HTTPRequestHandler.Method.GET, "users/show.json?user_id=" + twitterId, null, (success, dictionary, list, error, errorCode) => {
			if(success && dictionary != null) {
				try {
					string imageUrl = dictionary.GetRequiredValue<string>("profile_image_url");
					imageUrl = imageUrl.Replace("_normal.", ".");
					WWW www = new WWW(imageUrl);
					listeners.Add(new Listener(www, callback));
				} catch(Exception e) {
					Debug.LogException(e);
					callback(new Avatar());
				}
			} else {
				callback(new Avatar());
			}
		});
	}

	public void GetGameCircleAvatar(Action<Avatar> callback) {
		listeners.Add(new Listener(callback));
	}

	public void GetGooglePlayAvatar(Action<Avatar> callback) {
		if(!PlayGameServices.isSignedIn()) {
			listeners.Add(new Listener(callback));
			return;
		}

		GPGPlayerInfo player = PlayGameServices.getLocalPlayerInfo();
		string url = player.avatarUrlHiRes ?? player.avatarUrl;
		if(!string.IsNullOrEmpty(url)) {
			WWW www = new WWW(url);
			listeners.Add(new Listener(www, callback));
		} else {
			listeners.Add(new Listener(callback));
		}
	}

	public void GetGameCenterAvatar(Action<Avatar> callback) {
		listeners.Add(new Listener(callback));
	}

	public void UploadAvatar(Texture2D texture, Action onSuccess, Action<string> onFailure) {
		client = client ?? TurboNet.instance.InstantiateAuthenticatedClient();
		byte[] bytes = texture.EncodeToPNG();
		client.UploadAvatar(bytes, () => {
			RemoveUserAvatar();
			if(onSuccess != null) {
				onSuccess();
			}
		}, (status, error) => {
			if(onFailure != null) {
				onFailure(error);
			}
		});
	}

	public void ClearAvatar(Action onSuccess, Action<string> onFailure) {
		client = client ?? TurboNet.instance.InstantiateAuthenticatedClient();
		client.ClearAvatar(() => {
			RemoveUserAvatar();
			if(onSuccess != null) {
				onSuccess();
			}
		}, (status, error) => {
			if(onFailure != null) {
				onFailure(error);
			}
		});
	}

	void RemoveUserAvatar() {
		User user = TurboNet.instance.user;
		if(user != null) {
			if(cache.ContainsKey(user.userId)) {
				cache.Remove(user.userId);
				cacheKeys.Remove(user.userId);
			}

			string picturePath = AvatarDownload.GetPicturePath(user.userId);
			if(File.Exists(picturePath)) {
				File.Delete(picturePath);
			}
		}
	}

	public void Poll() {
		if(SceneLoader.isLoading) {
			return;
		}

		twitterRequests.Poll();

		if(client != null)
			client.Poll();

		for(LinkedListNode<string> node = cacheKeys.First; node != null;) {
			LinkedListNode<string> next = node.Next;
			string userId = node.Value;
			AvatarDownload avatar = cache[userId];
			avatar.Poll();

			if(avatar.state == AvatarDownload.State.Error && !redownloadUserIds.Contains(userId)) {
				redownloadUserIds.Add(userId);
				redownloadQueue.Enqueue(avatar);
			}

			if(avatar.state == AvatarDownload.State.Idle && !TimeUtil.IsUpToDate(DateTime.UtcNow, avatar.lastAccess, timeLimitOnStorageCacheSinceLastAccess)) {
				cacheKeys.Remove(node);
				cache.Remove(userId);
			}
			node = next;
		}

		if(redownloadQueue.Count > 0) {
			if(currentRedownload == null && !TimeUtil.IsUpToDate(DateTime.UtcNow, lastRedownload, intervalBetweenDownloadAttempts)) {
				currentRedownload = redownloadQueue.Peek();
				currentRedownload.Download();
				lastRedownload = DateTime.UtcNow;
			}

			if(currentRedownload != null) {
				AvatarDownload.State state = currentRedownload.state;
				string userId = currentRedownload.profile.userId;
				if(state == AvatarDownload.State.Idle || !cache.ContainsKey(userId)) {
					redownloadUserIds.Remove(userId);
					redownloadQueue.Dequeue();
					lastRedownload = DateTime.MinValue;
					currentRedownload = null;
				} else if(state == AvatarDownload.State.Error) {
					redownloadQueue.Dequeue();
					redownloadQueue.Enqueue(currentRedownload);
					currentRedownload = null;
				}
			}
		}

		for(int i = 0; i < listeners.Count; ++i) {
			Listener listener = listeners[i];
			if(listener.isAvatar) {
				AvatarDownload avatar = listener.avatar;
				if(avatar.state == AvatarDownload.State.Idle) {
					listener.callback(avatar.GetAvatar());
					listeners.RemoveAt(i--);
				}
			} else if(listener.isWWW) {
				WWW www = listener.www;
				bool hasError = !string.IsNullOrEmpty(www.error);
				if(www.isDone || hasError) {
					if(hasError) {
						listener.callback(new Avatar());
					} else {
						if(www.responseHeaders.ContainsKey("STATUS") && www.responseHeaders["STATUS"] == "HTTP/1.1 302 Found") {
							listener.www = new WWW(www.responseHeaders["LOCATION"]);
							continue;
						}
						listener.callback(new Avatar(www.texture));
					}

					listeners.RemoveAt(i--);
				}

			} else {
				listener.callback(new Avatar());
				listeners.RemoveAt(i--);
			}
		}
	}

	public void UploadSocialAvatar(System.Action onFinish) {
		TurboNet turbonet = TurboNet.instance;
		if(!turbonet.IsAuthenticated() || PrivateProfile.instance.hasChosenAvatar) {
			onFinish();
		}
		else {
			PublicProfile me = PublicProfile.GetMe();

			System.Action<Avatar> setAvatar = (avatar) => {
									if(avatar.texture == null) {
										onFinish();
										return;
									}

				UploadAvatar(
										avatar.texture, () => {
											Debug.Log("Avatar uploaded");
											PrivateProfile.instance.hasChosenAvatar = true;
											PrivateProfile.instance.UpdateModificationDateAndSave();
											onFinish();
										}, (error) => {
											Debug.LogWarning("Avatar upload failed:" + error);
											onFinish();
										}
									);
			};

			GetAvatar(me, (avatar) => {
				if(!avatar.hasChosenAvatar) {
					User user = turbonet.user;
					if(user.IsLoggedIn<FacebookCredentials>()) {
						FacebookCredentials credentials = user.GetCredentials<FacebookCredentials>();
						GetFacebookAvatar(credentials.facebookId, setAvatar);
					}
					else if(user.IsLoggedIn<TwitterCredentials>()) {
						TwitterCredentials credentials = user.GetCredentials<TwitterCredentials>();
						GetTwitterAvatar(credentials.twitterId, setAvatar);
					}
					else if(user.IsLoggedIn<GameCircleCredentials>()) {
						GetGameCircleAvatar(setAvatar);
					}
					else if(user.IsLoggedIn<GooglePlayCredentials>()) {
						onFinish();
					}
					else if(user.IsLoggedIn<GameCenterCredentials>()) {
						GetGameCenterAvatar(setAvatar);
					}
					else {
						onFinish();
					}

				} else {
					onFinish();
				}
			});
		}
	}
}
