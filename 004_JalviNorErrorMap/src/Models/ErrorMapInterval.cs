/*
 * Choices for error-map layout mode and the unit of correction values.
 */
namespace JalviNor.ErrorMap.Models
{
    public enum ErrorMapMode
    {
        Interval,
        Custom,
        Alignment,
    }

    public enum CorrectionUnit
    {
        Mm,
        Um,
    }
}
