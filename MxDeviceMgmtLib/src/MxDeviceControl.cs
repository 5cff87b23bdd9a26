using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace MxDeviceMgmtLib
{
    /// <summary>
    /// GPIO pins of the module sockets: SIO GPIO, or TCA9535 expanders behind CP2112 USB bridges.
    /// </summary>
    public static class MxDeviceControl
    {
        public interface SIO_GPIO_CONFIG
        {
            int address { get; set; }
            int bit { get; set; }
            int active { get; set; }
        }

        public interface CP2112_TCA9535_GPIO_CONFIG
        {
            int cp2112Index { get; set; }
            int address { get; set; }
            int port { get; set; }
            int bit { get; set; }
            int RW { get; set; }
            int active { get; set; }
        }

        [DllImport("mxlibi2c.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetCP2112Tca9535Registry(int deviceIndex, int address, int port, int bit, int value);
        [DllImport("mxlibi2c.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetCP2112Tca9535Registry(int deviceIndex, int address, int port, int bit, int IOType);
        private static readonly string mutexName = @"Global\MxLibI2cMutex";

        /// <summary>
        /// Writes one expander bit under the I2C mutex shared with the other tools.
        /// </summary>
        public static int SetCp2112Tca9535GpioStatus(CP2112_TCA9535_GPIO_CONFIG gpio, int value)
        {
            using (Mutex mutex = new Mutex(false, mutexName))
            {
                try
                {
                    mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    // A holder that died with the mutex leaves it owned by this thread.
                }
                try
                {
                    return SetCP2112Tca9535Registry(gpio.cp2112Index, gpio.address, gpio.port, gpio.bit, value);
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Reads one expander bit (RW selects the input or the output register).
        /// </summary>
        public static int GetCp2112Tca9535GpioStatus(CP2112_TCA9535_GPIO_CONFIG gpio)
        {
            using (Mutex mutex = new Mutex(false, mutexName))
            {
                try
                {
                    mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    // A holder that died with the mutex leaves it owned by this thread.
                }
                try
                {
                    return GetCP2112Tca9535Registry(gpio.cp2112Index, gpio.address, gpio.port, gpio.bit, gpio.RW);
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}
