namespace BxServiceBrokerWebAPIBase
{
    public interface IModuleManager
    {
    }

    /// <summary>
    /// A module's licence checker: the broker asks it before each of the module's requests runs.
    /// </summary>
    public interface IWebAPIModuleAccessChecker
    {
        bool CheckAccess(IActionTaskInfoAccess ti);
    }

    /// <summary>
    /// Module is the controller's assembly name; Page is "Controller_Action", as TaskFilter sets
    /// them.
    /// </summary>
    public interface IActionTaskInfoAccess
    {
        string Module { get; }
        string Page { get; }
    }
}
