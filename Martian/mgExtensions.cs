using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Martian
{
    public static class mgExtensions
    {
        /// <summary>Destroys every child at the end of the frame, as Object.Destroy does.</summary>
        public static void DestroyChildren(this Transform tf)
        {
            foreach (Transform child in tf)
                Object.Destroy(child.gameObject);
        }

        public static bool hasError(this UnityWebRequest www) => !string.IsNullOrEmpty(www.error);

        public static string text(this UnityWebRequest www) => www.downloadHandler.text;

        public static bool isFinished(this WWW www) => www.isDone;

        public static bool hasError(this WWW www) => !string.IsNullOrEmpty(www.error);

        public static string text(this WWW www) => Encoding.UTF8.GetString(www.bytes);

        /// <summary>A detached copy of the transform's pose and scale.</summary>
        public static Transform Copy(this Transform tf)
        {
            Transform copy = new GameObject(tf.name + " (copy)").transform;
            copy.position = tf.position;
            copy.rotation = tf.rotation;
            copy.localScale = tf.localScale;
            return copy;
        }
    }
}

namespace Extensions
{
    public static class IntExtensions
    {
        /// <summary>1234567 becomes "1,234,567"; zero stays "0".</summary>
        public static string Commas(this int n) => n.ToString("#,0", CultureInfo.InvariantCulture);
    }
}

namespace MartianExtensions
{
    // Referenced by using directives only.
    internal static class Namespace { }
}
