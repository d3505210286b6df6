/*
 * Routes log messages to Unity's Debug.Log through one short static call.
 */
using UnityEngine;

namespace Martian
{
    public static class db
    {
        public static void log(string msg) => Debug.Log(msg);
    }
}
