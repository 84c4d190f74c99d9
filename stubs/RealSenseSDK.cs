// Stand-in for the RealSense SDK (the PXCM* types and pxcmStatus) and its camera, which are not on
// these machines: only the members that src/ calls, written from those callers. The camera plays
// back the text file that REALSENSE_PLAYBACK names, one frame a line (see README.md); without that
// file there is no camera.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

public enum pxcmStatus
{
    PXCM_STATUS_NO_ERROR = 0,
    PXCM_STATUS_DEVICE_FAILED = -1,
    PXCM_STATUS_ITEM_UNAVAILABLE = -2,
    PXCM_STATUS_PARAM_UNSUPPORTED = -3,
}

public struct PXCMPoint3DF32
{
    public float x, y, z;

    public static implicit operator PXCMPoint3DF32(Vector3 v)
    {
        return new PXCMPoint3DF32 { x = v.x, y = v.y, z = v.z };
    }
}

public class PXCMBase
{
    /// <summary>
    /// The stream holds its manager's lock while it hands out a frame, so Dispose waits for it.
    /// </summary>
    internal object frameLock = new object();
    internal bool disposed;

    public virtual void Dispose()
    {
        lock (frameLock)
            disposed = true;
    }
}

public class PXCMAudioSource : PXCMBase
{
}

public class PXCMSession
{
    public struct ImplVersion
    {
        public short major, minor;
    }

    public struct ImplDesc
    {
        public ImplVersion version;
    }

    internal object frameLock;
    internal readonly List<PXCMSpeechRecognition> recognizers = new List<PXCMSpeechRecognition>();

    public pxcmStatus QueryModuleDesc(PXCMBase module, out ImplDesc desc)
    {
        // The version of this stand-in.
        desc = new ImplDesc { version = new ImplVersion { major = 1 } };
        return module == null ? pxcmStatus.PXCM_STATUS_ITEM_UNAVAILABLE : pxcmStatus.PXCM_STATUS_NO_ERROR;
    }

    public pxcmStatus CreateImpl<T>(out T impl) where T : PXCMBase
    {
        impl = null;
        if (typeof(T) != typeof(PXCMSpeechRecognition))
            return pxcmStatus.PXCM_STATUS_ITEM_UNAVAILABLE;
        var recognizer = new PXCMSpeechRecognition { frameLock = frameLock };
        lock (frameLock)
            recognizers.Add(recognizer);
        impl = (T)(PXCMBase)recognizer;
        return pxcmStatus.PXCM_STATUS_NO_ERROR;
    }
}

public class PXCMCapture
{
    public class Sample
    {
    }

    public class Device
    {
        public PXCMProjection CreateProjection()
        {
            return new PXCMProjection();
        }
    }
}

public class PXCMCaptureManager
{
    /// <summary>
    /// The camera, there once Init has found it.
    /// </summary>
    public PXCMCapture.Device device;
}

public class PXCMProjection : PXCMBase
{
    // The stand-in camera's intrinsics: a 640x480 depth image, focal lengths in pixels.
    private const float fx = 475, fy = 475, cx = 320, cy = 240;

    /// <summary>
    /// Depth pixels (u, v, depth in mm) to camera space, by a pinhole projection.
    /// </summary>
    public pxcmStatus ProjectDepthToCamera(PXCMPoint3DF32[] pos_uvz, PXCMPoint3DF32[] pos3d)
    {
        for (int i = 0; i < pos_uvz.Length; i++)
        {
            var p = pos_uvz[i];
            // This stub uses fixed intrinsics where the SDK uses the device's calibration. For
            // example, (420, 240, 600) gives x = 100·600/475 ≈ 126.3, y = 0, z = 600.
            pos3d[i] = new PXCMPoint3DF32 { x = (p.x - cx) * p.z / fx, y = (p.y - cy) * p.z / fy, z = p.z };
        }
        return pxcmStatus.PXCM_STATUS_NO_ERROR;
    }
}

