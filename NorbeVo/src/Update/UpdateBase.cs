using GarleVik.Log;

namespace NorbeVo.Update
{
  /// <summary>
  /// One way of updating: Prepare, then Update; each returns false on failure.
  /// </summary>
  public abstract class UpdateBase
  {
    protected readonly ILogger _logger;

    protected UpdateBase(ILogger logger)
    {
      _logger = logger;
    }

    public virtual bool Prepare()
    {
      return true;
    }

    public abstract bool Update();
  }
}
