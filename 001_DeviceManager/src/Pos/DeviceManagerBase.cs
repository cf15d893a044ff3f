/*
 * Base for device managers that run a command against a device through an IDeviceSearchManager,
 * opening the port on demand when the device is not yet initialized and optionally closing it
 * afterwards.
 */
using System;
using log4net;
using Interfaces.Device;

namespace DeviceManager.Pos
{
    public abstract class DeviceManagerBase<TDevice> where TDevice : IDevice
    {
        protected readonly IDeviceSearchManager<TDevice> DeviceManager;

        protected DeviceManagerBase(IDeviceSearchManager<TDevice> deviceManager)
        {
            DeviceManager = deviceManager;
        }

        /// <summary>
        /// When the device is already initialized, the command runs outside the try block, so its
        /// exceptions reach the caller. Otherwise a failed Open returns errorResult, and a caught
        /// exception is logged and yields default(T), not errorResult.
        /// </summary>
        protected T SendCommand<T>(Func<T> command, out bool sent, T errorResult = default(T), bool closePort = true)
        {
            sent = false;
            if (DeviceManager.Device.IsInitialized)
            {
                    sent = true;
                    return command();
            }

            try
            {
                sent = DeviceManager.Open();
                return sent ? command() : errorResult;
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
            }
            finally
            {
                // Closes only a port that this call opened, and only when closePort is set.
                if (sent & closePort)
                    DeviceManager.Close();
            }
            return default(T);
        }

        // PLEASE KEEP CODE synced with SendCommand<T>

        protected void SendCommand(Action command, out bool sent, bool closePort = true)
        {
            sent = false;
            if (DeviceManager.Device.IsInitialized)
            {
                    command();
                    sent = true;
                    return;
            }

            try
            {
                sent = DeviceManager.Open();
                if (sent)
                    command();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
            }
            finally
            {
                if (sent & closePort)
                    DeviceManager.Close();
            }
        }

        /// <summary>
        /// The logger is named after the device type, so each TDevice gets its own log4net logger.
        /// </summary>
        protected static readonly ILog Logger = LogManager.GetLogger(typeof(TDevice));
    }
}
