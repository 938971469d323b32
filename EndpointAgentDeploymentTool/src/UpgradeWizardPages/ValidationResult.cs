/*
 * Defines the result of a wizard page's validation: whether it passed, and the message to show
 * when it did not.
 */
namespace EndpointAgentDeploymentTool.UpgradeWizardPages
{
    public class ValidationResult
    {
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; }

        public static ValidationResult Success
        {
            get
            {
                // Each read builds a new instance with IsValid true and ErrorMessage left null, so
                // callers can change the returned object without affecting other callers.
                return new ValidationResult { IsValid = true };
            }
            
        }
    }
}
