// Stand-in for the SystemDesk host (ECU configuration services: wrapper generation from BSW module definitions); not the product.
using System.Reflection;
using System.Reflection.Emit;
using System.Xml.Linq;
using torneTec.CmnEcuConfigBaseServices.Collections;
using torneTec.CmnEcuConfigBaseServices.Messages;
using torneTec.SystemDesk.Core;

namespace torneTec.CmnEcuConfigBaseServices
{
    /// <summary>A container (or module) definition read from a BSW module definition file.</summary>
    internal class ContainerDefinition
    {
        public string Name;
        public string DefinitionReference;
        public bool IsChoice;
        public bool Multiple;
        public List<ContainerDefinition> Children = new List<ContainerDefinition>();
        public List<ParameterDefinition> Parameters = new List<ParameterDefinition>();
        public Type Interface;
    }

    /// <summary>A parameter or reference definition.</summary>
    internal class ParameterDefinition
    {
        public string Name;
        public string DefinitionReference;
        public string Kind;
        public bool Multiple;
        public List<string> Literals;

        public bool IsReference => Kind.Contains("REFERENCE");
    }

    /// <summary>
    /// Creates the wrapper object of a module from its definition file: it implements the requested interface
    /// and, at every level, has a property for each definition entry the interface does not declare.
    /// </summary>
    public static class WrapperGenerator
    {
        private static readonly ModuleBuilder Emitted = AssemblyBuilder
            .DefineDynamicAssembly(new AssemblyName("torneTec.GeneratedWrappers"), AssemblyBuilderAccess.Run)
            .DefineDynamicModule("torneTec.GeneratedWrappers");

        private static int typeCount;

        public static IModule CreateNewModuleClass(string definitionFile, string definitionReference, Type interfaceType, ModuleManager manager, out List<IMessage> messages)
        {
            messages = new List<IMessage>();
            string path = Path.Combine(EnvironmentManager.ApplicationRoot, definitionFile ?? "");
            if (!File.Exists(path))
            {
                messages.Add(new WrapperGenerationErrorMessage("Definition file not found: " + definitionFile));
                return null;
            }

            XElement moduleDefinition = XDocument.Load(path).Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "MODULE-DEF" && string.Equals(PathOf(e), definitionReference, StringComparison.OrdinalIgnoreCase));
            if (moduleDefinition == null)
            {
                messages.Add(new WrapperGenerationErrorMessage("Module definition " + definitionReference + " not found in " + definitionFile));
                return null;
            }

            ContainerDefinition definition = Read(moduleDefinition, PathOf(moduleDefinition));
            lock (Emitted)
            {
                Emit(definition, interfaceType);
            }

            Module module = (Module)DispatchProxy.Create(definition.Interface, typeof(Module));
            module.Name = definition.Name;
            module.Definition = definition;
            module.Manager = manager;
            return (IModule)module;
        }

        internal static ModuleContainer CreateContainer(ContainerDefinition definition, ModuleContainer parent, string name)
        {
            ModuleContainer container = (ModuleContainer)DispatchProxy.Create(definition.Interface, typeof(ModuleContainer));
            container.Name = name;
            container.Parent = parent;
            container.Definition = definition;
            return container;
        }

        private static string ShortName(XElement element) => element.Elements().First(e => e.Name.LocalName == "SHORT-NAME").Value.Trim();

        private static string PathOf(XElement element) =>
            string.Concat(element.Ancestors().Where(a => a.Name.LocalName == "AR-PACKAGE").Reverse().Select(a => "/" + ShortName(a))) + "/" + ShortName(element);

        private static IEnumerable<XElement> Entries(XElement element, string group) =>
            element.Elements().Where(e => e.Name.LocalName == group).SelectMany(e => e.Elements());

        private static bool IsMultiple(XElement element)
        {
            string upper = element.Elements().FirstOrDefault(e => e.Name.LocalName == "UPPER-MULTIPLICITY")?.Value.Trim();
            return upper != null && upper != "1";
        }

