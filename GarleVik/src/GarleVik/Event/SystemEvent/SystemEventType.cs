namespace GarleVik.Event.SystemEvent
{
    public enum SystemEventType
    {
        SessionLogon,
        SessionLogoff
    }
}
