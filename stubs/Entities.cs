// Stand-in for the SystemDesk host (entity model of software components and ECU configurations); not the product.
using torneTec.SystemDesk.Entities.EcuConfigurations.Core;
using torneTec.SystemDesk.Entities.EntityFoundation.Core;
using torneTec.SystemDesk.Entities.EntityFoundation.CustomAttributes;
using torneTec.SystemDesk.Entities.SoftwareSystems.InterfaceElements;
using torneTec.SystemDesk.Entities.SoftwareSystems.InternalBehaviour;
using torneTec.SystemDesk.Entities.SoftwareSystems.SoftwareComponent;

namespace torneTec.SystemDesk.Entities.EntityFoundation.Core
{
    /// <summary>A named element of the model; its qualified name follows its owners up to its package.</summary>
    public class Entity
    {
        public string Name { get; set; }
        public Entity Owner { get; set; }
        public string Package { get; set; }

        public QualifiedName QualifiedName => new QualifiedName((Owner != null ? Owner.QualifiedName.FullPath : Package) + "/" + Name);

        public override string ToString() => QualifiedName.FullPath;
    }

    public class QualifiedName
    {
        public QualifiedName(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }

        public static explicit operator string(QualifiedName name) => name.FullPath;

        public override string ToString() => FullPath;
    }

    /// <summary>A reference that is resolved each time its target is read; null when nothing is there.</summary>
    public class ObjectReference
    {
        private readonly Func<Entity> resolve;

        public ObjectReference(Func<Entity> resolve)
        {
            this.resolve = resolve;
        }

        public Entity TargetObject => resolve();

        public bool TryTargetAs<T>(out T target) where T : class
        {
            target = TargetObject as T;
            return target != null;
        }
    }

    public class ObjectReferenceCollection : List<ObjectReference>
    {
        public List<Entity> AliveTargets => this.Select(r => r.TargetObject).Where(t => t != null).ToList();
    }
}

namespace torneTec.SystemDesk.Entities.EntityFoundation.CustomAttributes
{
    public class CustomAttribute
    {
        public string Name { get; set; }
        public string AttributeValue { get; set; }
    }
}

namespace torneTec.SystemDesk.Entities.SoftwareSystems.InterfaceElements
{
    public interface IInterfaceElementValue
    {
        string Name { get; }
    }

    public class OperationValue : Entity, IInterfaceElementValue
    {
    }

    public class DataInterfaceElementValue : Entity, IInterfaceElementValue
    {
    }

    /// <summary>The interface of one port, with that port's elements.</summary>
    public class InterfaceValue : Entity
    {
        public List<IInterfaceElementValue> InterfaceElementValues { get; } = new List<IInterfaceElementValue>();
    }
}

namespace torneTec.SystemDesk.Entities.SoftwareSystems.SoftwareComponent
{
    public class AtomicSoftwareComponentValue : Entity
    {
        public List<PortValue> PortValues { get; } = new List<PortValue>();
        public List<InternalBehaviourEntityValue> InternalBehaviours { get; } = new List<InternalBehaviourEntityValue>();
    }

    public class PortValue : Entity
    {
        public InterfaceValue InterfaceValue { get; set; }
    }

    public class ComponentInstanceValue : Entity
    {
        public AtomicSoftwareComponentValue Type { get; set; }
        public InternalBehaviourEntityValue SelectedInternalBehaviour { get; set; }
    }

    public class ConnectorValue
    {
        public PortValue Port1 { get; set; }
        public PortValue Port2 { get; set; }
    }
}

namespace torneTec.SystemDesk.Entities.SoftwareSystems.InternalBehaviour
{
    public enum OperationAccessTypeEnum { Synchronous, Asynchronous, Server }

    public enum DataAccessTypeEnum { Read, Write, DataReceivePointByArgument, DataSendPointByArgument }

    public enum VariableAccessType { Read, Write }

    public enum CommunicationApproachType { Explicit, Implicit }

    public class InternalBehaviourEntityValue : Entity
    {
        public List<RunnableValue> Runnables { get; } = new List<RunnableValue>();
        public List<InterRunnableVariableValue> InterRunnableVariables { get; } = new List<InterRunnableVariableValue>();
    }

    public class RunnableValue : Entity
    {
        public ObjectReferenceCollection TriggerEvents { get; } = new ObjectReferenceCollection();
        public List<OperationAccessDetailValue> OperationAccess { get; } = new List<OperationAccessDetailValue>();
        public List<Entity> WaitPoints { get; } = new List<Entity>();
        public bool CanBeInvokedConcurrently { get; set; }
        public List<CustomAttribute> CustomAttributes { get; } = new List<CustomAttribute>();
        public List<DataAccessDetailValue> DataAccess { get; } = new List<DataAccessDetailValue>();
        public List<UsedInterRunnableVariableDetailValue> UsedInterRunnableVariablesDetail { get; } = new List<UsedInterRunnableVariableDetailValue>();
    }

