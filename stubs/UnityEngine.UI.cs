// Stand-in for Unity's UI and EventSystems modules: the canvas raycaster and the event system's
// selection, which a left press outside the selected object clears, as Unity's input module does.
using System.Runtime.CompilerServices;

namespace UnityEngine.UI
{
    public sealed class GraphicRaycaster : Behaviour { }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        private void Awake() => current = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            var selected = currentSelectedGameObject;
            if (selected != null && Input.GetMouseButtonDown(0)
                && !(selected.transform is RectTransform rect && rect.screenRect.Contains(Input.mousePosition)))
                SetSelectedGameObject(null);
        }
    }
}
