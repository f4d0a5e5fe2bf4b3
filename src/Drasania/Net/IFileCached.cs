/*
 * A Pollable that also lets a FileCacheListener be detached.
 */
namespace Drasania.Net{
    public interface IFileCached : Pollable{
        void RemoveListener( FileCacheListener listener );
    }
}
