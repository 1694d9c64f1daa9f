namespace Mirovex.Core.Interface.Data
{
    /// <summary>
    /// What the server was started to do, chosen by its command line.
    /// </summary>
    public enum RunMode
    {
        Run,
        Help,
        Install,
        Uninstall,
        Console
    }
}
