using UnityEngine;

/// <summary>
/// The scene's camera controller. RealSenseInput only looks it up.
/// </summary>
public class CameraController3 : MonoBehaviour
{
}
