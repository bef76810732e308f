/*
 * Registers HmEntryPoint as the assembly's driver entry point. When the runtime asks for a
 * controller, it loads the embedded manifest resource, builds the HmPlatformDriver, and wraps it
 * in a configurable entity under a dispatching controller.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

[assembly: DriverAssemblyEntryPoint(typeof(EvvoNia.HomeManager.CrestronDriver.HmEntryPoint))]

namespace EvvoNia.HomeManager.CrestronDriver
{
    /// <summary>
    /// Ponto de entrada do driver: carrega o manifest embutido e cria o controlador.
    /// </summary>
    public sealed class HmEntryPoint : DriverAssemblyEntryPoint
    {
        /// <summary>
        /// Passed to DriverImplementationResources.FromCreationArgs, so it must name the manifest
        /// resource embedded in this assembly.
        /// </summary>
        internal const string ManifestResourceName =
            "EvvoNia.HomeManager.CrestronDriver.TalneBex.json";

        public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
        {
            var resources = DriverImplementationResources.FromCreationArgs(args, typeof(HmEntryPoint), ManifestResourceName);
            var driver = new HmPlatformDriver(args, resources);
            return new DispatchingDeviceController(
                new ConfigurableDriverEntity(driver.ControllerId, driver, driver.ConfigurationController),
                args, null);
        }
    }
}
