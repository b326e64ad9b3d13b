/*
 * Component that records a transform's local pose once and can move it to a fixed offset pose or
 * put it back; Restore does nothing before a capture.
 */
namespace Brivovel.DualMastery.Runtime;

using UnityEngine;

internal sealed class HolsterBaseline : MonoBehaviour
{
    private bool _captured;
    private Vector3 _localPosition;
    private Quaternion _localRotation;

    /// <summary>
    /// Captures only the first time, so repeated ApplySeparation calls offset from the original
    /// pose instead of stacking offsets.
    /// </summary>
    internal void Capture()
    {
        if (_captured)
        {
            return;
        }

        _localPosition = transform.localPosition;
        _localRotation = transform.localRotation;
        _captured = true;
    }

    internal void ApplySeparation()
    {
        Capture();
        transform.localPosition = _localPosition + new Vector3(-0.022f, 0.010f, 0.016f);
        transform.localRotation = _localRotation * Quaternion.Euler(-5f, 56f, -7f);
    }

    internal void Restore()
    {
        if (!_captured)
        {
            return;
        }

        transform.localPosition = _localPosition;
        transform.localRotation = _localRotation;
    }
}
