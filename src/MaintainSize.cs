/*
 * Unity component attached to a GameObject; its Start callback is empty.
 */
using UnityEngine;

public class MaintainSize: MonoBehaviour
{
	//==================================================================
	// Start
	//==================================================================
  	void Start()
  	{

  	}
}
