/*
 * Read-only view of a web request's text, bytes, headers, error, URL and completion flag.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasania.Net{
    public interface IWWW{
        string text {
            get;
        }
        string error {
            get;
        }
        string url {
            get;
        }
        bool isDone {
            get;
        }
        byte[] bytes {
            get;
        }
        Dictionary<string, string> responseHeaders {
            get;
        }
        /// <summary>
        /// Exposes the underlying UnityEngine.WWW object itself, not just its values.
        /// </summary>
        UnityEngine.WWW www {
            get;
        }
    }
}
