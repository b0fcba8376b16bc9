// Stand-in for Windows.Devices.Bluetooth.GenericAttributeProfile, part of the stand-in for
// Windows' Bluetooth API (stubs/Windows): the reader's FFF0 service with its FFF1 (notify) and
// FFF2 (write) characteristics, carried over the device's TCP link.
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    /// <summary>
    /// Only two of Windows' values exist here; ProtocolError and AccessDenied are never reported by
    /// this stub.
    /// </summary>
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable
    }

    public enum GattWriteOption
    {
        WriteWithResponse
    }

    public enum GattProtectionLevel
    {
        Plain
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None,
        Notify
    }

    public class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services)
        {
            Services = services;
        }

        public IReadOnlyList<GattDeviceService> Services { get; private set; }
    }

    public class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics)
        {
            Characteristics = characteristics;
        }

        public IReadOnlyList<GattCharacteristic> Characteristics { get; private set; }
    }

    public class GattDeviceService : IDisposable
    {
        private readonly BluetoothLEDevice device;

        internal GattDeviceService(BluetoothLEDevice device)
        {
            this.device = device;
        }

        /// <summary>
        /// FFF1 and FFF2 give one characteristic each; other UUIDs give none.
        /// </summary>
        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid)
        {
            return AsyncOperation<GattCharacteristicsResult>.OnRadio(() => new GattCharacteristicsResult(
                characteristicUuid == BluetoothLEDevice.NotifyUuid || characteristicUuid == BluetoothLEDevice.WriteUuid
                    ? new[] { new GattCharacteristic(device, characteristicUuid) }
                    : new GattCharacteristic[0]));
        }

        /// <summary>
        /// The link belongs to the device, which closes it.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class GattCharacteristic
    {
        private readonly BluetoothLEDevice device;

        internal GattCharacteristic(BluetoothLEDevice device, Guid uuid)
        {
            this.device = device;
            Uuid = uuid;
        }

        public Guid Uuid { get; private set; }
        /// <summary>
        /// Stored but never read in this stub; in Windows it sets the protection the link must have
        /// to reach this characteristic.
        /// </summary>
        public GattProtectionLevel ProtectionLevel { get; set; }
        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        /// <summary>
        /// Asking FFF1 for notifications starts the chunks of the peer arriving as ValueChanged.
        /// </summary>
        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            return AsyncOperation<GattCommunicationStatus>.OnRadio(() =>
            {
                // Writing None stops nothing here, whereas in Windows it turns notifications off.
                if (Uuid == BluetoothLEDevice.NotifyUuid && clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify)
                {
                    device.StartNotifications(this);
                }
                return GattCommunicationStatus.Success;
            });
        }

        /// <summary>
        /// Writes the bytes to the peer; Unreachable when the link is gone.
        /// </summary>
        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
        {
            // The write option is ignored; in Windows it chooses whether the peer must acknowledge
            // the write.
            byte[] data;
            CryptographicBuffer.CopyToByteArray(value, out data);
            return AsyncOperation<GattCommunicationStatus>.OnRadio(() =>
            {
                try
                {
                    device.Write(data);
                    return GattCommunicationStatus.Success;
                }
                catch (Exception)
                {
                    return GattCommunicationStatus.Unreachable;
                }
            });
        }

        internal void Notify(byte[] data)
        {
            ValueChanged?.Invoke(this, new GattValueChangedEventArgs(CryptographicBuffer.CreateFromByteArray(data)));
        }
    }

    public class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer characteristicValue)
        {
            CharacteristicValue = characteristicValue;
        }

        public IBuffer CharacteristicValue { get; private set; }
    }
}
