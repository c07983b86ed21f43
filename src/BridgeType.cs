namespace Nit.OpenConnector3
{
    /// <summary>
    /// Tipo di canale gestito da un Bridge.
    /// </summary>
    public enum BridgeType
    {
        COMMAND,
        MONITOR
    }
}
