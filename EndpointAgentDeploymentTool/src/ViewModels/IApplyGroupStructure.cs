/*
 * Contract with a single parameterless void method, ApplyNebulaGroups.
 */
namespace EndpointAgentDeploymentTool.ViewModels
{
    public interface IApplyGroupStructure
    {
        void ApplyNebulaGroups();
    }
}
