/*
 * Packs device type (bits 16 up), access (14–15), function (2–13) and method (0–1) into one I/O
 * control code integer.
 */
namespace RecoverySD.IO
{
    public struct DeviceControlCode
    {
        int m_code;

        public DeviceControlCode(DeviceType deviceType, int function, DeviceMethod deviceMethod, DeviceAccess deviceAccess)
        {
            this.m_code = ((int)deviceType << 16) | ((int)deviceAccess << 14) | (function << 2) | ((int)deviceMethod);
        }

        internal int Code { get { return m_code; } }
    }
}
