/*
 * Forwards each Poll call to the wrapped client, and does nothing when the client is null.
 */
using Drasania.Net;
using UnityEngine;

public class ForcedSynchronization : Drasania.Net.Pollable {
	AuthenticatedClient client;
	
	public ForcedSynchronization(AuthenticatedClient client) {
		this.client = client;
	}
	
	public void Poll() {
		if (client != null) {
			client.Poll();
		}	
	}
}