        private static ContainerDefinition Read(XElement element, string definitionReference)
        {
            ContainerDefinition definition = new ContainerDefinition
            {
                Name = ShortName(element),
                DefinitionReference = definitionReference,
                IsChoice = element.Name.LocalName == "CHOICE-CONTAINER-DEF",
                Multiple = IsMultiple(element),
            };
            foreach (XElement child in Entries(element, "CONTAINERS").Concat(Entries(element, "SUB-CONTAINERS")).Concat(Entries(element, "CHOICES")))
            {
                definition.Children.Add(Read(child, definitionReference + "/" + ShortName(child)));
            }

            foreach (XElement parameter in Entries(element, "PARAMETERS").Concat(Entries(element, "REFERENCES")))
            {
                definition.Parameters.Add(new ParameterDefinition
                {
                    Name = ShortName(parameter),
                    DefinitionReference = definitionReference + "/" + ShortName(parameter),
                    Kind = parameter.Name.LocalName,
                    Multiple = IsMultiple(parameter),
                    Literals = Entries(parameter, "LITERALS").Select(ShortName).ToList(),
                });
            }

            return definition;
        }

        private static void Emit(ContainerDefinition definition, Type baseInterface)
        {
            List<PropertyInfo> declared = baseInterface.GetInterfaces().Append(baseInterface).SelectMany(i => i.GetProperties()).ToList();
            List<KeyValuePair<string, Type>> added = new List<KeyValuePair<string, Type>>();
            foreach (ContainerDefinition child in definition.Children)
            {
                PropertyInfo property = declared.FirstOrDefault(p => p.Name == child.Name);
                if (property != null)
                {
                    Emit(child, property.PropertyType.IsGenericType ? property.PropertyType.GetGenericArguments()[0] : property.PropertyType);
                    continue;
                }

                Emit(child, typeof(IModuleContainer));
                added.Add(new KeyValuePair<string, Type>(child.Name, child.Multiple ? typeof(ContainerCollection<>).MakeGenericType(child.Interface) : child.Interface));
            }

            if (definition.IsChoice)
            {
                added.Add(new KeyValuePair<string, Type>("Choice" + definition.Name, EmitEnum(definition.Name, definition.Children.Select(c => c.Name))));
            }

            foreach (ParameterDefinition parameter in definition.Parameters)
            {
                added.Add(new KeyValuePair<string, Type>(parameter.Name, TypeOf(parameter)));
            }

            TypeBuilder type = Emitted.DefineType("W" + ++typeCount + ".I" + definition.Name, TypeAttributes.Public | TypeAttributes.Interface | TypeAttributes.Abstract, null, new[] { baseInterface });
            foreach (KeyValuePair<string, Type> property in added.Where(a => declared.All(p => p.Name != a.Key)))
            {
                const MethodAttributes Accessor = MethodAttributes.Public | MethodAttributes.Abstract | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.NewSlot;
                PropertyBuilder builder = type.DefineProperty(property.Key, PropertyAttributes.None, property.Value, null);
                builder.SetGetMethod(type.DefineMethod("get_" + property.Key, Accessor, property.Value, Type.EmptyTypes));
                builder.SetSetMethod(type.DefineMethod("set_" + property.Key, Accessor, null, new[] { property.Value }));
            }

            definition.Interface = type.CreateType();
        }

        private static Type TypeOf(ParameterDefinition parameter)
        {
            switch (parameter.Kind)
            {
                case "INTEGER-PARAM-DEF":
                    return typeof(long);
                case "FLOAT-PARAM-DEF":
                    return typeof(double);
                case "BOOLEAN-PARAM-DEF":
                    return typeof(bool);
                case "ENUMERATION-PARAM-DEF":
                    return EmitEnum(parameter.Name, parameter.Literals);
                default:
                    return parameter.IsReference && parameter.Multiple ? typeof(List<string>) : typeof(string);
            }
        }

        private static Type EmitEnum(string name, IEnumerable<string> literals)
        {
            EnumBuilder builder = Emitted.DefineEnum("W" + ++typeCount + ".Enum" + name, TypeAttributes.Public, typeof(int));
            int value = 0;
            foreach (string literal in literals)
            {
                builder.DefineLiteral(literal, value++);
            }

            return builder.CreateType();
        }
    }
}
