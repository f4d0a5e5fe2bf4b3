/*
 * Abstracts HTTP GET and POST as coroutines. Each call returns an IEnumerator for the caller to
 * run, and the result arrives as a RESTResponse through the listener callback rather than as a
 * return value.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

using Swrve.Helpers;

namespace Swrve.REST
{
	public interface IRESTClient {

		IEnumerator Get (string url, Action<RESTResponse> listener);
		IEnumerator Post (string url, byte[] encodedData, Dictionary<string, string> headers, Action<RESTResponse> listener);
	}
}
