// Stand-in for the SystemDesk host (component framework); not the product.
namespace torneTec.SystemDesk.ComponentFoundation
{
    /// <summary>A component port that provides services or is connected to ports that do.</summary>
    public class MultiPort
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
        private readonly List<MultiPort> providers = new List<MultiPort>();

        public MultiPort(string name, string owner, string interfaceName)
        {
            Name = name;
            Owner = owner;
            InterfaceName = interfaceName;
        }

        public string Name { get; }
        public string Owner { get; }
        public string InterfaceName { get; }

        public void AddService(Type serviceType, object service)
        {
            services[serviceType] = service;
        }

        public object GetService(Type serviceType)
        {
            if (services.TryGetValue(serviceType, out object service))
            {
                return service;
            }

            return providers.Select(p => p.GetService(serviceType)).FirstOrDefault(s => s != null);
        }

        /// <summary>Connects this (required) port to a port that provides services.</summary>
        public void Connect(MultiPort provider)
        {
            providers.Add(provider);
        }
    }

    /// <summary>Base of the host's components; the host runs the lifecycle through the public calls in order.</summary>
    public abstract class ComponentBase
    {
        public void Create()
        {
            CreateParts();
            CreateMultiPorts();
        }

        public void ConnectProvided()
        {
            ConnectProvidedInternal();
        }

        public void ConnectRequired()
        {
            ConnectRequiredInternal();
        }

        public void PrepareToStart()
        {
            PrepareToStartImpl();
        }

        protected virtual void CreateParts()
        {
        }

        protected virtual void CreateMultiPorts()
        {
        }

        protected virtual void ConnectProvidedInternal()
        {
        }

        protected virtual void ConnectRequiredInternal()
        {
        }

        protected virtual void PrepareToStartImpl()
        {
        }

        protected MultiPort CreateMultiPort(string name, string owner, string interfaceName)
        {
            return new MultiPort(name, owner, interfaceName);
        }

        protected MultiPort CreateMultiPort(string name, string owner, Type interfaceType)
        {
            return CreateMultiPort(name, owner, interfaceType.Name);
        }

        protected T CreateIncludedComponentPart<T>() where T : new()
        {
            return new T();
        }
    }
}
