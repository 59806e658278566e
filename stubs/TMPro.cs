// Stand-in for TextMesh Pro's input field: focused while it is the event system's selection.
using UnityEngine;
using UnityEngine.EventSystems;

namespace TMPro
{
    public sealed class TMP_InputField : MonoBehaviour
    {
        public bool onFocusSelectAll { get; set; } = true;

        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;

        public void Select() => EventSystem.current.SetSelectedGameObject(gameObject);
    }
}
