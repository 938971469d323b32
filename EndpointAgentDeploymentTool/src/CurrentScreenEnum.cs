/*
 * Names the screens the application can show, from Home to About.
 */
namespace EndpointAgentDeploymentTool
{
    public enum CurrentScreenEnum
    {
        Home,
        ActiveDirectory,
        Discovery,
        Endpoints,
        Tasks,
        Settings,
        Upgrade,
        About
    }
}
