/*
 * Cancellation exception with a fixed message, still catchable as OperationCanceledException.
 */
namespace VelnoNix.Engine;

public class DiagnosticsCancelledException : OperationCanceledException
{
    public DiagnosticsCancelledException() : base("Diagnostics were cancelled by the user.")
    {
    }
}
