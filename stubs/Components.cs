// Stand-in for the SystemDesk host (the components OSBuilder requires: bar keeper, project manager, BSW plug-in manager); not the product.
using System.Globalization;
using System.Xml.Linq;
using torneTec.SystemDesk.Entities.EcuConfigurations;
using torneTec.SystemDesk.Entities.EcuConfigurations.Core;
using torneTec.SystemDesk.Entities.EntityFoundation.Core;
using torneTec.SystemDesk.Entities.EntityFoundation.CustomAttributes;
using torneTec.SystemDesk.Entities.SoftwareSystems.InterfaceElements;
using torneTec.SystemDesk.Entities.SoftwareSystems.InternalBehaviour;
using torneTec.SystemDesk.Entities.SoftwareSystems.SoftwareComponent;

namespace torneTec.SystemDesk.Components
{
    /// <summary>The host's menu and tool bar service.</summary>
    public interface IBarKeeper
    {
    }

    public class BarKeeper : IBarKeeper
    {
    }

    public interface IProjectManager
    {
        EcuConfiguration LoadProject(string fileName);
    }

    /// <summary>Loads a project file (XML) into the entity model and returns its ECU configuration.</summary>
    public class ProjectManager : IProjectManager
    {
        public EcuConfiguration LoadProject(string fileName)
        {
            XElement project = XDocument.Load(fileName).Root;
            Dictionary<string, XElement> interfaces = project.Descendants()
                .Where(e => e.Name.LocalName.EndsWith("Interface"))
                .ToDictionary(PackagePath);
            Dictionary<string, AtomicSoftwareComponentValue> components = project.Descendants("AtomicSoftwareComponent")
                .Select(e => LoadComponent(e, interfaces))
                .ToDictionary(c => (string)c.QualifiedName);
            Dictionary<string, ComponentInstanceValue> instances = project.Elements("ComponentInstance")
                .Select(e => new ComponentInstanceValue { Name = Text(e, "name"), Type = components[Text(e, "type")] })
                .ToDictionary(i => i.Name);

            XElement ecuElement = project.Element("EcuConfiguration");
            EcuConfiguration ecu = new EcuConfiguration { Name = Text(ecuElement, "name") };
            foreach (XElement connector in project.Elements("Connector"))
            {
                ecu.Connectors.Add(new ConnectorValue { Port1 = Port(instances, Text(connector, "from")), Port2 = Port(instances, Text(connector, "to")) });
            }

            foreach (XElement mapped in ecuElement.Elements("MappedInstance"))
            {
                ComponentInstanceValue instance = instances[Text(mapped, "instance")];
                instance.SelectedInternalBehaviour = instance.Type.InternalBehaviours.FirstOrDefault(ib => ib.Name == Text(mapped, "internalBehaviour"));
                ecu.MappedInstances.Add(instance);
            }

            foreach (XElement module in ecuElement.Elements("ModuleConfiguration"))
            {
                ModuleConfiguration moduleConfiguration = new ModuleConfiguration
                {
                    Name = Text(module, "name"),
                    Owner = ecu,
                    DefinitionReference = Text(module, "definition"),
                    DefinitionFilename = Text(module, "definitionFile"),
                };
                moduleConfiguration.Container.AddRange(module.Elements("Container").Select(c => LoadContainer(c, moduleConfiguration, moduleConfiguration.DefinitionReference, ecu)));
                ecu.Modules.Add(moduleConfiguration);
            }

            return ecu;
        }

        private static string Text(XElement element, string attribute) => (string)element.Attribute(attribute);

        private static string Package(XElement element) =>
            string.Concat(element.Ancestors("Package").Reverse().Select(p => "/" + Text(p, "name")));

        private static string PackagePath(XElement element) => Package(element) + "/" + Text(element, "name");

        private static PortValue Port(Dictionary<string, ComponentInstanceValue> instances, string instanceAndPort)
        {
            string[] parts = instanceAndPort.Split('.');
            return instances[parts[0]].Type.PortValues.First(p => p.Name == parts[1]);
        }

