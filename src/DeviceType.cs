namespace Veldator
{
    /// <summary>
    /// The adapter type chosen in the window. notSet is the value before a type is chosen.
    /// </summary>
    public enum DeviceType
    {
        notSet,
        Asbt060,
        Asbt062
    }
}
