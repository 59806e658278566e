using OnTogetherMods.Shared;
using UnityEngine;

namespace PhotoMode
{
    /// <summary>
    /// The camera icon shown in the icon bar. The art is missing, so this is a blank placeholder of
    /// the bar's icon size; the box behind it still shows the button.
    /// </summary>
    internal static class Icon
    {
        internal static readonly Color32[] Pixels = new Color32[IconBar.Size * IconBar.Size];
    }
}
