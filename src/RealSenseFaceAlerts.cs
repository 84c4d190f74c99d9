/*
 * Shows or hides the face-lost warning according to the last alert type passed to ProcessAlert.
 * ProcessAlert only stores the type, and Update applies it to the warning object on each frame.
 */
using UnityEngine;

public class RealSenseFaceAlerts : MonoBehaviour
{
    public GameObject faceLostAlert;

    private PXCMFaceData.AlertData.AlertType alertType;

    /// <summary>
    /// Every activation starts with the warning hidden, whatever alert was stored before.
    /// </summary>
    public void OnEnable()
    {
        faceLostAlert.SetActive(false);
    }

    void Update()
    {
        switch (alertType)
        {
            case PXCMFaceData.AlertData.AlertType.ALERT_FACE_LOST:
                faceLostAlert.SetActive(true);
                break;
            case PXCMFaceData.AlertData.AlertType.ALERT_FACE_DETECTED:
                faceLostAlert.SetActive(false);
                break;
            // Other alert kinds leave the warning as it is.
            default:
                break;
        }
    }

    internal void ProcessAlert(PXCMFaceData.AlertData.AlertType alertType)
    {
        this.alertType = alertType;
    }
}
