/*
 * Single-method contract for objects that are advanced by calling Poll.
 */
namespace Drasania.Net{
    public interface Pollable{
        void Poll();
    }
}
