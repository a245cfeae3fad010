namespace Lantanix.Prompter.Core.Interfaces
{
    /// <summary>
    /// Interface for hardware ID generation.
    /// </summary>
    public interface IHardwareIdService
    {
        /// <summary>
        /// Gets the machine's unique hardware ID.
        /// </summary>
        string GetMachineId();

        /// <summary>
        /// Generates an activation request string from the machine ID.
        /// </summary>
        string GenerateActivationRequest();

        /// <summary>
        /// Validates that the machine ID matches the expected format.
        /// </summary>
        bool ValidateMachineId(string storedMachineId);

        /// <summary>
        /// Gets a value indicating whether the machine ID is derived from a reliable source.
        /// </summary>
        bool IsMachineIdReliable { get; }
    }
}