/// <summary>
/// One line of the playback file.
/// </summary>
internal class PlaybackFrame
{
    public List<float[]> faces = new List<float[]>();
    public int width, height;
    public byte[] pixels;  // the camera's RGB32 layout: bytes B, G, R, A for each pixel
    public PXCM3DSeg.AlertEvent? segAlert;
    public PXCMFaceData.AlertData.AlertType? faceAlert;
    public string say;

    public static PlaybackFrame Parse(string line)
    {
        var frame = new PlaybackFrame();
        // say= is last on its line and takes the rest of it.
        int sayAt = (" " + line).IndexOf(" say=");
        if (sayAt >= 0)
        {
            frame.say = line.Substring(sayAt + 4);
            line = line.Substring(0, sayAt);
        }
        foreach (var word in line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = word.Split(new[] { '=' }, 2);
            var value = pair.Length == 2 ? pair[1] : "";
            switch (pair[0])
            {
                case "face":
                    var numbers = value.Split(',').Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray();
                    if (numbers.Length != 7)
                        throw new FormatException("face= takes PITCH,YAW,ROLL,X,Y,Z,CONFIDENCE: " + word);
                    frame.faces.Add(numbers);
                    break;
                case "image":
                    var sizeAndColours = value.Split(':');
                    var size = sizeAndColours[0].Split('x');
                    var colours = sizeAndColours[1].Split(',');
                    frame.width = int.Parse(size[0]);
                    frame.height = int.Parse(size[1]);
                    if (colours.Length != 1 && colours.Length != frame.width * frame.height)
                        throw new FormatException("image= takes one colour or one a pixel: " + word);
                    frame.pixels = new byte[frame.width * frame.height * 4];
                    for (int i = 0; i < frame.width * frame.height; i++)
                    {
                        uint rgba = uint.Parse(colours[colours.Length == 1 ? 0 : i], NumberStyles.HexNumber);
                        frame.pixels[i * 4] = (byte)(rgba >> 8);
                        frame.pixels[i * 4 + 1] = (byte)(rgba >> 16);
                        frame.pixels[i * 4 + 2] = (byte)(rgba >> 24);
                        frame.pixels[i * 4 + 3] = (byte)rgba;
                    }
                    break;
                case "seg":
                    frame.segAlert = (PXCM3DSeg.AlertEvent)Enum.Parse(typeof(PXCM3DSeg.AlertEvent), value);
                    break;
                case "facealert":
                    frame.faceAlert = (PXCMFaceData.AlertData.AlertType)Enum.Parse(typeof(PXCMFaceData.AlertData.AlertType), value);
                    break;
                default:
                    throw new FormatException("unknown word in the playback: " + word);
            }
        }
        return frame;
    }
}

public class PXCMSenseManager : PXCMBase
{
    public delegate pxcmStatus OnModuleProcessedFrameDelegate(int mid, PXCMBase module, PXCMCapture.Sample sample);

    public class Handler
    {
        public OnModuleProcessedFrameDelegate onModuleProcessedFrame;
    }

    private const int faceModuleId = 1, segmentationModuleId = 2;

    public PXCMSession session = new PXCMSession();
    public PXCMCaptureManager captureManager = new PXCMCaptureManager();

    private PXCMFaceModule face;
    private PXCM3DSeg segmentation;
    private Handler handler;
    private List<PlaybackFrame> frames;
    private Thread stream;
    private volatile bool stopping;

    private PXCMSenseManager()
    {
        session.frameLock = frameLock;
    }

    public static PXCMSenseManager CreateInstance()
    {
        return new PXCMSenseManager();
    }

    public pxcmStatus EnableFace()
    {
        if (face == null)
            face = new PXCMFaceModule { frameLock = frameLock };
        return pxcmStatus.PXCM_STATUS_NO_ERROR;
    }

    public pxcmStatus Enable3DSeg()
    {
        if (segmentation == null)
            segmentation = new PXCM3DSeg { frameLock = frameLock };
        return pxcmStatus.PXCM_STATUS_NO_ERROR;
    }

