/*
 * Slides a node up from y -200 at 100 units per second until it passes -15, then holds it for six
 * seconds. It then slides the node back to -200 and destroys the object, while the hand animations
 * restart one by one with random gaps.
 */
using System.Collections;
using UnityEngine;

public class EasterEgg1 : MonoBehaviour {
	[SerializeField]
	Animation[] animations;

	[SerializeField]
	Transform transNode;

	void Awake() {
		// Starts hidden below; Awake runs before Start begins the rise.
		transNode.localPosition = new Vector3(0f, -200f, 0f);
	}

	void Start() {
		StartCoroutine(RadicalRoutine.Create(Animate()).enumerator);
		StartCoroutine(RadicalRoutine.Create(AnimateHands()).enumerator);
	}

	IEnumerator AnimateHands() {
		foreach(Animation anim in animations) {
			anim.Stop();
			anim.Play();
			yield return new Wait(Random.Range(0.1f, 0.4f));
		}
	}

	IEnumerator Animate() {
		yield return new DoWhile(
			() => {
				transNode.localPosition += new Vector3(0f, 100f, 0f) * Time.deltaTime;
			},
			() => transNode.localPosition.y < -15f,
			float.MaxValue
		);

		yield return new Wait(6f);

		yield return new DoWhile(
			() => {
				transNode.localPosition -= new Vector3(0f, 100f, 0f) * Time.deltaTime;
			},
			() => transNode.localPosition.y > -200f,
			float.MaxValue
		);

		Destroy(gameObject);
	}
}
