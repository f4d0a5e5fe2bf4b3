using UnityEngine;
using System;
using System.Collections.Generic;

namespace Drasania {
	
	/*
	 * Used for getting one or more input from the user (like a touch or a key)
	 * Not meant to be used to detect an axis.. because sure, you can, but what would be the point? On/Off isn't useful for an axis
	 */ 

	public class SenseInput : MonoBehaviour {

		public Action<string> callback;
		public string name;
		public List<string> targets;

		//Assigns the first pressed target button, reports it and removes itself
		void Update () {
			// Only the first target pressed this frame is assigned. The object then destroys
			// itself, so this happens once.
			foreach(var target in targets) {
				if(UnityEngine.Input.GetButtonDown(target)) {
					Drasania.Input.AssignButton (name, target, null);
					// The callback must be set, since it is invoked without a null check.
					callback (name);
					Destroy (gameObject);
					break;
				}
			}

		}

	}

}
