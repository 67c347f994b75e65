/*
 * One finding of a scan engine, before it is grouped into an ErrorModel for the results.
 */
using Services.Definitions;

namespace Services.Interfaces
{
    public interface IFix
    {
        ErrorTypes ErrorType { get; }
        FixTypes FixType { get; }
    }
}
