/*
 * Names four possible outcomes of a file cache operation.
 */
using UnityEngine;

namespace Drasania.Net{
    public enum FileCacheStatus{
        ConnectionFailed,
        Failure,
        Retrying,
        Success
    }
}
