// Stand-in for the SystemDesk host (ECU configuration base services: module wrappers); not the product.
using System.Collections;
using System.Reflection;
using torneTec.CmnEcuConfigBaseServices.Collections;
using torneTec.SystemDesk.Core;

namespace torneTec.CmnEcuConfigBaseServices
{
    public enum PluginMessageMode { NoPrint, AutoPrint }

    /// <summary>Something that holds module containers.</summary>
    public interface IContainerHome
    {
        IEnumerable<IContainerHome> Containers { get; }
    }

    public interface IModule : IContainerHome
    {
        string DefinitionReference { get; }

        string GetName();
    }

    public interface IModuleContainer : IContainerHome
    {
        string GetName();

        void SetName(string name);
    }

    public class ModuleManager
    {
    }

    /// <summary>
    /// The runtime object behind a generated wrapper interface: every property reads its value from
    /// the container's values; an unset value reads as its type's default, a sub-container as a new empty one.
    /// </summary>
    public class ModuleContainer : DispatchProxy
    {
        internal string Name;
        internal ModuleContainer Parent;
        internal ContainerDefinition Definition;
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public override string ToString() => (Parent == null ? "" : Parent.ToString()) + "/" + Name;

        protected override object Invoke(MethodInfo method, object[] args)
        {
            switch (method.Name)
            {
                case "GetName":
                    return Name;
                case "SetName":
                    Name = (string)args[0];
                    return null;
                case "get_DefinitionReference":
                    return Definition.DefinitionReference;
                case "get_Containers":
                    return Values.Values.OfType<ContainerCollection>().SelectMany(c => c.Containers).Concat(Values.Values.OfType<ModuleContainer>().Cast<IContainerHome>()).ToList();
            }

            string property = method.Name.Substring(4);
            if (method.Name.StartsWith("set_"))
            {
                Values[property] = args[0];
                return null;
            }

            if (!Values.TryGetValue(property, out object value))
            {
                Values[property] = value = CreateDefault(property, method.ReturnType);
            }

            return value;
        }

        private object CreateDefault(string property, Type type)
        {
            ContainerDefinition child = Definition.Children.FirstOrDefault(c => c.Name == property);
            if (child != null)
            {
                return typeof(ContainerCollection).IsAssignableFrom(type)
                    ? Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { this, child }, null)
                    : WrapperGenerator.CreateContainer(child, this, child.Name);
            }

            if (type == typeof(List<string>) || type.IsValueType)
            {
                return Activator.CreateInstance(type);
            }

            return null;
        }
    }

    public class Module : ModuleContainer
    {
        internal ModuleManager Manager;

        public ModuleManager GetModuleManager() => Manager;
    }

    /// <summary>Reads, writes and calls members by name on an object's runtime type.</summary>
    public static class Reflector
    {
        public static object GetProperty(object target, string name) => target.GetType().GetProperty(name).GetValue(target);

        public static void SetProperty(object target, string name, object value) => target.GetType().GetProperty(name).SetValue(target, value);

        public static object CallMethod(object target, string name, object[] arguments) => target.GetType().GetMethod(name).Invoke(target, arguments);
    }
}

namespace torneTec.CmnEcuConfigBaseServices.Collections
{
    /// <summary>The containers of one definition entry below a module or container.</summary>
    public abstract class ContainerCollection : IContainerHome
    {
        internal readonly List<ModuleContainer> Items = new List<ModuleContainer>();
        internal ModuleContainer Parent;
        internal ContainerDefinition Definition;

        public int Count => Items.Count;

        public IEnumerable<IContainerHome> Containers => Items.Cast<IContainerHome>().ToList();

        public void RemoveAt(int index) => Items.RemoveAt(index);

        internal ModuleContainer Add(string name)
        {
            ModuleContainer container = WrapperGenerator.CreateContainer(Definition, Parent, name);
            Items.Add(container);
            return container;
        }
    }

    public class ContainerCollection<T> : ContainerCollection, IEnumerable<T> where T : class
    {
        internal ContainerCollection(ModuleContainer parent, ContainerDefinition definition)
        {
            Parent = parent;
            Definition = definition;
        }

        public T AddNew(string name) => (T)(object)Add(name);

        public IEnumerator<T> GetEnumerator() => Items.Cast<T>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace torneTec.CmnEcuConfigBaseServices.Messages
{
    public interface IMessage
    {
        RawMessage ToRawMessage();
    }

    public class WrapperGenerationErrorMessage : RawMessage, IMessage
    {
        public WrapperGenerationErrorMessage(string text)
            : base(Severity.Error)
        {
            ModuleName = "EcuConfigBaseServices";
            DialogFormat = DialogFormat.ModuleOnly;
            AddParameter(text);
        }

        public RawMessage ToRawMessage() => this;
    }
}
