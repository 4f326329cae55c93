using System;
using System.Collections.Generic;
using Brimerel.MIP.Reader.Simulator.Support;

namespace Brimerel.MIP.Reader.Simulator
{
    public abstract partial class BrimerelDevice
    {
    #region Data

        /// <summary>
        /// The internal clock's value when the device starts, until it is set.
        /// </summary>
        protected static readonly DateTime DefaultClockTime = new DateTime(2000, 1, 1, 0, 0, 0);

        private readonly Dictionary<uint, byte> _internalMemory = new Dictionary<uint, byte>();
        private DateTime[] _timerEndTimes = new DateTime[0];
        private DateTime _startTime;
        private DateTime _clockValue;
        private DateTime _clockReference;

    #endregion

    #region State

        /// <summary>
        /// What the device says about itself, filled by <see cref="InitializeDefaultDeviceInfo"/>.
        /// </summary>
        protected DeviceInfo CurrentInfo { get; private set; }

        /// <summary>
        /// Registers the commands and the device's fixed configuration.
        /// </summary>
        protected virtual void ConfigureDevice(int deviceType)
        {
        }

        protected abstract void InitializeDefaultDeviceInfo(DeviceInfo deviceInfo);

        /// <summary>
        /// Sets the non-volatile state before the configuration is loaded over it.
        /// </summary>
        protected virtual void InitializeNonVolatileState(int deviceType)
        {
        }

        /// <summary>
        /// Changes the non-volatile state after the configuration is loaded.
        /// </summary>
        protected virtual void CustomizeNonVolatileState(int deviceType)
        {
        }

        /// <summary>
        /// Sets the volatile state to its start values; the timers are stopped.
        /// </summary>
        protected virtual void InitializeState()
        {
            Array.Fill(_timerEndTimes, DateTime.MinValue);
        }

        /// <summary>
        /// Sets the volatile state back to its start values.
        /// </summary>
        protected void ResetDevice(DateTime when)
        {
            InitializeState();
        }

        /// <summary>
        /// Runs the device's own work that no command asked for, every timeslice.
        /// </summary>
        protected abstract void ServiceAsynchronousEvents(DateTime when);

        protected abstract TimeSpan GetTickInterval(int deviceType);

    #endregion

    #region Clock

        /// <summary>
        /// Gets the internal clock at <paramref name="when"/>.
        /// </summary>
        protected DateTime GetInternalClock(DateTime when)
        {
            return _clockValue + (when - _clockReference);
        }

        /// <summary>
        /// Sets the internal clock to <paramref name="value"/> at <paramref name="when"/>.
        /// </summary>
        protected void SetInternalClock(DateTime value, DateTime when)
        {
            _clockValue = value;
            _clockReference = when;
        }

        /// <summary>
        /// Gets the milliseconds from the device's start to <paramref name="when"/>.
        /// </summary>
        protected ulong GetSystemTickCount(DateTime when)
        {
            return (ulong)(when - _startTime).TotalMilliseconds;
        }

    #endregion

    #region Timers

        protected void CreateTimers(int count)
        {
            // Only the timers are stopped here: the device's whole InitializeState runs at start.
            _timerEndTimes = new DateTime[count];
            Array.Fill(_timerEndTimes, DateTime.MinValue);
        }

        protected bool IsValidTimer(int index)
        {
            return index >= 0 && index < _timerEndTimes.Length;
        }

        /// <summary>
        /// Makes the timer run out <paramref name="duration"/> after <paramref name="when"/>.
        /// </summary>
        protected void SetTimer(int index, DateTime when, TimeSpan duration)
        {
            _timerEndTimes[index] = when + duration;
        }

        /// <summary>
        /// Tells whether the timer has run out at <paramref name="when"/>, the time left and when it
        /// runs out. A timer that was never set has run out.
        /// </summary>
        protected void GetTimerStatus(int index, DateTime when, ref bool expired, ref TimeSpan remaining, ref DateTime endTime)
        {
            endTime = _timerEndTimes[index];
            expired = endTime <= when;
            remaining = expired ? TimeSpan.Zero : endTime - when;
        }

    #endregion

    #region Internal Memory

        protected virtual byte ReadInternalMemoryByte(uint address)
        {
            byte value;
            return _internalMemory.TryGetValue(address, out value) ? value : (byte)0;
        }

        /// <summary>
        /// Reads two bytes, the low one first.
        /// </summary>
        protected ushort ReadInternalMemoryWord(uint address)
        {
            return (ushort)(ReadInternalMemoryByte(address) | (ReadInternalMemoryByte(address + 1) << 8));
        }

        protected void WriteInternalMemoryByte(uint address, byte value)
        {
            _internalMemory[address] = value;
        }

        /// <summary>
        /// Writes two bytes, the low one first.
        /// </summary>
        protected void WriteInternalMemoryWord(uint address, ushort value)
        {
            WriteInternalMemoryByte(address, (byte)value);
            WriteInternalMemoryByte(address + 1, (byte)(value >> 8));
        }

    #endregion
    }
}
