// Stand-in for the IO.MotionCommLib protocol library's enums (outside library, not available):
// the two ASCII letters of each command, the error codes of abort messages and the channel data types.
namespace IO.MotionCommLib.Enum
{
    public enum Command : short
    {
        CMD_SETUP = 'S' << 8 | 'U',
        CMD_START_STREAM = 'S' << 8 | 'S',
        CMD_STOP_STREAM = 'S' << 8 | 'P',
        CMD_ABORT_MESSAGE = 'A' << 8 | 'B',
        CMD_HEARTBEAT = 'H' << 8 | 'B'
    }

    public enum ErrorCode : short
    {
        CMD_TRACKING_LOST = 1,
        CMD_TRACKING_FOUND = 2,
        STREAM_STARTED = 3,
        STREAM_NOT_STARTED = 4
    }

    public enum MotionChannelDataType
    {
        float32
    }
}