    public PXCMFaceModule QueryFace()
    {
        return face;
    }

    public PXCM3DSeg Query3DSeg()
    {
        return segmentation;
    }

    public pxcmStatus Init()
    {
        return Init(null);
    }

    /// <summary>
    /// Opens the camera: reads the playback, or fails when there is none.
    /// </summary>
    public pxcmStatus Init(Handler handler)
    {
        var path = Environment.GetEnvironmentVariable("REALSENSE_PLAYBACK");
        if (path == null || !File.Exists(path))
            return pxcmStatus.PXCM_STATUS_DEVICE_FAILED;
        frames = File.ReadLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#"))
            .Select(PlaybackFrame.Parse).ToList();
        this.handler = handler;
        captureManager.device = new PXCMCapture.Device();
        return pxcmStatus.PXCM_STATUS_NO_ERROR;
    }

    /// <summary>
    /// Streams the playback on a background thread, one line a frame at about 30 a second.
    /// </summary>
    public pxcmStatus StreamFrames(bool blocking)
    {
        if (frames == null)
            return pxcmStatus.PXCM_STATUS_DEVICE_FAILED;
        stopping = false;
        stream = new Thread(Stream) { IsBackground = true };
        stream.Start();
        if (blocking)
            stream.Join();
        return pxcmStatus.PXCM_STATUS_NO_ERROR;
    }

    private void Stream()
    {
        var sample = new PXCMCapture.Sample();
        foreach (var frame in frames)
        {
            if (stopping)
                return;
            lock (frameLock)
            {
                if (face != null && !face.disposed)
                {
                    face.frame = frame;
                    Call(() => handler?.onModuleProcessedFrame?.Invoke(faceModuleId, face, sample));
                    if (frame.faceAlert != null)
                        foreach (var alert in face.alertHandlers)
                            Call(() => alert(new PXCMFaceData.AlertData { label = frame.faceAlert.Value }));
                }
                if (segmentation != null && !segmentation.disposed)
                {
                    segmentation.frame = frame;
                    Call(() => handler?.onModuleProcessedFrame?.Invoke(segmentationModuleId, segmentation, sample));
                    if (frame.segAlert != null)
                        foreach (var alert in segmentation.alertHandlers)
                            Call(() => alert(new PXCM3DSeg.AlertData { label = frame.segAlert.Value }));
                }
                if (frame.say != null)
                    foreach (var recognizer in session.recognizers.Where(r => !r.disposed))
                        Call(() => recognizer.Hear(frame.say));
            }
            Thread.Sleep(33);
        }
    }

    /// <summary>
    /// An exception from a callback is written out, and the stream goes on.
    /// </summary>
    private static void Call(Action callback)
    {
        try
        {
            callback();
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
        }
    }

    public void Close()
    {
        stopping = true;
        if (stream != null && stream != Thread.CurrentThread)
            stream.Join();
        stream = null;
    }

    public override void Dispose()
    {
        Close();
        base.Dispose();
    }
}

public class PXCMFaceModule : PXCMBase
{
    internal PlaybackFrame frame;
    internal PXCMFaceConfiguration.PoseConfiguration pose = new PXCMFaceConfiguration.PoseConfiguration();
    internal List<PXCMFaceConfiguration.OnFiredAlertDelegate> alertHandlers = new List<PXCMFaceConfiguration.OnFiredAlertDelegate>();

    public PXCMFaceData CreateOutput()
    {
        return new PXCMFaceData { module = this };
    }

    public PXCMFaceConfiguration CreateActiveConfiguration()
    {
        var configuration = new PXCMFaceConfiguration { module = this };
        configuration.Update();
        return configuration;
    }
}

/// <summary>
/// A copy of the face module's settings: ApplyChanges hands it to the module, Update reads it back.
/// </summary>
public class PXCMFaceConfiguration : PXCMBase
{
    public enum SmoothingLevelType
    {
        SMOOTHING_MEDIUM
    }