    public class RteEventValue : Entity
    {
        public RunnableValue RunnableValue { get; set; }
    }

    public class TimingEventValue : RteEventValue
    {
        public double CycleTime { get; set; }
    }

    public class ModeSwitchEventValue : RteEventValue
    {
    }

    public class OperationInvokedEventValue : RteEventValue
    {
        public OperationValue AssociatedOperation { get; set; }
    }

    public class OperationAccessDetailValue
    {
        public OperationAccessTypeEnum AccessType { get; set; }
        public double Timeout { get; set; }
        public OperationValue AssociatedOperation { get; set; }
    }

    public class DataAccessDetailValue
    {
        public DataAccessTypeEnum AccessType { get; set; }
        public DataInterfaceElementValue AssociatedInterfaceElement { get; set; }
    }

    public class InterRunnableVariableValue : Entity
    {
        public CommunicationApproachType CommunicationApproach { get; set; }
    }

    public class UsedInterRunnableVariableDetailValue
    {
        public VariableAccessType AccessType { get; set; }
        public InterRunnableVariableValue AssociatedVariable { get; set; }
    }
}

namespace torneTec.SystemDesk.Entities.EcuConfigurations
{
    public interface IEcuConfiguration
    {
    }

    /// <summary>An ECU with the component instances mapped to it and its BSW module configurations.</summary>
    public class EcuConfiguration : Entity, IEcuConfiguration
    {
        public List<ModuleConfiguration> Modules { get; } = new List<ModuleConfiguration>();
        public List<ComponentInstanceValue> MappedInstances { get; } = new List<ComponentInstanceValue>();
        public List<ConnectorValue> Connectors { get; } = new List<ConnectorValue>();

        public List<AtomicSoftwareComponentValue> GetAllAtomicSoftwareComponents()
        {
            return MappedInstances.Select(i => i.Type).Distinct().ToList();
        }

        public InternalBehaviourEntityValue GetSelectedInternalBehavior(AtomicSoftwareComponentValue swc)
        {
            return MappedInstances.Where(i => i.Type == swc).Select(i => i.SelectedInternalBehaviour).FirstOrDefault(ib => ib != null);
        }

        public List<RunnableValue> GetAllRunnables()
        {
            return GetAllAtomicSoftwareComponents().Select(GetSelectedInternalBehavior).Where(ib => ib != null).SelectMany(ib => ib.Runnables).ToList();
        }

        /// <summary>The elements of the same name on the ports that connectors join to the port holding the element.</summary>
        public List<IInterfaceElementValue> GetAllConnectedInterfaceElements(IInterfaceElementValue element)
        {
            Entity port = ((Entity)element).Owner.Owner;
            return Connectors.Where(c => c.Port1 == port || c.Port2 == port)
                .Select(c => c.Port1 == port ? c.Port2 : c.Port1)
                .SelectMany(p => p.InterfaceValue.InterfaceElementValues.Where(e => e.Name == element.Name))
                .Distinct().ToList();
        }

        /// <summary>Finds a module configuration or container by its path /module/container/...</summary>
        internal Entity Resolve(string path)
        {
            string[] names = (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
            Entity found = Modules.FirstOrDefault(m => names.Length > 0 && m.Name == names[0]);
            IEnumerable<EcuConfigurationContainer> containers = (found as ModuleConfiguration)?.Container;
            foreach (string name in names.Skip(1))
            {
                EcuConfigurationContainer container = containers?.FirstOrDefault(c => c.Name == name);
                found = container;
                containers = container?.SubContainers;
            }

            return found;
        }
    }

    public class ModuleConfiguration : Entity
    {
        public string DefinitionReference { get; set; }
        public string DefinitionFilename { get; set; }
        public List<EcuConfigurationContainer> Container { get; } = new List<EcuConfigurationContainer>();
    }
}

namespace torneTec.SystemDesk.Entities.EcuConfigurations.Core
{
    public class EcuConfigurationContainer : Entity
    {
        public string DefinitionReference { get; set; }
        public List<EcuConfigurationContainer> SubContainers { get; } = new List<EcuConfigurationContainer>();
        public List<ParameterValue> ParameterValues { get; } = new List<ParameterValue>();
        public List<ReferenceValue> ReferenceValues { get; } = new List<ReferenceValue>();
    }

    public class ParameterValue
    {
        public string DefinitionReference { get; set; }
        public string ValueString { get; set; }
    }

    public class ReferenceValue
    {
        public ReferenceValue(string definitionReference, string targetPath, EcuConfigurations.EcuConfiguration ecuConfiguration)
        {
            DefinitionReference = definitionReference;
            TargetPath = targetPath;
            ValueReference = new ObjectReference(() => ecuConfiguration.Resolve(targetPath));
        }

        public string DefinitionReference { get; }
        public string TargetPath { get; }
        public ObjectReference ValueReference { get; }
    }
}
