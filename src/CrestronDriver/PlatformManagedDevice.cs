/*
 * Data type registered under the id "platform:ManagedDevice" that carries a managed device's UX
 * category, name, manufacturer, model and serial number as entity properties. All of them are set
 * once in the constructor and have private setters, so changing any of them takes a new instance.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace EvvoNia.HomeManager.CrestronDriver
{
    /// <summary>
    /// Identidade do dispositivo gerido: categoria, nome, fabricante, modelo e numero de serie.
    /// </summary>
    [EntityDataType(Id = "platform:ManagedDevice")]
    public sealed class PlatformManagedDevice
    {
        public PlatformManagedDevice(DeviceUxCategory uxCategory, string name, string manufacturer,
                                     string model, string serialNumber)
        {
            UxCategory = uxCategory;
            Name = name;
            Manufacturer = manufacturer;
            Model = model;
            SerialNumber = serialNumber;
        }

        [EntityProperty]
        public DeviceUxCategory UxCategory { get; private set; }

        [EntityProperty]
        public string Name { get; private set; }

        [EntityProperty]
        public string Manufacturer { get; private set; }

        [EntityProperty]
        public string Model { get; private set; }

        [EntityProperty]
        public string SerialNumber { get; private set; }
    }
}
