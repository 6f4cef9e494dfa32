/*
 * Forwards every Unity frame update on this component to KatanaNetDetect.Update.
 */
using UnityEngine;

namespace KatanaMod;

internal sealed class KatanaNetDetectRunner : MonoBehaviour
{
    private void Update() => KatanaNetDetect.Update();
}
