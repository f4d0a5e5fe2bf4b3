/*
 * Distinguishes two kinds of cached file content: JSON or BLOB.
 */
using UnityEngine;

namespace Drasania.Net{
    public enum FileCacheType{
        JSON,
        BLOB
    }
}
