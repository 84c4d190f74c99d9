using UnityEngine;

/// <summary>
/// The object that the head drives. RealSenseInput calls OnHeadRotation and OnHeadPosition from the
/// SDK's thread; the last pose given is applied to this transform each frame.
/// </summary>
public class RealSenseControls : MonoBehaviour
{
    private Vector3 headRotation;
    private Vector3 headPosition;

    void Update()
    {
        transform.localEulerAngles = headRotation;
        transform.localPosition = headPosition;
    }

    public void OnHeadRotation(Vector3 euler)
    {
        headRotation = euler;
    }

    public void OnHeadPosition(Vector3 position)
    {
        headPosition = position;
    }
}
