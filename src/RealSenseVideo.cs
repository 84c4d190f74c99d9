/*
 * Shows the segmented camera texture in a RawImage and switches the too-close and too-far
 * indicators to match the latest 3D segmentation alert. ProcessAlert only stores the event, and
 * Update applies it each frame, so the indicator objects are changed only in Update.
 */
using UnityEngine;
using UnityEngine.UI;

public class RealSenseVideo : MonoBehaviour
{
    public RawImage cameraStreamImage;
    public GameObject tooCloseAlert, tooFarAlert;

    private PXCM3DSeg.AlertEvent alertEvent;

    public void OnEnable()
    {
        // Black is shown on each enable until SetTexture supplies a frame.
        cameraStreamImage.texture = Texture2D.blackTexture;
        tooCloseAlert.SetActive(false);
        tooFarAlert.SetActive(false);
    }

    void Update()
    {
        switch (alertEvent)
        {
            case PXCM3DSeg.AlertEvent.ALERT_USER_IN_RANGE:
                tooCloseAlert.SetActive(false);
                tooFarAlert.SetActive(false);
                break;
            case PXCM3DSeg.AlertEvent.ALERT_USER_TOO_CLOSE:
                tooCloseAlert.SetActive(true);
                tooFarAlert.SetActive(false);
                break;
            case PXCM3DSeg.AlertEvent.ALERT_USER_TOO_FAR:
                tooCloseAlert.SetActive(false);
                tooFarAlert.SetActive(true);
                break;
            // Other alert events leave both indicators as they were.
            default:
                break;
        }
    }

    internal void SetTexture(Texture2D texture)
    {
        cameraStreamImage.texture = texture;
    }

    internal void ProcessAlert(PXCM3DSeg.AlertEvent alertEvent)
    {
        this.alertEvent = alertEvent;
    }
}
