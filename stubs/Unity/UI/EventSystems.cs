// Stand-in for Unity (UnityEngine.EventSystems, InputSystem's UI module): not Unity's code; only what ALLATRO's scripts call.
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    /// <summary>The current one is the last enabled; the console player has no pointer over the UI.</summary>
    public partial class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public bool sendNavigationEvents { get; set; } = true;
        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>
        /// Unity also sends deselect and select events here; this only stores the object.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        public bool IsPointerOverGameObject() => false;

        void OnEnable() => current = this;
        /// <summary>
        /// Disabling the current one leaves none here; in Unity another enabled event system
        /// becomes current.
        /// </summary>
        void OnDisable() { if (current == this) current = null; }
    }

    public abstract partial class BaseInputModule : UIBehaviour { }

    public partial class BaseEventData { }

    public partial class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public InputButton button { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
}

namespace UnityEngine.InputSystem.UI
{
    public partial class InputSystemUIInputModule : BaseInputModule { }
}