    public class PoseConfiguration
    {
        public bool isEnabled;
        public int maxTrackedFaces = 1;
        public SmoothingLevelType smoothingLevel;

        internal PoseConfiguration Copy()
        {
            return (PoseConfiguration)MemberwiseClone();
        }
    }

    public delegate void OnFiredAlertDelegate(PXCMFaceData.AlertData alertData);

    public PoseConfiguration pose;
    internal PXCMFaceModule module;
    private List<OnFiredAlertDelegate> alertHandlers;

    public pxcmStatus SubscribeAlert(OnFiredAlertDelegate handler)
    {
        alertHandlers.Add(handler);
        return pxcmStatus.PXCM_STATUS_NO_ERROR;
    }

    public pxcmStatus ApplyChanges()
    {
        lock (module.frameLock)
        {
            module.pose = pose.Copy();
            module.alertHandlers = alertHandlers.ToList();
        }
        return pxcmStatus.PXCM_STATUS_NO_ERROR;
    }

    public pxcmStatus Update()
    {
        lock (module.frameLock)
        {
            pose = module.pose.Copy();
            alertHandlers = module.alertHandlers.ToList();
        }
        return pxcmStatus.PXCM_STATUS_NO_ERROR;
    }
}

public class PXCMFaceData : PXCMBase
{
    public class AlertData
    {
        public enum AlertType
        {
            ALERT_FACE_DETECTED,
            ALERT_FACE_LOST
        }

        public AlertType label;
    }

    public struct PoseEulerAngles
    {
        public float pitch, yaw, roll;
    }

    public struct HeadPosition
    {
        public PXCMPoint3DF32 headCenter;
    }

    /// <summary>
    /// A face= of the playback: pitch, yaw, roll, head centre x, y, z, confidence.
    /// </summary>
    public class PoseData
    {
        internal float[] values;
        internal bool isEnabled;

        public bool QueryPoseAngles(out PoseEulerAngles angles)
        {
            angles = new PoseEulerAngles { pitch = values[0], yaw = values[1], roll = values[2] };
            return isEnabled;
        }

        public bool QueryHeadPosition(out HeadPosition position)
        {
            position = new HeadPosition { headCenter = new PXCMPoint3DF32 { x = values[3], y = values[4], z = values[5] } };
            return isEnabled;
        }

        public int QueryConfidence()
        {
            return (int)values[6];
        }
    }

    public class Face
    {
        internal PoseData pose;

        public PoseData QueryPose()
        {
            return pose;
        }
    }

    internal PXCMFaceModule module;
    private Face[] faces = new Face[0];

    /// <summary>
    /// Takes the latest frame's faces, at most maxTrackedFaces of them.
    /// </summary>
    public pxcmStatus Update()
    {
        var frame = module.frame;
        var pose = module.pose;
        faces = frame == null ? new Face[0] : frame.faces.Take(pose.maxTrackedFaces)
            .Select(values => new Face { pose = new PoseData { values = values, isEnabled = pose.isEnabled } }).ToArray();
        return pxcmStatus.PXCM_STATUS_NO_ERROR;
    }

    public int QueryNumberOfDetectedFaces()
    {
        return faces.Length;
    }

    public Face QueryFaceByIndex(int index)
    {
        return index < faces.Length ? faces[index] : null;
    }
}

public class PXCM3DSeg : PXCMBase
{
    public enum AlertEvent
    {
        ALERT_USER_IN_RANGE,
        ALERT_USER_TOO_CLOSE,
        ALERT_USER_TOO_FAR
    }

    public class AlertData
    {
        public AlertEvent label;
    }

    public delegate void OnAlertDelegate(AlertData data);

    internal PlaybackFrame frame;
    internal readonly List<OnAlertDelegate> alertHandlers = new List<OnAlertDelegate>();

