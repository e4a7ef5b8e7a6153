/*
 * Defines a three-level integrity status and the gate actions offered.
 */
namespace SolmeDor;

public enum SkyrimIntegrityStatus
{
    Green,
    Yellow,
    Red
}

internal enum SkyrimGateAction
{
    Cancel,
    ContinueAnyway,
    Retry,
    ChooseAnotherFolder,
    RepairSettings
}
