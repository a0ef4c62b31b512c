/*
 * An immutable result that pairs a Position with a reason and a detail; the reason is empty only
 * for First and is a fixed code otherwise, and a null detail becomes empty.
 */
namespace AntiCheat
{
    internal sealed class ProbeResult
    {
        internal readonly Position Status;
        internal readonly string Reason;
        internal readonly string Detail;

        internal ProbeResult(Position status, string detail)
        {
            Status = status;
            Reason = (status == Position.First) ? string.Empty : "ntdll_code_mismatch";
            Detail = detail ?? string.Empty;
        }
    }
}
