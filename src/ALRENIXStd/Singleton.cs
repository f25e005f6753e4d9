using UnityEngine;

namespace ALRENIXStd
{
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T _singleton;

        /// <summary>The live T of the scene: found once, then kept until it is destroyed.</summary>
        public static T singleton
        {
            get
            {
                if (_singleton == null)
                {
                    _singleton = FindObjectOfType<T>();
                }

                return _singleton;
            }
        }
    }
}
