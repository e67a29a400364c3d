// Stand-in for the SystemDesk host (ECU configuration services: wrapper import and export); not the product.
using System.Globalization;
using System.Reflection;
using torneTec.CmnEcuConfigBaseServices;
using torneTec.CmnEcuConfigBaseServices.Collections;
using torneTec.SystemDesk.Entities.EcuConfigurations;
using torneTec.SystemDesk.Entities.EcuConfigurations.Core;
using torneTec.SystemDesk.Entities.EntityFoundation.Core;

namespace torneTec.SystemDesk.Libraries.EcuConfigurationServices.WrapperEntityImportExport
{
    /// <summary>Fills a module wrapper from a module configuration.</summary>
    public static class EntityImport
    {
        public static void Import(ModuleConfiguration moduleConfiguration, IModule module, bool overwrite)
        {
            ModuleContainer wrapper = (ModuleContainer)module;
            wrapper.Name = moduleConfiguration.Name;
            Fill(wrapper, moduleConfiguration.Container, new List<ParameterValue>(), new List<ReferenceValue>());
        }

        private static string LastPart(string definitionReference) => definitionReference.Substring(definitionReference.LastIndexOf('/') + 1);

        private static void Fill(ModuleContainer wrapper, IEnumerable<EcuConfigurationContainer> containers, IEnumerable<ParameterValue> parameters, IEnumerable<ReferenceValue> references)
        {
            Type type = wrapper.GetType();
            foreach (EcuConfigurationContainer container in containers)
            {
                string name = LastPart(container.DefinitionReference);
                PropertyInfo property = type.GetProperty(name);
                if (property == null)
                {
                    continue;
                }

                object value = property.GetValue(wrapper);
                ModuleContainer child = value is ContainerCollection collection ? collection.Add(container.Name) : (ModuleContainer)value;
                child.Name = container.Name;
                if (wrapper.Definition.IsChoice)
                {
                    PropertyInfo choice = type.GetProperty("Choice" + wrapper.Definition.Name);
                    choice.SetValue(wrapper, Enum.Parse(choice.PropertyType, name));
                }

                Fill(child, container.SubContainers, container.ParameterValues, container.ReferenceValues);
            }

            foreach (ParameterValue parameter in parameters)
            {
                PropertyInfo property = type.GetProperty(LastPart(parameter.DefinitionReference));
                Type valueType = property == null ? null : Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                property?.SetValue(wrapper, valueType.IsEnum ? Enum.Parse(valueType, parameter.ValueString.Trim()) : Convert.ChangeType(parameter.ValueString, valueType, CultureInfo.InvariantCulture));
            }

            foreach (ReferenceValue reference in references)
            {
                PropertyInfo property = type.GetProperty(LastPart(reference.DefinitionReference));
                if (property?.GetValue(wrapper) is List<string> targets)
                {
                    targets.Add(reference.TargetPath);
                }
                else
                {
                    property?.SetValue(wrapper, reference.TargetPath);
                }
            }
        }
    }

    /// <summary>Writes a module wrapper back into its module configuration, as its definition says.</summary>
    public static class EntityExport
    {
        public static void Export(ModuleConfiguration moduleConfiguration, IModule module)
        {
            List<EcuConfigurationContainer> containers = Containers((ModuleContainer)module, moduleConfiguration, (EcuConfiguration)moduleConfiguration.Owner).ToList();
            moduleConfiguration.Container.Clear();
            moduleConfiguration.Container.AddRange(containers);
        }

        private static IEnumerable<EcuConfigurationContainer> Containers(ModuleContainer wrapper, Entity owner, EcuConfiguration ecuConfiguration)
        {
            wrapper.Values.TryGetValue("Choice" + wrapper.Definition.Name, out object choice);
            foreach (ContainerDefinition definition in wrapper.Definition.Children)
            {
                if (!wrapper.Values.TryGetValue(definition.Name, out object value) || (choice != null && choice.ToString() != definition.Name))
                {
                    continue;
                }

                foreach (ModuleContainer item in value is ContainerCollection collection ? collection.Items : new List<ModuleContainer> { (ModuleContainer)value })
                {
                    EcuConfigurationContainer container = new EcuConfigurationContainer { Name = item.Name, DefinitionReference = definition.DefinitionReference, Owner = owner };
                    container.SubContainers.AddRange(Containers(item, container, ecuConfiguration));
                    foreach (ParameterDefinition parameter in definition.Parameters.Where(p => item.Values.TryGetValue(p.Name, out object v) && v != null))
                    {
                        object parameterValue = item.Values[parameter.Name];
                        if (!parameter.IsReference)
                        {
                            container.ParameterValues.Add(new ParameterValue { DefinitionReference = parameter.DefinitionReference, ValueString = Convert.ToString(parameterValue, CultureInfo.InvariantCulture) });
                            continue;
                        }

                        foreach (string target in parameterValue as List<string> ?? new List<string> { (string)parameterValue })
                        {
                            container.ReferenceValues.Add(new ReferenceValue(parameter.DefinitionReference, target, ecuConfiguration));
                        }
                    }

                    yield return container;
                }
            }
        }
    }
}