    public pxcmStatus Subscribe(OnAlertDelegate handler)
    {
        lock (frameLock)
            alertHandlers.Add(handler);
        return pxcmStatus.PXCM_STATUS_NO_ERROR;
    }

    /// <summary>
    /// The latest frame's segmented image, or null when it has none.
    /// </summary>
    public PXCMImage AcquireSegmentedImage()
    {
        var current = frame;
        if (current == null || current.pixels == null)
            return null;
        return new PXCMImage { info = new PXCMImage.ImageInfo { width = current.width, height = current.height }, pixels = current.pixels };
    }
}

public class PXCMImage : PXCMBase
{
    public enum Access
    {
        ACCESS_READ
    }

    public enum PixelFormat
    {
        PIXEL_FORMAT_RGB32
    }

    public struct ImageInfo
    {
        public int width, height;
    }

    public struct ImageData
    {
        public IntPtr[] planes;
        public int[] pitches;
        internal GCHandle handle;
    }

    public ImageInfo info;
    internal byte[] pixels;

    /// <summary>
    /// Pins the pixels, in the camera's RGB32 layout, until ReleaseAccess.
    /// </summary>
    public pxcmStatus AcquireAccess(Access access, PixelFormat format, out ImageData data)
    {
        // This stub ignores access and format and pins the stored bytes as they are, whereas the
        // SDK converts the image to the requested pixel format.
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        data = new ImageData { handle = handle, planes = new[] { handle.AddrOfPinnedObject() }, pitches = new[] { info.width * 4 } };
        return pxcmStatus.PXCM_STATUS_NO_ERROR;
    }

    public pxcmStatus ReleaseAccess(ImageData data)
    {
        data.handle.Free();
        return pxcmStatus.PXCM_STATUS_NO_ERROR;
    }
}

public class PXCMSpeechRecognition : PXCMBase
{
    public struct NBest
    {
        public int label;
        public string sentence;
        public int confidence;
    }

    public class RecognitionData
    {
        public NBest[] scores;
    }

    public delegate void OnRecognitionDelegate(RecognitionData data);

    public class Handler
    {
        public OnRecognitionDelegate onRecognition;
    }

    private readonly Dictionary<int, (string[] commands, int[] labels)> grammars = new Dictionary<int, (string[], int[])>();
    private (string[] commands, int[] labels) grammar;
    private Handler handler;

    /// <summary>
    /// A grammar of the given commands; where labels is null, a command's label is its index.
    /// </summary>
    public pxcmStatus BuildGrammarFromStringList(int grammarId, string[] commands, int[] labels)
    {
        if (commands == null || commands.Length == 0)
            return pxcmStatus.PXCM_STATUS_PARAM_UNSUPPORTED;
        grammars[grammarId] = ((string[])commands.Clone(), labels ?? Enumerable.Range(0, commands.Length).ToArray());
        return pxcmStatus.PXCM_STATUS_NO_ERROR;
    }

    public pxcmStatus SetGrammar(int grammarId)
    {
        if (!grammars.TryGetValue(grammarId, out grammar))
            return pxcmStatus.PXCM_STATUS_ITEM_UNAVAILABLE;
        return pxcmStatus.PXCM_STATUS_NO_ERROR;
    }

    public pxcmStatus StartRec(PXCMAudioSource source, Handler handler)
    {
        // This stub ignores the audio source and hears only the say= text of the playback, whereas
        // the SDK recognizes audio from that source.
        this.handler = handler;
        return pxcmStatus.PXCM_STATUS_NO_ERROR;
    }

    /// <summary>
    /// What the user said: a command of the set grammar, ignoring case, is recognized.
    /// </summary>
    internal void Hear(string words)
    {
        if (handler == null || grammar.commands == null)
            return;
        int index = Array.FindIndex(grammar.commands, c => string.Equals(c.Trim(), words.Trim(), StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
            handler.onRecognition(new RecognitionData { scores = new[] { new NBest { label = grammar.labels[index], sentence = grammar.commands[index], confidence = 100 } } });
    }
}
