namespace Zenvatix.Apps.ConfigToCode.SimplSupport
{
    /// <summary>
    /// Method to use during operations that update current library status
    /// </summary>
    public delegate void LibStatusDelegate(bool complete, string message);
}
