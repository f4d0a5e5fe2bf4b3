/*
 * Ties one listener to several request makers. Refresh registers the listener, marks it Requesting
 * for that maker, and then starts the request. Each maker later pushes Success or Failure to all
 * of its listeners and drops them. The polled listener fires onSuccess once every maker has
 * succeeded, or onFailure as soon as any has failed. It then detaches from all makers.
 */
using System.Collections.Generic;
using System;

public abstract class RequestMaker {

	protected abstract void RefreshInternal();

	List<RequestMakerListener> listeners = new List<RequestMakerListener>();

	//One or more requests signal their corresponding maker has succeeded
	protected void CallSuccess() {
		listeners.ForEach(listener => listener.SetState(this, RequestState.Success));
		// Listeners are dropped after one report, so a listener hears later results only if
		// Refresh is called again.
		listeners.Clear ();
	}

	//One or more requests signal their maker has failed
	protected void CallFailure() {
		listeners.ForEach(listener => listener.SetState(this, RequestState.Failure));
		listeners.Clear ();
	}

	public void Refresh(RequestMakerListener listener) {
		// Null or already registered listeners are skipped, but the request is still started.
		if (listener != null && !listeners.Contains (listener)) {
			listeners.Add (listener);
			// Registering as Requesting before RefreshInternal means a maker that reports at once
			// still reaches this listener.
			listener.SetState (this, RequestState.Requesting);
		}
		RefreshInternal ();
	}

	public void RemoveListener(RequestMakerListener listener) {
		listeners.Remove (listener);
	}
}

//Class that a RequestMaker talks to when all its requests succeed or fail
public class RequestMakerListener : Drasania.Net.Pollable {

	Action onSuccess;
	Action onFailure;

	Dictionary<RequestMaker, RequestState> requestMakers = new Dictionary<RequestMaker, RequestState> ();

	RequestMakerListener() {
	}

	public RequestMakerListener(Action onSuccess, Action onFailure) : this() {
		this.onSuccess = onSuccess;
		this.onFailure = onFailure;
	}

	public void SetState(RequestMaker sender, RequestState state) {
		// The latest state for each maker replaces the earlier one.
		requestMakers [sender] = state;
	}

	public void Poll() {
		// With no makers recorded, neither callback fires.
		if(requestMakers.Count > 0) {
			bool allSuccess = true;
			bool failure = false;
			// Example: {A: Success, B: Requesting} fires nothing, while {A: Success, B: Failure}
			// fires onFailure.
			foreach(var requestMaker in requestMakers) {
				if(requestMaker.Value != RequestState.Success) {
					allSuccess = false;

					if(requestMaker.Value == RequestState.Failure) {
						failure = true;
						break;
					}
				}
			}

			if(allSuccess) {
				// State is cleared before the callback, so a callback that calls Refresh starts
				// from an empty set.
				StopListening ();
				onSuccess ();
			}
			else if(failure) {
				StopListening ();
				onFailure ();
			}
		}
	}

	void StopListening () {
		foreach(var requestMaker in requestMakers) {
			requestMaker.Key.RemoveListener (this);
		}
		requestMakers.Clear ();
	}

}
