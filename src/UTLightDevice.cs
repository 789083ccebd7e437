using System;

namespace DRAVALIN.Device
{
    /// <summary>
    /// A light controller: the brightness of each channel.
    /// </summary>
    public abstract class UTLightDevice : UTBaseDevice
    {
        /// <summary>
        /// Turn on or turn off power
        /// </summary>
        public abstract void PowerOn(bool bOn);

        /// <summary>
        /// Set specific light's value on specific channel
        /// </summary>
        public abstract void SetLight(int iID, int iChannel, int iValue);

        /// <summary>
        /// set specific light's value on specific channel at PLC
        /// </summary>
        public abstract void SetLut(int iIndex, int iID, int iChannel, int iValue);

        /// <summary>
        /// get specific light's value on specific channel at PLC
        /// </summary>
        public abstract void GetLut(int iIndex);
    }
}
