namespace Nit.OpenConnector3
{
    /// <summary>
    /// Notifica la chiusura di un canale.
    /// </summary>
    public delegate void CloseServerEventHandler(object sender, CloseServerEventArgs e);
}
