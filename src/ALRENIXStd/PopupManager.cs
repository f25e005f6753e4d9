namespace ALRENIXStd
{
    public class PopupManager : Singleton<PopupManager>
    {
        /// <summary>The popup of type T among this object's children.</summary>
        public T GetPopup<T>(bool includeInactive) where T : PopupBase
        {
            return GetComponentInChildren<T>(includeInactive);
        }
    }
}
