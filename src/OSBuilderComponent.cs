using torneTec.CmnEcuConfigBaseServices;
using torneTec.SystemDesk.Components.OSBuilder.Internal;
using torneTec.SystemDesk.ComponentFoundation;

namespace torneTec.SystemDesk.Components
  {  /// <summary>
  /// Represents component OSBuilderComponent
  /// </summary>
  public class OSBuilderComponent : ComponentBase
    {
    private OSBuilderPart osBuilderPart;

    private MultiPort ppOsBuilder;
    private MultiPort rpGuiServices;
    private MultiPort rpProjectServices;
    private MultiPort rpBswPluginManager;

    /// <summary>
    /// Implements base class method
    /// </summary>
    protected override void PrepareToStartImpl()
      {
      base.PrepareToStartImpl();
      // Init runs only after the base preparation has finished, and needs osBuilderPart from
      // CreateParts.
      osBuilderPart.Init();
      }

    /// <summary>
    /// Implements base class method
    /// </summary>
    protected override void ConnectProvidedInternal()
      {
      // The part itself is published as the IOSBuilder service, so CreateParts must already have
      // set osBuilderPart.
      ppOsBuilder.AddService(typeof(IOSBuilder), osBuilderPart);
      }

    /// <summary>
    /// Implements base class method
    /// </summary>
    protected override void ConnectRequiredInternal()
      {
      // The as casts hand the part null, not an exception, when a port returns a service of
      // another type, so the part must cope with null references.
      osBuilderPart.RpBarKeeper = rpGuiServices.GetService(typeof(IBarKeeper)) as IBarKeeper;
      osBuilderPart.RpProjectManager = rpProjectServices.GetService(typeof(IProjectManager)) as IProjectManager;
      osBuilderPart.RpBswPluginManager = rpBswPluginManager.GetService(typeof(IBswPluginManager)) as IBswPluginManager;
      }

    /// <summary>
    /// Implements base class method
    /// </summary>
    protected override void CreateMultiPorts()
      {
      // These two ports name their interface by string, while the other two pass a Type.
      rpGuiServices = CreateMultiPort("rpGuiServices", GetType().Name, "IGuiServices");
      rpProjectServices = CreateMultiPort("rpProjectServices", GetType().Name, "IProjectServices");
      rpBswPluginManager = CreateMultiPort("rpBswPluginManager", GetType().Name, typeof(IBswPluginManager));
      ppOsBuilder = CreateMultiPort("ppOsBuilder", GetType().Name, typeof(IOSBuilder));
      }

    /// <summary>
    /// Implements base class method
    /// </summary>
    protected override void CreateParts()
      {
      osBuilderPart = CreateIncludedComponentPart<OSBuilderPart>();
      }

    /// <summary>
    /// Gets MultiPort ppOsBuilder used for symmetric connections.
    /// </summary>
    public MultiPort PpOsBuilder
      {
      get
        {
        return ppOsBuilder;
        }
      }

    /// <summary>
    /// Gets MultiPort rpGuiServices.
    /// </summary>
    public MultiPort RpGuiServices
      {
      get
        {
        return rpGuiServices;
        }
      }

    /// <summary>
    /// Gets MultiPort rpProjectServices.
    /// </summary>
    public MultiPort RpProjectServices
      {
      get
        {
        return rpProjectServices;
        }
      }

    /// <summary>
    /// Gets MultiPort rpBswPluginManager.
    /// </summary>
    public MultiPort RpBswPluginManager
      {
      get
        {
        return rpBswPluginManager;
        }
      }
    }
  }
