// Stand-in for the Thermo Foundation Acquisition Service's client API (ThermoFisher.Foundation.*): the values that
// the module names. The real API is the maker's and is not to be had here.
namespace ThermoFisher.Foundation.Acquisition
{
    /// <summary>
    /// The state of the acquisition run.
    /// </summary>
    public enum RunState
    {
        Unknown,
        Idle,
        NotRunning,
        NotConnected,
        LoadingDevices,
        Starting,
        CheckingDevices,
        ReadyToSendBarcode,
        Bracketing,
        WaitingForBarcode,
        BarcodeRead,
        DownloadingMethod,
        UpdatedPreloadStarted,
        Preparing,
        DevicesGettingReady,
        AcqPreProgramRunning,
        DevicesAcqPreProgRunning,
        AllDevicesReady,
        ContactClosureDevicesStarted,
        ControlDeviceStarted,
        Acquiring,
        RunInProgress,
        Finishing,
        EndingUp,
        AcqPostProgramRunning,
        DevicesPostAcqProgRunning,
        ContactClosureDevicesFinished,
        Suspended,
        Stopping,
        Completed,
        Aborted,
    }

    /// <summary>
    /// The events of an acquisition run.
    /// </summary>
    public enum RunEvent
    {
        SequenceStart,
        SampleStart,
        AcquireStart,
        SampleComplete,
        SequenceComplete,
        ComponentError,
        AutoError,
        UserError,
        UnexpectedError,
        SampleLocationError,
        MethodLocationError,
        MethodBlockSelectionError,
        MethodParameterFileNameNotFoundError,
        ContactClosureError,
        ConcurrentInjectionsError,
        CombinedMethodError,
    }

    /// <summary>
    /// The status of a sample in the queue.
    /// </summary>
    public enum SampleStatus
    {
        Waiting,
        Processing,
        Running,
        Completed,
        Errored,
    }

    /// <summary>
    /// The status of a device.
    /// </summary>
    public enum DeviceStatus
    {
        StandBy,
        Off,
        Initializing,
        Downloading,
        Running,
        PostRun,
        Error,
        Busy,
        ReadyToDownload,
        PreparingForRun,
        ReadyForRun,
        WaitingForContactClosure,
        NotConnected,
        ServerFailed,
        LampWarmup,
        NotReady,
        DirectControl,
    }

    /// <summary>
    /// The operating mode of a device.
    /// </summary>
    public enum DeviceOperatingMode
    {
        Online,
        Offline,
        Simulate,
        SampleAcquisition,
        SampleCalibration,
        SampleCalibrationMix,
    }

    /// <summary>
    /// The state of the acquisition service.
    /// </summary>
    public enum ServiceStateEvent
    {
        Running,
        Pause,
        Abort,
        Shutdown,
    }
}

namespace ThermoFisher.Foundation.Configuration
{
    /// <summary>
    /// The kind of a configured device.
    /// </summary>
    public enum DeviceType
    {
        Autosampler,
        Pump,
        MassSpectrometer,
    }
}
