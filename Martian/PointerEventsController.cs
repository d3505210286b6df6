using UnityEngine;

namespace Martian
{
    /// <summary>Added by SplashUI to every menu button.</summary>
    public class PointerEventsController : MonoBehaviour
    {
    }
}
