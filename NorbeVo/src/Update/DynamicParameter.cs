/*
 * Names the update parameters installer, mode, config and serviceName as a closed set; Of maps a
 * key to its instance case-sensitively and returns null for any other string.
 */
namespace NorbeVo.Update;

public class DynamicParameter
{
  private string _value { get; set; }

  /// <summary>
  /// Each read builds a new instance and Equals is not overridden, so two reads compare unequal;
  /// only their ToString() values match.
  /// </summary>
  public static DynamicParameter InstallerPath
  {
    get { return new DynamicParameter("installer"); }
  }
  
  public static DynamicParameter Mode
  {
    get { return new DynamicParameter("mode"); }
  }
    
  public static DynamicParameter Configuration
  {
    get { return new DynamicParameter("config"); }
  }

  public static DynamicParameter ServiceName
  {
    get { return new DynamicParameter("serviceName"); }
  }

  public override string ToString()
  {
    return _value;
  }

  public static DynamicParameter? Of(string parameter) =>
    parameter switch
    {
      "installer" => InstallerPath,
      "mode" => Mode,
      "config" => Configuration,
      "serviceName" => ServiceName,
      _ => null
    };

  private DynamicParameter(string value)
  {
    _value = value;
  }
}
