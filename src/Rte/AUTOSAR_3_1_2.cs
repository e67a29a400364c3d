/*
 * Declares the Rte module wrapper: component instances that name a component or service prototype
 * and hold runnable entity mappings, each pairing an RTE event reference with a task reference and
 * a position in that task.
 */
using torneTec.CmnEcuConfigBaseServices;
using torneTec.CmnEcuConfigBaseServices.Collections;

namespace torneTec.SystemDesk.Components.OSBuilder.Rte.AUTOSAR_3_1_2
{
    /// <summary>
    /// Wrapper of the Rte module configuration.
    /// </summary>
    public interface IRte : IModule
    {
        ContainerCollection<ISwComponentInstance> SwComponentInstance { get; }
    }

    public interface ISwComponentInstance : IModuleContainer
    {
        string SoftwareComponentInstanceRef { get; set; }

        string ServiceComponentPrototypeRef { get; set; }

        ContainerCollection<IRunnableEntityMapping> RunnableEntityMapping { get; }
    }

    public interface IRunnableEntityMapping : IModuleContainer
    {
        long PositionInTask { get; set; }

        string MappedToTaskRef { get; set; }

        string RTEEventRef { get; set; }
    }
}
