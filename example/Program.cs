// The start: does the host's (SystemDesk's) part for the OSBuilder component on one project file.
using System.Xml.Linq;
using torneTec.CmnEcuConfigBaseServices;
using torneTec.SystemDesk.ComponentFoundation;
using torneTec.SystemDesk.Components;
using torneTec.SystemDesk.Core;
using torneTec.SystemDesk.Entities.EcuConfigurations;
using torneTec.SystemDesk.Entities.EcuConfigurations.Core;
using torneTec.SystemDesk.Libraries.EcuConfigurationServices.WrapperEntityImportExport;
using Ar21Os = torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_2_1_4.IOs;
using Ar30Os = torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_3_0_2.IOs;
using VetOs = torneTec.SystemDesk.Components.OSBuilder.Os.torneTec_3_2_1.IOs;

// Exits with code 2 unless exactly one argument is given and it names an existing file, so the
// project is never loaded from a bad path.
if (args.Length != 1 || !File.Exists(args[0]))
{
    Console.WriteLine("usage: dotnet run --project example -- <project file>");
    return 2;
}

// The project is loaded by its own ProjectManager, separate from the one Host.Start connects to
// the component.
EcuConfiguration ecu = new ProjectManager().LoadProject(args[0]);
OSBuilderComponent component = Host.Start(new BswPluginManager());
// The IOSBuilder service is taken from the provided port only after Start has run the whole
// lifecycle.
IOSBuilder osBuilder = (IOSBuilder)component.PpOsBuilder.GetService(typeof(IOSBuilder));

// The trigger plug-in runs only if schedule generation succeeded, and both outcomes are printed.
bool scheduled = osBuilder.GenerateRunnableSchedule(ecu);
Console.WriteLine("GenerateRunnableSchedule: " + (scheduled ? "succeeded" : "failed"));
if (scheduled)
{
    // A null module counts as failure, whether the wrapper could not be built or the plug-in
    // returned nothing.
    bool triggered = Host.RunOsTriggerPlugin(osBuilder, ecu) != null;
    Console.WriteLine("OS trigger plug-in: " + (triggered ? "succeeded" : "failed"));
}

// Modules are chosen by the suffix of their definition reference, so "/x/Os" and "/x/Rte" are both
// printed, along with any other reference ending in those letters.
foreach (ModuleConfiguration module in ecu.Modules.Where(m => m.DefinitionReference.EndsWith("Os") || m.DefinitionReference.EndsWith("Rte")))
{
    Console.WriteLine();
    Console.WriteLine(module.Name + " (" + module.DefinitionReference + ")");
    Host.Print(module.Container, "  ");
}

// Failed scheduling or a failed plug-in still gives exit code 0; only bad arguments give a
// non-zero code.
return 0;

/// <summary>What SystemDesk does around the component.</summary>
public static class Host
{
    /// <summary>Creates the component and runs its lifecycle with the stand-in services connected.</summary>
    public static OSBuilderComponent Start(IBswPluginManager bswPluginManager)
    {
        OSBuilderComponent component = new OSBuilderComponent();
        // The three required ports are connected after Create and before ConnectProvided and
        // ConnectRequired, and PrepareToStart comes last.
        component.Create();
        component.RpGuiServices.Connect(Provider(typeof(IBarKeeper), new BarKeeper()));
        component.RpProjectServices.Connect(Provider(typeof(IProjectManager), new ProjectManager()));
        component.RpBswPluginManager.Connect(Provider(typeof(IBswPluginManager), bswPluginManager));
        component.ConnectProvided();
        component.ConnectRequired();
        component.PrepareToStart();
        return component;
    }

    /// <summary>
    /// Runs the OS trigger plug-in on the Os module configuration as the BSW plug-in manager does:
    /// the VET entry through IOSBuilder, the AUTOSAR 2.1 / 3.0 entries by reflection; the result is exported back.
    /// </summary>
    public static IModule RunOsTriggerPlugin(IOSBuilder osBuilder, EcuConfiguration ecu)
    {
        // First throws if no module reference ends in "Os".
        ModuleConfiguration os = ecu.Modules.First(m => m.DefinitionReference.EndsWith("Os"));
        // The VET path is chosen only by this exact reference, ignoring case.
        bool vet = os.DefinitionReference.Equals("/tornetec_sim/Os", StringComparison.OrdinalIgnoreCase);
        bool ar21 = !vet && XDocument.Load(Path.Combine(EnvironmentManager.ApplicationRoot, os.DefinitionFilename)).Root.Name.NamespaceName.StartsWith("http://autosar.org/2.");
        Type osInterface = vet ? typeof(VetOs) : ar21 ? typeof(Ar21Os) : typeof(Ar30Os);

        // The generated wrapper implements the chosen OS interface; on failure its messages are
        // submitted and null is returned.
        IModule wrapper = WrapperGenerator.CreateNewModuleClass(os.DefinitionFilename, os.DefinitionReference, osInterface, new ModuleManager(), out var messages);
        if (wrapper == null)
        {
            messages.ForEach(m => m.ToRawMessage().Submit());
            return null;
        }

        // The module's current values are copied into the wrapper before the plug-in runs.
        EntityImport.Import(os, wrapper, true);
        // VET goes through the public interface; the other two call a static method of an internal
        // type by name, passing the wrapper, ecu and mode in that order.
        IModule result = vet
            ? osBuilder.InitializeOsConfigurationForVet((VetOs)wrapper, ecu, PluginMessageMode.AutoPrint)
            : (IModule)typeof(OSBuilderComponent).Assembly.GetType("torneTec.SystemDesk.Components.OSBuilder.Internal.Plugin.OsTriggerPlugin")
                .GetMethod(ar21 ? "InitializeOsConfigurationAR21" : "InitializeOsConfigurationAR30")
                .Invoke(null, new object[] { wrapper, ecu, PluginMessageMode.AutoPrint });
        // Only a non-null result is written back to the module configuration.
        if (result != null)
        {
            EntityExport.Export(os, result);
        }

        return result;
    }

    /// <summary>
    /// Walks the tree depth first and adds two spaces of indent per level; each name shows only the
    /// last path segment, so "/a/b/OsTask" prints as "OsTask".
    /// </summary>
    public static void Print(IEnumerable<EcuConfigurationContainer> containers, string indent)
    {
        foreach (EcuConfigurationContainer container in containers)
        {
            Console.WriteLine(indent + container.Name + " [" + container.DefinitionReference.Split('/').Last() + "]");
            foreach (ParameterValue parameter in container.ParameterValues)
            {
                Console.WriteLine(indent + "  " + parameter.DefinitionReference.Split('/').Last() + " = " + parameter.ValueString);
            }

            foreach (ReferenceValue reference in container.ReferenceValues)
            {
                Console.WriteLine(indent + "  " + reference.DefinitionReference.Split('/').Last() + " -> " + reference.TargetPath);
            }

            Print(container.SubContainers, indent + "  ");
        }
    }

    private static MultiPort Provider(Type service, object implementation)
    {
        // The port name is "pp" plus the interface name without its first letter, so IBarKeeper
        // gives "ppBarKeeper".
        MultiPort port = new MultiPort("pp" + service.Name.Substring(1), "SystemDesk", service.Name);
        port.AddService(service, implementation);
        return port;
    }
}
