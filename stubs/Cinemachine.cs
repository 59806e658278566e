// Stand-in for Cinemachine's brain: while enabled, it puts its camera behind and above the local
// player every LateUpdate, looking at the player.
using UnityEngine;

namespace Cinemachine
{
    public sealed class CinemachineBrain : MonoBehaviour
    {
        private void LateUpdate() => Follow(transform);

        internal static void Follow(Transform camera)
        {
            var channels = NetworkSingleton<TextChannelManager>.I;
            if (channels == null || channels.MainPlayer == null) return;
            var target = channels.MainPlayer.position;
            camera.position = target + new Vector3(0f, 2f, -4f);
            camera.rotation = PlayerMovementController.Facing(camera.position, target);
        }
    }
}
