/*
 * Event data carrying the DeviceState a device moved to; the state is fixed when the object is
 * built and can only be read afterwards.
 */
using System;
using ObriNor.ViewModel;

namespace ObriNor.Utility
{
    class DeviceStateChangedEventArgs : EventArgs
    {
        DeviceState _state;

        public DeviceStateChangedEventArgs(DeviceState state)
        {
            _state = state;
        }

        public DeviceState State
        {
            get
            {
                return _state;
            }
        }
    }
}
