/*
 * Tests each job by playing a scripted playback file through the scene. Each test writes its lines
 * to a temporary file and points REALSENSE_PLAYBACK at it, then builds the scene and sets the
 * options. Because the playback streams on its own thread at about 33 ms a line, the tests advance
 * engine frames through WaitFor until the expected state appears instead of asserting at once.
 * Dispose deactivates every scene object and deletes the file after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

/// <summary>
/// One test a job, through the scene that the example builds and the camera's playback. They run
/// one at a time: they share REALSENSE_PLAYBACK and the scene.
/// </summary>
public class JobTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own empty temporary file.
    /// </summary>
    private readonly string playback = Path.GetTempFileName();
    private Scene scene;

    /// <summary>
    /// The file and the variable have to be in place before Build and SetOptions, because
    /// PXCMSenseManager.Init reads REALSENSE_PLAYBACK at the moment it is called.
    /// </summary>
    private Scene Start(string lines, bool headTrack, bool selfStream, params string[] voicecommands)
    {
        File.WriteAllText(playback, lines);
        Environment.SetEnvironmentVariable("REALSENSE_PLAYBACK", playback);
        scene = Scene.Build(voicecommands);
        scene.input.SetOptions(headTrack, selfStream);
        return scene;
    }

    private static string Repeat(string line, int frames)
    {
        // Repeat("x", 3) gives "x\nx\nx\n", which is three playback frames, about 100 ms.
        return string.Concat(Enumerable.Repeat(line + "\n", frames));
    }

    /// <summary>
    /// Runs engine frames until the condition holds, for five seconds at the most.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        // The condition is checked before any frame runs, so a state that already holds costs no
        // frame; after 5000 ms the assertion fails the test.
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.ElapsedMilliseconds < 5000, "timed out");
            Thread.Sleep(10);
            Engine.Frame();
        }
    }

    private byte[] Pixels()
    {
        // Null until the input has created a segmentation texture.
        return scene.input.segmentationImageTexture?.GetRawTextureData();
    }

    public void Dispose()
    {
        // The null check on scene covers a test that fails before Build.
        foreach (var gameObject in scene?.objects ?? new GameObject[0])
            gameObject.SetActive(false);
        File.Delete(playback);
    }

    [Fact]
    public void StartAndStop()
    {
        // With no playback variable, Init fails and the scene has no camera.
        Environment.SetEnvironmentVariable("REALSENSE_PLAYBACK", null);
        scene = Scene.Build(null);
        Assert.False(scene.input.cameraAvailable);
        scene.input.SetOptions(true, true);
        Assert.False(scene.input.isWorking);
        // Dispose runs again after the test; deactivating objects that are already inactive does
        // nothing, and deleting a file that is missing does not throw.
        Dispose();

        Start(Repeat("face=0,0,0,0,0,600,50", 3), false, false);
        Assert.True(scene.input.cameraAvailable);
        // The camera is found, but with neither option on, nothing runs yet.
        Assert.False(scene.input.isWorking);
        scene.input.SetOptions(true, false);
        Assert.True(scene.input.isWorking);
        scene.input.SetOptions(false, false);
        Assert.False(scene.input.isWorking);
        scene.input.SetOptions(false, true);
        scene.input.gameObject.SetActive(false);
        Assert.False(scene.input.isWorking);
    }

    [Fact]
    public void HeadTracking()
    {
        Start(Repeat("face=10,-20,5,30,-40,600,80", 5), true, false);
        WaitFor(() => scene.input.faceConfidence == 80);
        Assert.Equal(new Vector3(10, -20, 5), scene.input.headEuler);
        Assert.Equal(new Vector3(30, -40, 600), scene.input.headPos);
        Assert.Equal(new Vector3(30, -40, 600), scene.input.worldHeadPos);
        // The controls take the pose only in RealSenseControls.Update, so more frames have to run
        // after the input has it.
        WaitFor(() => scene.controls.transform.localEulerAngles.Equals(new Vector3(10, -20, 5)));
        Assert.Equal(new Vector3(30, -40, 600), scene.controls.transform.localPosition);
    }

    [Fact]
    public void ControlsKeepTheirPoseAtConfidenceZero()
    {
        // Three phases of 8 frames each: a pose at confidence 80, a different pose at confidence
        // 0, then that different pose at confidence 70.
        Start(Repeat("face=10,20,0,1,2,600,80", 8) + Repeat("face=-30,5,0,9,9,900,0", 8) + Repeat("face=-30,5,0,9,9,900,70", 8), true, false);
        WaitFor(() => scene.controls.transform.localEulerAngles.Equals(new Vector3(10, 20, 0)));
        WaitFor(() => scene.input.faceConfidence == 0 && scene.input.headEuler.Equals(new Vector3(-30, 5, 0)));
        // One more frame after confidence 0 is seen, so that the controls' Update has run at least
        // once with it.
        Engine.Frame();
        Assert.Equal(new Vector3(10, 20, 0), scene.controls.transform.localEulerAngles);
        Assert.Equal(new Vector3(1, 2, 600), scene.controls.transform.localPosition);
        WaitFor(() => scene.controls.transform.localPosition.Equals(new Vector3(9, 9, 900)));
    }

    [Fact]
    public void SelfVideoShowsTheFrameAsRgba()
    {
        // Colours are RRGGBBAA hex and are stored as B, G, R, A. FF000080 becomes bytes 0, 0, 255,
        // 128, and the texture is expected to hold R, G, B, A again: 255, 0, 0, 128.
        Start("image=2x2:FF000080,00FF00FF,0000FFFF,FFFFFF00\n", false, true);
        WaitFor(() => Pixels() != null);
        Assert.Equal(new byte[] { 255, 0, 0, 128, 0, 255, 0, 255, 0, 0, 255, 255, 255, 255, 255, 0 }, Pixels());
        Assert.True(scene.video.gameObject.activeSelf);
        Assert.Same(scene.input.segmentationImageTexture, scene.video.cameraStreamImage.texture);
    }

    [Fact]
    public void BlobSegmentationHidesThePanel()
    {
        Start(Repeat("image=1x1:11223344", 5), false, true);
        scene.input.EnableBlobSegmentation(true);
        Assert.True(scene.input.isWorking);
        Assert.False(scene.video.gameObject.activeSelf);
        WaitFor(() => Pixels() != null);
        // With blob segmentation on, 11223344 arrives in hex order, as 0x11, 0x22, 0x33, 0x44.
        Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44 }, Pixels());
        scene.input.EnableBlobSegmentation(false);
        Assert.True(scene.video.gameObject.activeSelf);
        Assert.Same(Texture2D.blackTexture, scene.video.cameraStreamImage.texture);
    }

    [Fact]
    public void RangeAlerts()
    {
        // Ten lines per alert kind, about 330 ms each, is long enough for WaitFor to see each
        // phase.
        Start(Repeat("seg=ALERT_USER_TOO_CLOSE", 10) + Repeat("seg=ALERT_USER_TOO_FAR", 10) + Repeat("seg=ALERT_USER_IN_RANGE", 10), false, true);
        WaitFor(() => scene.tooCloseAlert.activeSelf && !scene.tooFarAlert.activeSelf);
        WaitFor(() => !scene.tooCloseAlert.activeSelf && scene.tooFarAlert.activeSelf);
        WaitFor(() => !scene.tooCloseAlert.activeSelf && !scene.tooFarAlert.activeSelf);
    }

    [Fact]
    public void FaceAlerts()
    {
        Start(Repeat("facealert=ALERT_FACE_LOST", 10) + Repeat("facealert=ALERT_FACE_DETECTED", 10), true, false);
        WaitFor(() => scene.faceLostAlert.activeSelf);
        WaitFor(() => !scene.faceLostAlert.activeSelf);
    }

    [Fact]
    public void VoiceCommands()
    {
        // Recognition starts after streaming begins, so the first frames say nothing.
        Start(Repeat("face=0,0,0,0,0,600,40", 3) + "say=DUCK\n" + Repeat("face=0,0,0,0,0,600,50 say=walk", 3) + Repeat("face=0,0,0,0,0,600,60", 3), true, false, "jump", "duck");
        // "DUCK" matches the grammar's "duck", which is index 1, because matching ignores case.
        WaitFor(() => scene.input.lastRecognizedCommand == 1);
        // "walk" is not in the grammar; waiting until the frames after it have played shows that
        // it left the command at 1.
        WaitFor(() => scene.input.faceConfidence == 60);
        Assert.Equal(1, scene.input.lastRecognizedCommand);
    }

    [Fact]
    public void PauseKeepsTheTexture()
    {
        // One red frame, then ten blue frames that also carry face data at confidence 50.
        Start("image=1x1:FF0000FF\n" + Repeat("face=0,0,0,0,0,600,50 image=1x1:0000FFFF", 10), true, true);
        WaitFor(() => Pixels() != null);
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, Pixels());
        scene.input.Pause();
        // The face data keeps arriving while the video is paused, so confidence 50 shows that the
        // blue frames have played.
        WaitFor(() => scene.input.faceConfidence == 50);
        Engine.Frame();
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, Pixels());
        scene.input.Resume();
        Engine.Frame();
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixels());
    }
}
