/*
 * Runs a console demonstration of the head-tracking scene and prints its state once per engine
 * frame. Main reads the frame count, the options and an optional voice command list from the
 * arguments, and Scene.Build wires up the components. Main then runs the frame loop, switching
 * blob segmentation and pause on and off at the frames that Window parsed, and sleeps about 33 ms
 * before each Engine.Frame. Scene.Build has to set every inspector field while the objects are
 * inactive, because activation is what calls OnEnable. At the end, the input object is deactivated
 * to show isWorking once the input is disabled.
 */
using System;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The scene: its objects and the fields that the inspector sets.
/// </summary>
public class Scene
{
    public RealSenseInput input;
    public RealSenseVideo video;
    public RealSenseControls controls;
    public GameObject tooCloseAlert, tooFarAlert, faceLostAlert;
    public GameObject[] objects;

    /// <summary>
    /// Builds the objects inactive, adds the components, sets the inspector's fields and activates
    /// them, as loading the scene would.
    /// </summary>
    public static Scene Build(string[] voicecommands)
    {
        var scene = new Scene();
        var inputObject = new GameObject("RealSenseInput");
        var videoObject = new GameObject("RealSenseVideo");
        var faceAlertsObject = new GameObject("RealSenseFaceAlerts");
        var controlsObject = new GameObject("RealSenseControls");
        var cameraObject = new GameObject("Camera");
        scene.tooCloseAlert = new GameObject("TooCloseAlert");
        scene.tooFarAlert = new GameObject("TooFarAlert");
        scene.faceLostAlert = new GameObject("FaceLostAlert");
        // This array order is the order in which objects are activated and later deactivated. The
        // input object is last, so every other object here is already active when its components
        // are enabled; FindObjectOfType only finds components on active objects.
        scene.objects = new[] { scene.tooCloseAlert, scene.tooFarAlert, scene.faceLostAlert, videoObject, faceAlertsObject, controlsObject, cameraObject, inputObject };
        // If the objects stayed active, AddComponent would call OnEnable straight away, before the
        // fields below are set.
        foreach (var gameObject in scene.objects)
            gameObject.SetActive(false);

        scene.video = videoObject.AddComponent<RealSenseVideo>();
        scene.video.cameraStreamImage = videoObject.AddComponent<RawImage>();
        scene.video.tooCloseAlert = scene.tooCloseAlert;
        scene.video.tooFarAlert = scene.tooFarAlert;
        var faceAlerts = faceAlertsObject.AddComponent<RealSenseFaceAlerts>();
        faceAlerts.faceLostAlert = scene.faceLostAlert;
        scene.controls = controlsObject.AddComponent<RealSenseControls>();
        cameraObject.AddComponent<CameraController3>();
        scene.input = inputObject.AddComponent<RealSenseInput>();
        scene.input.segmentationVideo = scene.video;
        scene.input.faceAlerts = faceAlerts;
        scene.input.voicecommands = voicecommands;

        // Each object sends OnEnable to its components in turn, with all the wiring above already
        // in place.
        foreach (var gameObject in scene.objects)
            gameObject.SetActive(true);
        return scene;
    }
}

public static class Program
{
    /// <summary>
    /// FRAMES [head] [stream] [blob] [blob=A-B] [pause=A-B] [voice=CMD1,CMD2,…]: the camera plays back
    /// the file that REALSENSE_PLAYBACK names; blob=A-B and pause=A-B switch on before frame A and
    /// off before frame B.
    /// </summary>
    public static void Main(string[] args)
    {
        // The frame count is required; a missing or non-numeric first argument throws here.
        int frames = int.Parse(args[0]);
        // For example, "voice=jump,duck" gives { "jump", "duck" }. Without a voice= argument the
        // list is null and is passed to Build as null.
        var voice = args.FirstOrDefault(a => a.StartsWith("voice="))?.Substring(6).Split(',');
        // Each window is null when its argument is absent, and the loop below then skips it.
        int[] blob = Window(args, "blob"), pause = Window(args, "pause");
        var scene = Scene.Build(voice);
        var input = scene.input;

        Console.WriteLine("cameraAvailable " + input.cameraAvailable);
        // Contains matches whole arguments, so only the bare words count; "blob=3-6" does not
        // match "blob" on the next line.
        input.SetOptions(args.Contains("head"), args.Contains("stream"));
        // A bare "blob" turns segmentation on before the first frame, independently of any
        // blob=A-B window.
        if (args.Contains("blob"))
            input.EnableBlobSegmentation(true);
        Console.WriteLine("isWorking " + input.isWorking);

        for (int frame = 1; frame <= frames; frame++)
        {
            // With blob=3-6, frame 3 turns segmentation on because frame == blob[0], and frame 6
            // turns it off because that comparison is false.
            if (blob != null && (frame == blob[0] || frame == blob[1]))
                input.EnableBlobSegmentation(frame == blob[0]);
            if (pause != null && frame == pause[0])
                input.Pause();
            if (pause != null && frame == pause[1])
                input.Resume();
            // One 30 fps frame, matching the 33 ms the playback thread waits between lines, so
            // each printed frame roughly follows one playback line.
            Thread.Sleep(33);
            Engine.Frame();

            var texture = input.segmentationImageTexture;
            var controls = scene.controls.transform;
            // The first four raw bytes are the first pixel of the segmentation texture. "shown"
            // reports whether the video panel currently displays that same texture object.
            Console.WriteLine("frame " + frame + ": confidence " + input.faceConfidence + " euler " + input.headEuler + " pos " + input.headPos
                + " world " + input.worldHeadPos + " controls " + controls.localEulerAngles + " " + controls.localPosition
                + " panel " + scene.video.gameObject.activeSelf
                + " texture " + (texture == null ? "none" : texture.width + "x" + texture.height + " " + string.Join(",", texture.GetRawTextureData().Take(4)))
                + " shown " + (texture != null && scene.video.cameraStreamImage.texture == texture)
                + " tooClose " + scene.tooCloseAlert.activeSelf + " tooFar " + scene.tooFarAlert.activeSelf + " faceLost " + scene.faceLostAlert.activeSelf
                + " command " + input.lastRecognizedCommand);
        }

        // Deactivating sends OnDisable to the input's components before isWorking is printed once
        // more.
        input.gameObject.SetActive(false);
        Console.WriteLine("isWorking " + input.isWorking);
    }

    private static int[] Window(string[] args, string name)
    {
        var arg = args.FirstOrDefault(a => a.StartsWith(name + "="));
        // "pause=4-8" gives { 4, 8 }: the text after "pause=" is split at '-' and each part is
        // parsed as an int.
        return arg?.Substring(name.Length + 1).Split('-').Select(int.Parse).ToArray();
    }
}
