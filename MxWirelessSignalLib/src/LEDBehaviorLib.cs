/*
 * Maps a slot's wireless signal reading to a pattern on three LEDs and drives each LED by writing
 * one bit on a TCA9535 I/O expander behind a CP2112 bridge, through a native library.
 * DisplayLedTask turns the slot's WirelessInterfaceInfo into a SIGNAL_LEVEL with
 * GetSignalStrengthLevel and then picks a pattern: all lit, fewer lit as the level drops, one LED
 * blinking, or all off. Each LED carries its own active value, so "on" writes active and "off"
 * writes active ^ 1. Every bit write goes through SetGpioStatus, which serializes writes inside
 * the process with a shared lock and across processes with a named system mutex.
 */
using MxDeviceMgmtLib;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace MxWirelessSignalLib
{
    public class LEDBehaviorLib
    {
        private static Logger logger = new Logger();
        /// <summary>
        /// Guards every register write inside the process. SetGpioStatus and
        /// SetCp2112Tca9535GpioStatus both take it, and C# locks are reentrant for the thread that
        /// already holds them, so the nested lock does not block.
        /// </summary>
        private static object thisLock = new object();
        /// <summary>
        /// Native write of one bit: deviceIndex picks the CP2112, address the TCA9535 on its I2C
        /// bus, port and bit the pin, and value the level written. Callers in this class ignore the
        /// int result.
        /// </summary>
        [DllImport("mxlibi2c.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetCP2112Tca9535Registry(
            [MarshalAs(UnmanagedType.I4)] int deviceIndex,
            [MarshalAs(UnmanagedType.I4)] int address,
            [MarshalAs(UnmanagedType.I4)] int port,
            [MarshalAs(UnmanagedType.I4)] int bit,
            [MarshalAs(UnmanagedType.I4)] int value);
        [DllImport("mxlibi2c.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetCP2112Tca9535Registry(
            [MarshalAs(UnmanagedType.I4)] int deviceIndex,
            [MarshalAs(UnmanagedType.I4)] int address,
            [MarshalAs(UnmanagedType.I4)] int port,
            [MarshalAs(UnmanagedType.I4)] int bit,
            [MarshalAs(UnmanagedType.I4)] int IOType);
        /// <summary>
        /// The Global\ prefix makes the named mutex visible across all sessions on the machine, so
        /// every process that opens this name shares one lock on the bridge.
        /// </summary>
        private static readonly string mutexName = @"Global\MxLibI2cMutex";

        /// <summary>
        /// Sets a slot's LEDs once for its current signal, except at level None, where the call
        /// blocks and blinks until _token is cancelled. A caller that wants another pattern must
        /// cancel first. _token is passed by ref but only read.
        /// </summary>
        public static void DisplayLedTask(SlotWirelessInfo _slotWirelessInfo, ref CancellationTokenSource _token)
        {
            // A slot without a module stays at NoDevice, and its LEDs are switched off.
            var signalLevel = SIGNAL_LEVEL.NoDevice;

            if (_slotWirelessInfo.moduleExist)
            {
                signalLevel = GetSignalStrengthLevel(_slotWirelessInfo.wirelessInfo);
            }

            switch (signalLevel)
            {
                case SIGNAL_LEVEL.Excellent:
                    LedActionExcellent(_slotWirelessInfo.slotInfo);
                    break;
                case SIGNAL_LEVEL.Good:
                    LedActionGood(_slotWirelessInfo.slotInfo);
                    break;
                case SIGNAL_LEVEL.Fair:
                    LedActionFair(_slotWirelessInfo.slotInfo);
                    break;
                case SIGNAL_LEVEL.Poor:
                    LedActionPoor(_slotWirelessInfo.slotInfo);
                    break;
                case SIGNAL_LEVEL.None:
                    LedActionNone(_slotWirelessInfo.slotInfo, ref _token);
                    break;
                case SIGNAL_LEVEL.Disconnect:
                    SetLedStatusOffBySlot(_slotWirelessInfo.slotInfo);
                    break;
                case SIGNAL_LEVEL.NoDevice:
                    SetLedStatusOffBySlot(_slotWirelessInfo.slotInfo);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Lights all three LEDs by writing each one's own active level. Like every pattern here,
        /// it acts only when the slot's method is cp2112_tca9535. Any exception, such as fewer than
        /// three entries in cp2112Tca9535Led, is logged and stops the remaining writes.
        /// </summary>
        private static void LedActionExcellent(SLOT_ENTRY slot )
        {
            try
            {
                if (slot.method == "cp2112_tca9535")
                {
                    SetGpioStatus(slot.cp2112Tca9535Led[0], slot.cp2112Tca9535Led[0].active);
                    SetGpioStatus(slot.cp2112Tca9535Led[1], slot.cp2112Tca9535Led[1].active);
                    SetGpioStatus(slot.cp2112Tca9535Led[2], slot.cp2112Tca9535Led[2].active);
                }
            }
            catch (Exception ex)
            {
                logger.LogEvent($"[LED Action] Excellent - {slot.slotInterface} - Exception: {ex.ToString()}");
            }
        }

        /// <summary>
        /// Writes the same three active levels as Excellent, so Good and Excellent look alike on
        /// the LEDs.
        /// </summary>
        private static void LedActionGood(SLOT_ENTRY slot)
        {
            try
            {
                if (slot.method == "cp2112_tca9535")
                {
                    SetGpioStatus(slot.cp2112Tca9535Led[0], slot.cp2112Tca9535Led[0].active);
                    SetGpioStatus(slot.cp2112Tca9535Led[1], slot.cp2112Tca9535Led[1].active);
                    SetGpioStatus(slot.cp2112Tca9535Led[2], slot.cp2112Tca9535Led[2].active);
                }

            }
            catch (Exception ex)
            {
                logger.LogEvent($"[LED Action] Good - {slot.slotInterface} - Exception: {ex.ToString()}");
            }
        }

        /// <summary>
        /// Lights LEDs 0 and 1 and turns LED 2 off. XOR with 1 flips the active level, so active 0
        /// writes 1 and active 1 writes 0.
        /// </summary>
        private static void LedActionFair(SLOT_ENTRY slot)
        {
            try
            {
                if (slot.method == "cp2112_tca9535")
                {
                    SetGpioStatus(slot.cp2112Tca9535Led[0], slot.cp2112Tca9535Led[0].active);
                    SetGpioStatus(slot.cp2112Tca9535Led[1], slot.cp2112Tca9535Led[1].active);
                    SetGpioStatus(slot.cp2112Tca9535Led[2], (slot.cp2112Tca9535Led[2].active ^ 1));
                }

            }
            catch (Exception ex)
            {
                logger.LogEvent($"[LED Action] Fair - {slot.slotInterface} - Exception: {ex.ToString()}");
            }
        }

        /// <summary>
        /// Lights only LED 0 and turns LEDs 1 and 2 off.
        /// </summary>
        private static void LedActionPoor(SLOT_ENTRY slot)
        {
            try
            {
                if (slot.method == "cp2112_tca9535")
                {
                    SetGpioStatus(slot.cp2112Tca9535Led[0], slot.cp2112Tca9535Led[0].active);
                    SetGpioStatus(slot.cp2112Tca9535Led[1], (slot.cp2112Tca9535Led[1].active ^ 1));
                    SetGpioStatus(slot.cp2112Tca9535Led[2], (slot.cp2112Tca9535Led[2].active ^ 1));
                }

            }
            catch (Exception ex)
            {
                logger.LogEvent($"[LED Action] Poor - {slot.slotInterface} - Exception: {ex.ToString()}");
            }
        }

        /// <summary>
        /// First turns all three LEDs off, then blinks LED 0 with 500 ms on and 500 ms off until
        /// cancellation. Cancellation is checked only at the top of each cycle, so it can take up
        /// to about a second to take effect.
        /// </summary>
        private static void LedActionNone(SLOT_ENTRY slot, ref CancellationTokenSource _token)
        {
            int blinkTime = 500;
            try
            {
                if (slot.method == "cp2112_tca9535")
                {
                    SetGpioStatus(slot.cp2112Tca9535Led[0], (slot.cp2112Tca9535Led[0].active ^ 1));
                    SetGpioStatus(slot.cp2112Tca9535Led[1], (slot.cp2112Tca9535Led[1].active ^ 1));
                    SetGpioStatus(slot.cp2112Tca9535Led[2], (slot.cp2112Tca9535Led[2].active ^ 1));
                }

            }
            catch (Exception ex)
            {
                logger.LogEvent($"[LED Action] None - {slot.slotInterface} - Set LED off Exception: {ex.ToString()}");
            }

            while (_token.IsCancellationRequested == false)
            {
                // A failure inside a pass is logged, and the loop keeps running until cancelled.
                try
                {
                    if (slot.method == "cp2112_tca9535")
                    {
                        SetGpioStatus(slot.cp2112Tca9535Led[0], (slot.cp2112Tca9535Led[0].active));
                        System.Threading.Thread.Sleep(blinkTime);
                        SetGpioStatus(slot.cp2112Tca9535Led[0], (slot.cp2112Tca9535Led[0].active ^ 1));
                    }

                    // This sleep runs whatever the method is, so for a slot that is not
                    // cp2112_tca9535 the loop only waits in 500 ms steps until cancelled.
                    System.Threading.Thread.Sleep(blinkTime);
                }
                catch (Exception ex)
                {
                    logger.LogEvent($"[LED Action] None - {slot.slotInterface} - Exception: {ex.ToString()}");
                }
            }
        }

        /// <summary>
        /// Uses the integer before any '%' to pick a band: up to 37 gives None, 38-52 Poor, 53-69
        /// Fair, 70-84 Good, and 85 or more Excellent. For example, "64%" gives 64 and Fair, and a
        /// negative number gives None. The two state strings are compared exactly, so other casing
        /// or wording falls through to the signal bands.
        /// </summary>
        public static SIGNAL_LEVEL GetSignalStrengthLevel(WirelessInterfaceInfo _wirelessInfo)
        {
            SIGNAL_LEVEL result;

            if (_wirelessInfo.state  == "disconnected" || _wirelessInfo.state == "Not connected")
            {
                result = SIGNAL_LEVEL.Disconnect;
            }
            else
            {
                int signal = -1;
                // Any text after the first '%' is dropped before parsing. If the number does not
                // parse, as for an empty or missing signal, TryParse leaves signal at 0, which
                // lands in the blinking band.
                Int32.TryParse((_wirelessInfo.signal ?? string.Empty).Split('%')[0], out signal);

                if (signal <= 37)
                {
                    //LedBlink
                    result = SIGNAL_LEVEL.None;
                }
                else if (signal >= 38 && signal <= 52)
                {
                    result = SIGNAL_LEVEL.Poor;
                }
                else if (signal >= 53 && signal <= 69)
                {
                    result = SIGNAL_LEVEL.Fair;
                }
                else if (signal >= 70 && signal <= 84)
                {
                    result = SIGNAL_LEVEL.Good;
                }
                else if (signal >= 85)
                {
                    result = SIGNAL_LEVEL.Excellent;
                }
                else
                {
                    result = SIGNAL_LEVEL.Disconnect;
                }
            }

            return result;
        }
        /// <summary>
        /// Lights every LED of every cp2112_tca9535 slot and passes over slots with other methods.
        /// It has no handler of its own, so anything SetGpioStatus lets out reaches the caller.
        /// </summary>
        public static void SetAllLedStatusOn(List<SLOT_ENTRY> _slotList)
        {
            foreach (var singleSlot in _slotList)
            {
                if (singleSlot.method == "cp2112_tca9535")
                {
                    foreach (var led in singleSlot.cp2112Tca9535Led)
                    {
                        SetGpioStatus(led, led.active);
                    }
                }
            }
        }

        /// <summary>
        /// Switches every LED off by writing the inverse of its active level, which gives a dark
        /// LED whether active is 0 or 1.
        /// </summary>
        public static void SetAllLedStatusOff(List<SLOT_ENTRY> _slotList)
        {
            foreach (var singleSlot in _slotList)
            {
                if (singleSlot.method == "cp2112_tca9535")
                {
                    foreach (var led in singleSlot.cp2112Tca9535Led)
                    {
                        SetGpioStatus(led, (led.active ^ 1));
                    }
                }
            }
        }

        /// <summary>
        /// Lights every LED of one slot, with the same method check and no exception handling, as
        /// SetAllLedStatusOn does for a list.
        /// </summary>
        public static void SetLedStatusOnBySlot(SLOT_ENTRY _slot)
        {
            if (_slot.method == "cp2112_tca9535")
            {
                foreach (var led in _slot.cp2112Tca9535Led)
                {
                    SetGpioStatus(led, led.active);
                }
            }
        }

        /// <summary>
        /// Switches every LED of one slot off. DisplayLedTask also uses it for the Disconnect and
        /// NoDevice levels.
        /// </summary>
        public static void SetLedStatusOffBySlot(SLOT_ENTRY _slot)
        {
            if (_slot.method == "cp2112_tca9535")
            {
                foreach (var led in _slot.cp2112Tca9535Led)
                {
                    SetGpioStatus(led, (led.active ^ 1));
                }
            }
        }

        /// <summary>
        /// Performs one bit write under two locks in order, first thisLock and then the named
        /// mutex. Holding thisLock first means at most one thread of this process waits on the
        /// mutex at a time. The mutex is opened or created for each write and disposed afterwards.
        /// </summary>
        private static void SetCp2112Tca9535GpioStatus(int cp2112_index, int i2c_address, int port, int bit, int status)
        {
            lock (thisLock)
            {
                bool bMutexCreateNew;
                using (Mutex mutex = new Mutex(false, mutexName, out bMutexCreateNew))
                {
                    bool acquired = false;
                    try
                    {
                        // This waits at most 1.5 s. On timeout the register write is skipped
                        // without logging, so the LED keeps its previous state. A holder that
                        // died with the mutex leaves it owned by this thread, which goes on.
                        try
                        {
                            acquired = mutex.WaitOne(1500, false);
                        }
                        catch (AbandonedMutexException)
                        {
                            acquired = true;
                        }
                        if (acquired)
                        {
                            SetCP2112Tca9535Registry(cp2112_index, i2c_address, port, bit, status);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from the wait or the native call are logged by message only
                        // and are not rethrown.
                        logger.LogEvent($"Mutex SetCp2112Tca9535GpioStatus Ex: {ex.Message}");
                    }
                    finally
                    {
                        // Releases only when this thread owns the mutex, because ReleaseMutex
                        // throws for a thread that does not own it.
                        if (acquired)
                        {
                            mutex.ReleaseMutex();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Public entry point for one LED. It unpacks the LED's CP2112 index, expander address,
        /// port and bit, and passes the caller's status through unchanged.
        /// </summary>
        public static void SetGpioStatus(CP2112_TCA9535_LED led, int status)
        {
            lock (thisLock)
            {
                SetCp2112Tca9535GpioStatus(
                    led.cp2112Index,
                    led.tca9535Address,
                    led.port,
                    led.bit,
                    status
                );
            }
        }

        private static void SetGpioStatus(GPIO_LED led, int status)
        {
            lock (thisLock)
            {
                
            }
        }
    }
}
