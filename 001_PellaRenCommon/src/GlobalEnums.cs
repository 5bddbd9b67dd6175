/*
 * Declares the enumerations shared across the program: output, environment and axis types,
 * connection and port states, workflow states, dot sorting and shape modes, window identifiers and
 * engine or wheel locations. None of them sets explicit values, so each member's underlying number
 * is its position starting at zero, and reordering members changes those numbers.
 */
using System;

namespace PellaRen.Common
{
    public enum OutputType
    {
        Analog,
        Digital,
    }

    public enum EnvironmentType
    {
        Car, 
        Bench,
        Hydraulic
    }

    public enum OverlayMode
    {
        Continuous,
        Pause
    }

    /// <summary>
    /// Time takes the value 0, so X through Rz run from 1 to 6.
    /// </summary>
    public enum AxisType
    {
        Time,
        X,
        Y,
        Z,
        Rx,
        Ry,
        Rz
    }

    public enum OffsetType
    {
        Neither,
        Cap,
        Rod
    }

    public enum IOManConnStatus
    {
        Disconnected,
        Connecting,
        Connected,
        Cancelling
    }

    public enum PortStatus
    {
        Disconnected,
        Connected,
        Started
    }

    public enum SingleDotSortMode
    {
        CenterTrackerAxis,
        DeltaAngleBisect,
    }

    public enum ShapeType
    {
        Circle,
        CircleFilled,
        Square,
        SquareFilled
    }

    public enum RoiValue
    {
        X,
        Y,
        Width,
        Height
    }

    public enum CalibrationCreation
    {
        FromFile,
        FromImages,
        New
    }

    public enum State
    {
        Capturing,
        CameraCalibration,
        ProbeCalibration,
        Referencing,
        Measuring
    }

    /// <summary>
    /// Default is the zero value, so an unset LocationValidationResult reads as Default rather than
    /// Valid.
    /// </summary>
    public enum LocationValidationResult
    {
        Default,
        Valid,
        MissingCamera,
        CameraNotConnected,
        CameraNotCalib,
        MissingTG
    }

    public enum AdvancedSettingsWindowEnum
    {
        Setup,
        Calibrate,
        Trackers,
        Engine,
        Wheel,
        Procedures,
        Input,
        Output,
        IO,
        Environment,
        Main,
        Cloud,
        Image,
    }

    public enum DefaultWindow
    {
        Session,
        Hardware, 
        Verify, 
        Identify, 
        Tracker, 
        Reference,
        Noise, 
        Measure, 
        Results, 
        Advanced
    }

    /// <summary>
    /// None is the zero value, so an unset location is None, and the Description attributes carry
    /// the display text for the other members.
    /// </summary>
    public enum LocationEnum
    {
        None,
        [System.ComponentModel.Description("Engine")] Engine,
        [System.ComponentModel.Description("Front Left Wheel")] FrontLeftWheel,
        [System.ComponentModel.Description("Front Right Wheel")] FrontRightWheel,
        [System.ComponentModel.Description("Rear Left Wheel")] RearLeftWheel,
        [System.ComponentModel.Description("Rear Right Wheel")] RearRightWheel,
    }

    /// <summary>
    /// The TypeConverter attribute makes conversions that go through TypeDescriptor, such as WPF
    /// bindings, use the named converter, with each member's Description as its text.
    /// </summary>
    [System.ComponentModel.TypeConverter(typeof(Extensions.EnumDescriptionTypeConverter))]
    public enum AlignmentPathway
    {
        [System.ComponentModel.Description("Linear")] Linear,
        [System.ComponentModel.Description("Circular")] Circular
    }
}
