/*
 * An empty MonoBehaviour, usable as a component for hosting coroutines.
 */
using UnityEngine;

public class CoroutineStarter : MonoBehaviour
{
}
