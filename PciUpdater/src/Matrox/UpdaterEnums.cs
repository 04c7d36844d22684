/*
 * Defines the progress callback type and enums for update options, register status and update
 * outcomes.
 */
using System;

namespace Matrox
{
    public delegate void UpdateDelegate(int percentComplete, string message);

    /// <summary>
    /// Values are distinct powers of two, so options combine with bitwise OR; for example
    /// SetCurrentDateTime | ExtraLogging is 6.
    /// </summary>
    [Flags]
    public enum UpdateParameters
    {
        Default     = 0,
        UpdateAllSelectedComponents = 1,
        SetCurrentDateTime          = 2,
        ExtraLogging                = 4,
        ForceParFileUpdate          = 8,
        ResetConfigurationSettings  = 16,
        ProductionUpdate            = 32,
        BackupDuringDetection       = 64,
        SetBrand                    = 128,
        TestTools                   = 256
    }

    /// <summary>
    /// Each state sets one more top bit: Updating is 0x8, UpdateComplete 0xC and UpdateFailed 0xE
    /// in the highest hex digit, so every nonzero state has bit 31 set.
    /// </summary>
    public enum UpdateRegisterState : uint
    {
        Unknown        = 0,
        /// <summary>
        /// Only the top bits are used.
        /// </summary>
        Updating       = 0x80000000,
        UpdateComplete = 0xC0000000,
        UpdateFailed   = 0xE0000000
    }

    public enum UpdateReturnState
    {
        UpdateNotRequired = 0,
        Success,
        AbortedComponentUpdateFailed,
        CanContinueUpdate,
        RequiresRestartToContinue,
        MissingSourceFiles,
        DeviceCannotBeUpdated,
        ErrorCommunicationFailed,
        ErrorUpdateCannotComplete,
        ErrorAuthenticationFailed,
        ErrorLocked
    }
}
