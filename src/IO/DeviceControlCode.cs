namespace RecoverySD.IO
{
    public struct DeviceControlCode
    {
        int m_code;

        public DeviceControlCode(DeviceType type, int Function, DeviceMethod method, DeviceAccess access)
        {
            this.m_code = ((int)type << 16) | ((int)access << 14) | (Function << 2) | ((int)method);
        }

        internal int Code { get { return m_code; } }
    }
}