        private static TElement Element<TElement>(AtomicSoftwareComponentValue component, XElement access, string elementAttribute) where TElement : class =>
            component.PortValues.FirstOrDefault(p => p.Name == Text(access, "port"))?.InterfaceValue.InterfaceElementValues
                .FirstOrDefault(e => e.Name == Text(access, elementAttribute)) as TElement;

        private static AtomicSoftwareComponentValue LoadComponent(XElement element, Dictionary<string, XElement> interfaces)
        {
            AtomicSoftwareComponentValue component = new AtomicSoftwareComponentValue
            {
                Name = Text(element, "name"),
                Package = Package(element),
            };
            foreach (XElement portElement in element.Elements("Port"))
            {
                // each port gets its own interface elements, so that an access names the port it goes through
                PortValue port = new PortValue { Name = Text(portElement, "name"), Owner = component };
                XElement interfaceElement = interfaces[Text(portElement, "interface")];
                port.InterfaceValue = new InterfaceValue { Name = Text(interfaceElement, "name"), Owner = port };
                foreach (XElement item in interfaceElement.Elements())
                {
                    Entity interfaceItem = item.Name.LocalName == "Operation" ? new OperationValue() : new DataInterfaceElementValue();
                    interfaceItem.Name = Text(item, "name");
                    interfaceItem.Owner = port.InterfaceValue;
                    port.InterfaceValue.InterfaceElementValues.Add((IInterfaceElementValue)interfaceItem);
                }

                component.PortValues.Add(port);
            }

            foreach (XElement behaviourElement in element.Elements("InternalBehaviour"))
            {
                InternalBehaviourEntityValue behaviour = new InternalBehaviourEntityValue { Name = Text(behaviourElement, "name"), Owner = component };
                behaviour.InterRunnableVariables.AddRange(behaviourElement.Elements("InterRunnableVariable").Select(v => new InterRunnableVariableValue
                {
                    Name = Text(v, "name"),
                    Owner = behaviour,
                    CommunicationApproach = Enum.Parse<CommunicationApproachType>(Text(v, "communication")),
                }));
                behaviour.Runnables.AddRange(behaviourElement.Elements("Runnable").Select(r => LoadRunnable(r, component, behaviour)));
                component.InternalBehaviours.Add(behaviour);
            }

            return component;
        }

        private static RunnableValue LoadRunnable(XElement element, AtomicSoftwareComponentValue component, InternalBehaviourEntityValue behaviour)
        {
            RunnableValue runnable = new RunnableValue
            {
                Name = Text(element, "name"),
                Owner = behaviour,
                CanBeInvokedConcurrently = Text(element, "canBeInvokedConcurrently") == "true",
            };
            foreach (XElement item in element.Elements())
            {
                RteEventValue rteEvent = null;
                switch (item.Name.LocalName)
                {
                    case "TimingEvent":
                        rteEvent = new TimingEventValue { CycleTime = double.Parse(Text(item, "period"), CultureInfo.InvariantCulture) };
                        break;
                    case "OperationInvokedEvent":
                        rteEvent = new OperationInvokedEventValue { AssociatedOperation = Element<OperationValue>(component, item, "operation") };
                        break;
                    case "ModeSwitchEvent":
                        rteEvent = new ModeSwitchEventValue();
                        break;
                    case "Event":
                        rteEvent = new RteEventValue();
                        break;
                    case "WaitPoint":
                        runnable.WaitPoints.Add(new Entity { Name = Text(item, "name"), Owner = runnable });
                        break;
                    case "OperationAccess":
                        runnable.OperationAccess.Add(new OperationAccessDetailValue
                        {
                            AccessType = Enum.Parse<OperationAccessTypeEnum>(Text(item, "type")),
                            Timeout = double.Parse(Text(item, "timeout") ?? "0", CultureInfo.InvariantCulture),
                            AssociatedOperation = Element<OperationValue>(component, item, "operation"),
                        });
                        break;
                    case "DataAccess":
                        runnable.DataAccess.Add(new DataAccessDetailValue
                        {
                            AccessType = Enum.Parse<DataAccessTypeEnum>(Text(item, "type")),
                            AssociatedInterfaceElement = Element<DataInterfaceElementValue>(component, item, "element"),
                        });
                        break;
                    case "IrvAccess":
                        runnable.UsedInterRunnableVariablesDetail.Add(new UsedInterRunnableVariableDetailValue
                        {
                            AccessType = Enum.Parse<VariableAccessType>(Text(item, "type")),
                            AssociatedVariable = behaviour.InterRunnableVariables.FirstOrDefault(v => v.Name == Text(item, "variable")),
                        });
                        break;
                    case "CustomAttribute":
                        runnable.CustomAttributes.Add(new CustomAttribute { Name = Text(item, "name"), AttributeValue = Text(item, "value") });
                        break;
                }

                if (rteEvent != null)
                {
                    rteEvent.Name = Text(item, "name");
                    rteEvent.Owner = behaviour;
                    rteEvent.RunnableValue = runnable;
                    runnable.TriggerEvents.Add(new ObjectReference(() => rteEvent));
                }
            }

            return runnable;
        }

