using System;

namespace AGPSII
{
    /// <summary>
    /// Result of AGPSII.Connect.
    /// </summary>
    public enum ConnectStatus
    {
        CS_UNKNOWN,
        CS_OK,
        CS_MAIN_NO_RESPONSE,
        CS_BOOTLOADER_NO_RESPONSE,
        CS_BOOTLOADER_BAD_HEADER,
        CS_BOOTLOADER_PASSWORD_FAIL,
        CS_BOOTLOADER_NO_PROMPT,
        CS_ERROR_UNKNOWN,
    }

    /// <summary>
    /// The first UInt16 of a log file's header.
    /// </summary>
    public enum LogFileType
    {
        LOG_TYPE_PERMANENT,
        LOG_TYPE_HOURLY,
        LOG_TYPE_DAILY,
        LOG_TYPE_SENSOR,
    }

    public class COMPortSearchException : Exception
    {
        public COMPortSearchException(string message) : base(message)
        {
        }
    }
}
