/*
 * Contracts of the kiosk program that are not tied to one device: the service parameters a
 * manager reads by name, the stage at which an element is initialized, and the barcode scanner.
 */
namespace Interfaces
{
    public interface IServiceParametersProvider
    {
        /// <summary>
        /// The parameter of the current service, or default(T) when the service does not set it.
        /// </summary>
        T GetValue<T>(string name);
    }

    public enum InitializePriority
    {
        ServiceElement
    }
}

namespace BarcodeReader
{
    public interface IMindeoBarcodeReader
    {
        /// <summary>
        /// The barcode in front of the scanner, or an empty string when none was read.
        /// </summary>
        string Scan();
    }
}
