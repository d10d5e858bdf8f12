/*
 * Carries a lease handler's outcome and optional output: three shared instances carry no output,
 * and the public constructor always builds a Success with an output.
 */
namespace JALTENIA.UpdateClient.Service.Leases;

internal class LeaseResult
{
    public static LeaseResult Cancelled { get; } = new(LeaseOutcome.Cancelled);
    public static LeaseResult Failed { get; } = new(LeaseOutcome.Failed);
    public static LeaseResult Success { get; } = new(LeaseOutcome.Success);
    public LeaseOutcome Outcome { get; }

    public object? Output { get; set; }

    private LeaseResult(LeaseOutcome outcome)
    {
        Outcome = outcome;
    }

    public LeaseResult(object output)
    {
        Outcome = LeaseOutcome.Success;
        Output = output;
    }
}
