using System;
using UnityEngine;

namespace FMOOD.Internal
{
    /// <summary>
    /// Makes and removes the components that play a layer.
    /// </summary>
    public static class Helper
    {
        static int engineThread = -1;

        /// <summary>
        /// Adds a T to go, or to a new object called name when go is null.
        /// </summary>
        public static T Create<T>(GameObject go, string name) where T : Component
        {
            engineThread = Environment.CurrentManagedThreadId;
            return (go != null ? go : new GameObject(name)).AddComponent<T>();
        }

        /// <summary>
        /// Engine objects may only be destroyed on the engine's thread. A layer's finalizer runs
        /// elsewhere; its sources then stay until their object goes.
        /// </summary>
        public static void Destroy(Component component)
        {
            if (Environment.CurrentManagedThreadId == engineThread && component != null)
                UnityEngine.Object.Destroy(component);
        }
    }
}
