/*
 * Fetches a jam event without signing in and keeps it in memory and as plain JSON, refreshing
 * after 600 seconds. Parse reads both the server reply and the saved file, since the base class
 * saves the reply as received.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Drasania.Net
{
	/// <summary>
	/// A jam event (getjamevent): the current one (a null id) or one by id, kept as plain JSON in
	/// the event folder.
	/// </summary>
	public class CachedJamEvent : Cached<JamEvent>
	{
		const double maxAgeSeconds = 600;
		readonly string eventId;

		public CachedJamEvent(string directory, string eventId)
			: base(Paths.Combine(directory, "event_" + (eventId == null ? "current" : Paths.RemoveInvalidCharacters(eventId)) + ".json"), false, FileCacheType.JSON, maxAgeSeconds)
		{
			this.eventId = eventId;
		}

		protected override void Fetch(Action<object> onData, Client.RequestFailedDelegate onFailure)
		{
			// The client is made on the first fetch and reused after that. It is a plain client,
			// so the request is not signed as the player.
			client = client ?? MonoSingleton<TurboNet>.instance.InstantiateClient();
			client.SendRequest("getjamevent", new Dictionary<string, object> { { "eventId", eventId } }, (data, success, status) =>
			{
				if (success)
				{
					onData(data);
				}
				else
				{
					onFailure(status, data.GetValue<string>("errorMessage", status.ToString()));
				}
			});
		}

		protected override JamEvent Parse(object data)
		{
			var values = ((IDictionary<string, object>)data).GetRequiredValue<Dictionary<string, object>>("event");
			// texts is left out of the mapping and copied by hand below. A text that is not a
			// string is stored as null.
			JamEvent evnt = ObjectMapper.Map<JamEvent>(values.Where(p => p.Key != "texts").ToDictionary(p => p.Key, p => p.Value));
			foreach (KeyValuePair<string, object> text in values.GetValue<Dictionary<string, object>>("texts", new Dictionary<string, object>()))
			{
				evnt.texts[text.Key] = text.Value as string;
			}
			return evnt;
		}
	}
}
