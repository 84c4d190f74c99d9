/*
 * Runs the RealSense SDK session for a Unity scene and feeds its results to other components.
 * OnEnable builds a sense manager from the init flags, with an optional speech grammar, 3D
 * segmentation and face pose. It then initializes the manager with a frame handler and starts
 * streaming; OnDisable undoes all of this. Frame callbacks copy face pose into public fields,
 * forward it to RealSenseControls and push segmented images into an ImageTransfer. Update later
 * pulls the buffered image into a texture for RealSenseVideo. SetOptions restarts the pipeline
 * only when the requested features differ from those last initialized.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>
/// Joins Intel RealSense 3D SDK and Unity.
/// Please, first read the RealSense SDK documentation and camera modes. There are some usefull information about streaming.
/// For using this script please add this one and a RealSenseControls component to your scene.
/// Don't forget to install Intel RealSense SDK on your PC for testing solutions.
/// </summary>
public class RealSenseInput : MonoBehaviour
{
    /// <summary>
    /// Singleton instance
    /// </summary>
    public static RealSenseInput instance;

    public RealSenseVideo segmentationVideo;
    public RealSenseFaceAlerts faceAlerts;

    private CameraController3 cameraController;
    private RealSenseControls realsenseControls;
    private bool enableHeadTrack;
    private bool enableStream;
    public bool enableBlobSegmentation;

    private bool initFace;
    private bool initSegmentation;
    private bool initBlob;

    public Texture2D segmentationImageTexture;
    public Texture2D colorTexture;
    public Vector3 headEuler;
    public Vector3 headPos = new Vector3(0, 0, 800);
    public Vector3 worldHeadPos = new Vector3(0, 0, 0.5f);

    public PXCMSenseManager SenseManager;
    private PXCMFaceData FaceDataOutput;
    private PXCM3DSeg SegmentationModule;
    private PXCMFaceModule FaceModule;

    private PXCMSpeechRecognition SpeechRecogition;
    public int lastRecognizedCommand=-1;
    public string[] voicecommands;

    private PXCMPoint3DF32[] depthPos = new PXCMPoint3DF32[1];
    private PXCMPoint3DF32[] cameraPos = new PXCMPoint3DF32[1];

    private PXCMProjection projection;

    /// <summary>
    /// Returns if the system is working correctly or not.
    /// </summary>
    public bool isWorking
    {
        get
        {
            // Every failing step in OnEnable calls OnDisable, which nulls SenseManager, so a
            // non-null manager means the last OnEnable got through all its checked steps.
            return SenseManager != null;
        }
    }

    /// <summary>
    /// Switch the segmented stream method used(CPU, GPU, Blob, None)
    /// </summary>
    /// <param name="enable">Blob Segmentation</param>
    public void EnableBlobSegmentation(bool enable)
    {
        // Keeps the current head track and stream flags and changes only the blob flag.
        SetOptions(enableHeadTrack, enableStream, enable);
    }

    /// <summary>
    /// Enable or disable head track and self stream together(without blob segmentation option).
    /// </summary>
    /// <param name="headTrack">Head track</param>
    /// <param name="selfStream">Self stream</param>
    public void SetOptions(bool headTrack, bool selfStream)
    {
        // Passing false here means this overload always turns blob segmentation off.
        SetOptions(headTrack, selfStream, false);
    }

    /// <summary>
    /// The enable flags are what the per-frame code reads, while the init flags record what
    /// OnEnable actually built; a restart happens only when they disagree.
    /// </summary>
    private void SetOptions(bool headTrack, bool selfStream, bool blobSegmentation)
    {
        enableHeadTrack = headTrack;
        enableStream = selfStream;
        enableBlobSegmentation = blobSegmentation;

        if (
            headTrack != initFace ||
            selfStream != initSegmentation ||
            blobSegmentation != initBlob)
        {
            // OnDisable has to run while the old init flags still describe the live modules, and
            // OnEnable reads the new ones. Example: from all false, SetOptions(true, false) makes
            // initFace differ, so the pipeline is rebuilt with face tracking only.
            OnDisable();
            initFace = headTrack;
            initSegmentation = selfStream;
            initBlob = blobSegmentation;
            OnEnable();
        }
        if (segmentationVideo != null)
            segmentationVideo.gameObject.SetActive(enableStream && !blobSegmentation);
    }

    /// <summary>
    /// Asks the session for the module's implementation descriptor and returns only its version.
    /// </summary>
    private PXCMSession.ImplVersion GetVersion(PXCMSession session, PXCMBase module)
    {
        PXCMSession.ImplDesc desc;
        session.QueryModuleDesc(module, out desc);
        return desc.version;
    }

    /// <summary>
    /// Check if any camera available compatible with the SDK.
    /// </summary>
    public bool cameraAvailable
    {
        get
        {
            // With no running manager, probes by creating a temporary one and trying face, 3D
            // segmentation and Init in that order, stopping at the first failure. The probe is
            // disposed either way so it does not hold the camera. A running manager counts as
            // available without probing.
            if (SenseManager == null)
            {
                SenseManager = PXCMSenseManager.CreateInstance();
                if (SenseManager == null)
                    return false;
                bool status = false;
                if (SenseManager.EnableFace() == pxcmStatus.PXCM_STATUS_NO_ERROR &&
                    SenseManager.Enable3DSeg() == pxcmStatus.PXCM_STATUS_NO_ERROR &&
                    SenseManager.Init() == pxcmStatus.PXCM_STATUS_NO_ERROR)
                    status = true;
                SenseManager.Dispose();
                SenseManager = null;
                return status;
            }
            else
                return true;
        }
    }

    void OnEnable()
    {
        paused = false;
        // The transfers are rebuilt on every enable because OnDisable destroys them, and a
        // destroyed transfer ignores all pushes and reads.
        segmentationTransfer = new ImageTransfer();
        blobTransfer = new ImageTransfer();

        instance = this;
        cameraController = FindObjectOfType<CameraController3>();
        realsenseControls = FindObjectOfType<RealSenseControls>();

        // All init flags start false, so enabling the component creates no SDK objects until
        // SetOptions requests a feature.
        if (!initSegmentation && !initFace && !initBlob)
            return;

        SenseManager = PXCMSenseManager.CreateInstance();
        if (SenseManager == null)
            return;


        // The grammar has to exist before Init. Each result is only logged, so a speech failure
        // does not abort the setup.
        if ((voicecommands!=null)&&(voicecommands.Length > 0))
        {
            Debug.Log(SenseManager.session.CreateImpl<PXCMSpeechRecognition>(out SpeechRecogition));
            Debug.Log(SpeechRecogition.BuildGrammarFromStringList(1, voicecommands, null));
            Debug.Log(SpeechRecogition.SetGrammar(1));
        }

        // Both the self stream and blob modes need the 3D segmentation module.
        if (initSegmentation || initBlob)
        {
            bool status = false;
            if (SenseManager.Enable3DSeg() == pxcmStatus.PXCM_STATUS_NO_ERROR)
            {
                SegmentationModule = SenseManager.Query3DSeg();
                if (SegmentationModule != null)
                {
                    SegmentationModule.Subscribe(SegmentationAlert);
                    status = true;
                }
            }
            if (!status)
            {
                // OnDisable disposes whatever was created so far and nulls SenseManager, which
                // leaves isWorking false.
                OnDisable();
                return;
            }
        }

        if (initFace)
        {
            bool status = false;
            if (SenseManager.EnableFace() == pxcmStatus.PXCM_STATUS_NO_ERROR)
            {
                FaceModule = SenseManager.QueryFace();
                if (FaceModule != null)
                {
                    FaceDataOutput = FaceModule.CreateOutput();
                    if (FaceDataOutput != null)
                    {
                        PXCMFaceConfiguration cfg = FaceModule.CreateActiveConfiguration();
                        if (cfg != null)
                        {
                            // Pose tracking is limited to one face, which matches ProcessFace
                            // reading only index 0. The && chain stops at the first failing call.
                            cfg.pose.isEnabled = true;
                            cfg.pose.maxTrackedFaces = 1;
                            cfg.pose.smoothingLevel = PXCMFaceConfiguration.SmoothingLevelType.SMOOTHING_MEDIUM;
                            status =
                                cfg.SubscribeAlert(FaceAlert) == pxcmStatus.PXCM_STATUS_NO_ERROR &&
                                cfg.ApplyChanges() == pxcmStatus.PXCM_STATUS_NO_ERROR &&
                                cfg.Update() == pxcmStatus.PXCM_STATUS_NO_ERROR;
                            // The configuration is disposed whether or not the changes were
                            // applied.
                            cfg.Dispose();
                        }
                    }
                }
            }
            if (!status)
            {
                OnDisable();
                return;
            }
        }


        PXCMSenseManager.Handler handler = new PXCMSenseManager.Handler();
        // Each module's processed frame arrives through this callback, which does the face and
        // segmentation work.
        handler.onModuleProcessedFrame = OnModuleProcessedFrame;
        pxcmStatus result = SenseManager.Init(handler);

        if (result != pxcmStatus.PXCM_STATUS_NO_ERROR)
        {
            OnDisable();
            return;
        }
        // ScreenToWorld depends on this projection, so a missing one aborts the setup.
        projection = SenseManager.captureManager.device.CreateProjection();
        if (projection == null)
        {
            OnDisable();
            return;
        }

        // Passing false makes streaming run without blocking this call; frames then arrive only
        // through the handler.
        if (SenseManager.StreamFrames(false) != pxcmStatus.PXCM_STATUS_NO_ERROR)
        {
            OnDisable();
            return;
        }

        // Recognition starts last, only after streaming succeeded.
        if ((voicecommands != null) && (voicecommands.Length > 0))
        {
            PXCMSpeechRecognition.Handler sh = new PXCMSpeechRecognition.Handler();
            sh.onRecognition = OnRecognition;
            Debug.Log(SpeechRecogition.StartRec(null, sh));
        }
    }

    void OnRecognition(PXCMSpeechRecognition.RecognitionData data)
    {
        // Only the top-scoring result is kept. Nothing in this class resets lastRecognizedCommand,
        // so it holds the latest label until another recognition.
        lastRecognizedCommand = data.scores[0].label;
        Debug.Log(data.scores[0].confidence + " " + data.scores[0].sentence + " " + data.scores[0].label);
    }

    /// <summary>
    /// Called from SetOptions, from every failure path in OnEnable and by Unity. Each member is
    /// null-checked and nulled after disposal, so repeated calls do nothing extra.
    /// </summary>
    public void OnDisable()
    {
        // The stream stops first, so no SDK-thread callback reaches the outputs disposed below.
        if (SenseManager != null)
            SenseManager.Close();
        if (SpeechRecogition != null)
        {
            SpeechRecogition.Dispose();
            SpeechRecogition = null;
        }
        if (projection != null)
        {
            projection.Dispose();
            projection = null;
        }
        if (FaceModule != null)
        {
            FaceModule.Dispose();
            FaceModule = null;
        }
        if (FaceDataOutput != null)
        {
            FaceDataOutput.Dispose();
            FaceDataOutput = null;
        }
        if (SegmentationModule != null)
        {
            SegmentationModule.Dispose();
            SegmentationModule = null;
        }
        // The manager is disposed only after the modules and projection it produced have been
        // disposed.
        if (SenseManager != null)
        {
            SenseManager.Dispose();
            SenseManager = null;
        }
        // The transfers are destroyed after streaming stops. Destroy also waits on their locks if
        // a push or read is still in progress.
        if (segmentationTransfer != null)
        {
            segmentationTransfer.Destroy();
            segmentationTransfer = null;
        }
        if (blobTransfer != null)
        {
            blobTransfer.Destroy();
            blobTransfer = null;
        }
    }

    /// <summary>
    /// Forwards only the alert label; without a faceAlerts target, alerts are dropped.
    /// </summary>
    private void FaceAlert(PXCMFaceData.AlertData alertData)
    {
        if (faceAlerts != null)
            faceAlerts.ProcessAlert(alertData.label);
    }

    private void SegmentationAlert(PXCM3DSeg.AlertData data)
    {
        if (segmentationVideo != null)
            segmentationVideo.ProcessAlert(data.label);
    }


    private bool blobAvailable = false;
    private bool videoFrameAvailable = false;
    private int frameWidth;
    private int frameHeight;

    /// <summary>
    /// Hands images from the frame callback to Update through two pinned buffers. Free buffers wait
    /// in writeQueue and filled ones in readQueue. writeSyncHandle serializes pushes and
    /// readSyncHandle serializes reads. syncHandle guards only the brief queue operations, so pixel
    /// copies and texture uploads happen outside it.
    /// </summary>
    private class ImageTransfer
    {
        private object syncHandle = new object();
        private object writeSyncHandle = new object();
        private object readSyncHandle = new object();
        private bool initialized = false;
        private bool destroyed = false;
        private struct Buffer
        {
            public GCHandle handle;
            public byte[] array;
        };
        private Queue<Buffer> writeQueue = new Queue<Buffer>();
        private Queue<Buffer> readQueue = new Queue<Buffer>();

        public int width = 0;
        public int height = 0;

        public void PushImage(PXCMImage image)
        {
            lock (writeSyncHandle)
            {
                if (destroyed)
                    return;
                if (image == null)
                    return;
                Buffer buffer;
                lock (syncHandle)
                {
                    // The first image fixes the size for the transfer's whole life. At 4 bytes per
                    // pixel, a 640x480 image gives 1,228,800 bytes per buffer. Any later size
                    // change throws.
                    if (!initialized)
                    {
                        initialized = true;
                        width = image.info.width;
                        height = image.info.height;
                        var array1 = new byte[width * height * 4];
                        var array2 = new byte[width * height * 4];
                        writeQueue.Enqueue(new Buffer()
                        {
                            array = array1,
                            handle = GCHandle.Alloc(array1, GCHandleType.Pinned)  // avoid memory swapping
                        });
                        writeQueue.Enqueue(new Buffer()
                        {
                            array = array2,
                            handle = GCHandle.Alloc(array2, GCHandleType.Pinned)  // avoid memory swapping
                        });
                    }
                    else
                    {
                        if (width != image.info.width || height != image.info.height)
                            throw new InvalidOperationException();
                    }
                    // Both buffers are still waiting in readQueue for Update, so this frame is
                    // dropped.
                    if (writeQueue.Count == 0)
                        return;  // overflow
                    buffer = writeQueue.Dequeue();
                }

                // Convert from ARGB to ABGR
                PXCMImage.ImageData idata;
                pxcmStatus status = image.AcquireAccess(PXCMImage.Access.ACCESS_READ, PXCMImage.PixelFormat.PIXEL_FORMAT_RGB32, out idata);
                // Non-negative statuses count as success, so warnings still proceed. On failure
                // the dequeued buffer goes back to writeQueue.
                if (status >= pxcmStatus.PXCM_STATUS_NO_ERROR)
                {
                    // The destination pitch is width*4, so rows are packed with no padding. That
                    // is the layout LoadRawTextureData expects for an RGBA32 texture of width x
                    // height.
                    PXCMImage_ImageData_EndianSwapC(idata.planes[0], idata.pitches[0], buffer.handle.AddrOfPinnedObject(), width * 4, width, height);
                    image.ReleaseAccess(idata);

                    lock (syncHandle)
                    {
                        readQueue.Enqueue(buffer);
                    }
                }
                else
                {
                    lock (syncHandle)
                    {
                        writeQueue.Enqueue(buffer);
                    }
                }
            }
        }

        /// <summary>
        /// The texture is passed by ref so that the first successful call can create it at the
        /// stream's size and store it in the caller's field. An existing texture of another size
        /// throws.
        /// </summary>
        public void ReadTexture(ref Texture2D texture)
        {
            lock (readSyncHandle)
            {
                if (destroyed || !initialized)
                    return;
                if (texture == null)
                {
                    texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
                }
                else
                {
                    if (width != texture.width || height != texture.height)
                        throw new InvalidOperationException();
                }

                Buffer buffer;
                lock (syncHandle)
                {
                    // readQueue is first-in first-out, so when both buffers are filled the older
                    // frame is shown first.
                    if (readQueue.Count == 0)
                        return; // no frame available
                    buffer = readQueue.Dequeue();
                }

                texture.LoadRawTextureData(buffer.array);
                texture.Apply();

                lock (syncHandle)
                {
                    // Handing the buffer back lets PushImage fill it again; until then it cannot
                    // take new frames.
                    writeQueue.Enqueue(buffer);
                }
            }
        }

        /// <summary>
        /// Takes the read lock and then the write lock, so it waits for any read or push in
        /// progress. PushImage and ReadTexture each take only one of these plus syncHandle, so the
        /// locks are never taken in opposite orders. Setting destroyed makes every later push and
        /// read return at once.
        /// </summary>
        public void Destroy()
        {
            lock (readSyncHandle)
            {
                lock (writeSyncHandle)
                {
                    destroyed = true;
                    while (readQueue.Count != 0)
                    {
                        var buffer = readQueue.Dequeue();
                        buffer.handle.Free();
                    }
                    while (writeQueue.Count != 0)
                    {
                        var buffer = writeQueue.Dequeue();
                        buffer.handle.Free();
                    }
                }
            }
        }

        [DllImport("libpxccpp2c", EntryPoint = "PXCMImage_ImageData_EndianSwap")]
        private extern static void PXCMImage_ImageData_EndianSwapC(IntPtr src, int spitch, IntPtr dst, int dpitch, int width, int height);
    };

    private ImageTransfer segmentationTransfer;
    private ImageTransfer blobTransfer;
    private PXCMCapture.Sample sample;

    /// <summary>
    /// Face confidence related to how the system is tracking the face or not.
    /// </summary>
    public int faceConfidence;

    /// <summary>
    /// The SDK calls this once per module per frame, so the type checks pick the work. The
    /// segmented image is disposed right after PushImage, which has already copied its pixels.
    /// Returning no error keeps streaming going.
    /// </summary>
    private pxcmStatus OnModuleProcessedFrame(int mid, PXCMBase module, PXCMCapture.Sample sample)
    {
        this.sample = sample;
        var face = module as PXCMFaceModule;
        if (face != null)
        {
            FaceDataOutput.Update();
            ProcessFace();
        }
        var seg = module as PXCM3DSeg;
        if (seg != null)
        {
            PXCMImage image = seg.AcquireSegmentedImage();
            if (image != null)
            {
                segmentationTransfer.PushImage(image);
                image.Dispose();
            }
        }
        return pxcmStatus.PXCM_STATUS_NO_ERROR;
    }

    private bool paused;

    /// <summary>
    /// Only segmentation is pulled here; face data is handled inside the frame callback.
    /// </summary>
    void Update()
    {
        if (SenseManager == null || paused)
            return;
        if (initSegmentation || initBlob)
            ProcessSegmentation();
    }

    void FixedUpdate()
    {

    }

    /// <summary>
    /// At most the first detected face is read. headEuler and headPos are overwritten even when
    /// their queries fail, but worldHeadPos is updated and RealSenseControls notified only on
    /// success, and only with a confidence above zero.
    /// </summary>
    private void ProcessFace()
    {
        if (SenseManager == null)
            return;
        if (FaceDataOutput != null)
        {
            int nFaces = FaceDataOutput.QueryNumberOfDetectedFaces();
            for (int i = 0; i < nFaces && i < 1; i++)
            {

                PXCMFaceData.Face face = FaceDataOutput.QueryFaceByIndex(i);
                PXCMFaceData.PoseData pose = face.QueryPose();
                PXCMFaceData.PoseEulerAngles poseData;
                bool headRotation = pose.QueryPoseAngles(out poseData);
                PXCMFaceData.HeadPosition headdata;
                bool headPosition = pose.QueryHeadPosition(out headdata);

                headEuler = new Vector3(poseData.pitch, poseData.yaw, poseData.roll);
                headPos = new Vector3(headdata.headCenter.x, headdata.headCenter.y, headdata.headCenter.z);
                if (headPosition)
                {
                    worldHeadPos = headPos;
                }

                faceConfidence = pose.QueryConfidence();
                if (headRotation && realsenseControls != null && faceConfidence > 0)
                    realsenseControls.OnHeadRotation(headEuler);
                if (headPosition && realsenseControls != null && faceConfidence > 0)
                    realsenseControls.OnHeadPosition(headPos);
            }
        }
    }

    /// <summary>
    /// The single-element arrays are reused on each call. The input holds pixel x, y and depth z,
    /// and it is mapped to camera space through the projection, which must exist.
    /// </summary>
    private Vector3 ScreenToWorld(Vector3 screen)
    {
        depthPos[0] = screen;
        projection.ProjectDepthToCamera(depthPos, cameraPos);
        return new Vector3(cameraPos[0].x, cameraPos[0].y, cameraPos[0].z);
    }

    /// <summary>
    /// The texture is read in blob mode too, which keeps buffers cycling, but it is only shown for
    /// the self stream without blob.
    /// </summary>
    private void ProcessSegmentation()
    {
        if (paused || SenseManager == null || SegmentationModule == null || (!initSegmentation && !initBlob))
            return;
        segmentationTransfer.ReadTexture(ref segmentationImageTexture);
        // 3D Seg
        if (enableStream && !enableBlobSegmentation && segmentationVideo != null)
            segmentationVideo.SetTexture(segmentationImageTexture);
    }

    internal void Pause()
    {
        // Pause stops only Update's reads. Callbacks keep pushing, so once both buffers are
        // filled, new frames are dropped until Resume.
        paused = true;
    }

    internal void Resume()
    {
        paused = false;
    }
}
