/*
 * Keeps one shared instance that tracks the device paths reported by a FirmwareUpdate and raises
 * events when that set changes. SearchForDFU throttles itself with a flag and waits two seconds.
 * It then fetches paths on a pool thread, compares the new list with the stored one under _lock,
 * and replaces it. OnDeviceAdded and OnDeviceRemoved subscribers receive only the differences and
 * are called while the lock is held. Firmware version lookups and downloads go to UnitService.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ObriNor.Model.Services;
using ObriNor.Utility;

namespace ObriNor.Model
{
    public sealed class FirmwareManager
    {
        private const int ScanDelay = 2000;
        private static readonly FirmwareManager instance;
        private readonly FirmwareUpdate _updater;
        /// <summary>
        /// True while a scan is waiting out its delay; further calls to SearchForDFU return at once
        /// instead of queueing a second scan.
        /// </summary>
        private bool _isSleeping;

        public event EventHandler<List<string>> OnDeviceAdded;
        public event EventHandler<List<string>> OnDeviceRemoved;

        static FirmwareManager()
        {
            instance = new FirmwareManager();
        }

        private List<string> _currentDevices = new List<string>();
        private object _lock = new object();

        private FirmwareManager()
        {
            _updater = new FirmwareUpdate();
        }

        public static FirmwareManager Instance
        {
            get { return instance; }
        }

        public ReadOnlyCollection<string> Devices
        {
            get { return _currentDevices.AsReadOnly(); }
        }

        public async void SearchForDFU()
        {
            lock (_lock)
            {
                if (_isSleeping) return;
                _isSleeping = true;
            }
            // The wait does not hold the calling thread.
            await Task.Delay(ScanDelay);
            _isSleeping = false;

            var newDevices = await Task<List<string>>.Factory.StartNew(() =>
            {
                return _updater.GetDevicePaths();
            });

            lock (_lock)
            {
                // Except compares by string value and drops duplicates: stored [A, B] and new [B,
                // C] give added [C] and removed [A].
                var added = newDevices.Except(_currentDevices).ToList();
                var removed = _currentDevices.Except(newDevices).ToList();

                _currentDevices = newDevices;

                if (OnDeviceAdded != null && added.Count > 0) OnDeviceAdded(this, added);
                if (OnDeviceRemoved != null && removed.Count > 0) OnDeviceRemoved(this, removed);
            }
        }

        public async void UpgradeConnectedPods()
        {
        }

        public Task<string> GetCurrentVersion()
        {
            return UnitService.GetLatestFirmwareVersion();
        }

        public async void DownloadLatestFirmware()
        {
            object message = await UnitService.GetLatestFirmware();
            Console.WriteLine(message.GetType());
        }
    }
}