        private static EcuConfigurationContainer LoadContainer(XElement element, Entity owner, string parentDefinition, EcuConfiguration ecu)
        {
            EcuConfigurationContainer container = new EcuConfigurationContainer
            {
                Name = Text(element, "name"),
                Owner = owner,
                DefinitionReference = parentDefinition + "/" + Text(element, "definition"),
            };
            container.ParameterValues.AddRange(element.Elements("Parameter").Select(p => new ParameterValue
            {
                DefinitionReference = container.DefinitionReference + "/" + Text(p, "definition"),
                ValueString = Text(p, "value"),
            }));
            container.ReferenceValues.AddRange(element.Elements("Reference").Select(r =>
                new ReferenceValue(container.DefinitionReference + "/" + Text(r, "definition"), Text(r, "value"), ecu)));
            container.SubContainers.AddRange(element.Elements("Container").Select(c => LoadContainer(c, container, container.DefinitionReference, ecu)));
            return container;
        }
    }

    public interface IBswPluginManager
    {
        IEnumerable<string> GetBswPlugins(ModuleConfiguration moduleConfiguration);

        bool RunBswPlugin(ModuleConfiguration moduleConfiguration, string pluginName);
    }

    /// <summary>Keeps the BSW plug-ins that a caller registers for a module definition, and runs them by name.</summary>
    public class BswPluginManager : IBswPluginManager
    {
        private readonly Dictionary<string, Dictionary<string, Action<ModuleConfiguration>>> plugins = new Dictionary<string, Dictionary<string, Action<ModuleConfiguration>>>();

        public void Register(string definitionReference, string pluginName, Action<ModuleConfiguration> plugin)
        {
            if (!plugins.TryGetValue(definitionReference, out Dictionary<string, Action<ModuleConfiguration>> named))
            {
                plugins[definitionReference] = named = new Dictionary<string, Action<ModuleConfiguration>>();
            }

            named[pluginName] = plugin;
        }

        public IEnumerable<string> GetBswPlugins(ModuleConfiguration moduleConfiguration)
        {
            return plugins.TryGetValue(moduleConfiguration.DefinitionReference, out Dictionary<string, Action<ModuleConfiguration>> named) ? named.Keys.ToList() : new List<string>();
        }

        public bool RunBswPlugin(ModuleConfiguration moduleConfiguration, string pluginName)
        {
            if (plugins.TryGetValue(moduleConfiguration.DefinitionReference, out Dictionary<string, Action<ModuleConfiguration>> named) && named.TryGetValue(pluginName, out Action<ModuleConfiguration> plugin))
            {
                plugin(moduleConfiguration);
                return true;
            }

            return false;
        }
    }
}
