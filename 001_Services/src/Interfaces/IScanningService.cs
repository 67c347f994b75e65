/*
 * The scan's shared state: the scanner settings every engine reads.
 */
namespace Services.Interfaces
{
    public interface IScanningService
    {
        IScannerSettings Settings { get; }
    }
}
