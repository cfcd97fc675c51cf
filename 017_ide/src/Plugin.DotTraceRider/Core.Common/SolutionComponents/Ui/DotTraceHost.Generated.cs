// The part of the dotTrace plug-in's Rider model on a solution that the IDE core sets: the disk management toolbar.
namespace JetBrains.Rider.Model
{
  public class DotTraceHost : JetBrains.Rd.Base.RdExtBase
  {
    [JetBrains.Annotations.NotNull] private readonly JetBrains.Rd.Impl.RdProperty<JetBrains.Rider.Model.UIAutomation.BeControl> _DiskManagementToolbar;
    
    [JetBrains.Annotations.NotNull] public JetBrains.Collections.Viewable.IViewableProperty<JetBrains.Rider.Model.UIAutomation.BeControl> DiskManagementToolbar => _DiskManagementToolbar;
    
    private DotTraceHost([JetBrains.Annotations.NotNull] JetBrains.Rd.Impl.RdProperty<JetBrains.Rider.Model.UIAutomation.BeControl> diskManagementToolbar) : base()
    {
      if (diskManagementToolbar == null) throw new System.ArgumentNullException("diskManagementToolbar");
      _DiskManagementToolbar = diskManagementToolbar;
      BindableChildren.Add(new System.Collections.Generic.KeyValuePair<string, object>("diskManagementToolbar", _DiskManagementToolbar));
    }
    internal DotTraceHost() : this(
      new JetBrains.Rd.Impl.RdProperty<JetBrains.Rider.Model.UIAutomation.BeControl>(JetBrains.Rider.Model.UIAutomation.BeControl.Read, JetBrains.Rider.Model.UIAutomation.BeControl.Write)
    )
    {}
    protected override long SerializationHash => 2863014871520734519L;
    
    protected override System.Action<JetBrains.Rd.ISerializers> Register => RegisterDeclaredTypesSerializers;
    
    public static void RegisterDeclaredTypesSerializers(JetBrains.Rd.ISerializers serializers)
    {
      serializers.RegisterToplevelOnce(typeof(DotTraceHost), RegisterDeclaredTypesSerializers);
    }
    
    public override void Print(JetBrains.Rd.Util.PrettyPrinter printer)
    {
      printer.Println("DotTraceHost (");
      using (JetBrains.Rd.Util.PrettyPrinter.PrettyPrinterIndentCookie _1 = printer.IndentCookie())
      {
        printer.Print("diskManagementToolbar = "); JetBrains.Rd.Base.PrintableEx.PrintEx(_DiskManagementToolbar, printer); printer.Println();
      }
      printer.Print(")");
    }
  }
  
  public static class SolutionDotTraceHostEx
  {
    public static DotTraceHost GetDotTraceHost(this JetBrains.Rider.Model.Solution solution) =>
      solution.GetOrCreateExtension("dotTraceHost", () => new DotTraceHost());
  }
}
