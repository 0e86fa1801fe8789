/*
 * Declares three enumerations whose members take implicit values counting from zero in the order
 * listed.
 */
using System.Windows;
using System.Windows.Controls;

namespace IxdaDor {
    /// <summary>
    /// None is listed first here and in OperationKind, so it is the default value of both types.
    /// </summary>
    public enum AnimationMode { None, Scan, Paper, Rotate, NozzlePulse, Flow, Fill }
    public enum OperationKind { None, Discovery, Read, Print, Activation, Reset, Verify, DemoCleaning, DemoFlushing, DemoInitialCharge }
    public enum OperationPhase { Idle, Finding, Reading, Submitting, Validating, Resetting, AwaitingRestart, Verifying, DemoPreview, Completed, Warning, Failed }
}
