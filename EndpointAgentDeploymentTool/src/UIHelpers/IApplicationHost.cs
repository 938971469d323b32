/*
 * Lets other code prepare the application for shutdown and then exit it.
 */
namespace EndpointAgentDeploymentTool.UIHelpers
{
    public interface IApplicationHost
    {
        void PrepForClose(bool cleanUpdater);
        void Exit(bool force);
    }
}
