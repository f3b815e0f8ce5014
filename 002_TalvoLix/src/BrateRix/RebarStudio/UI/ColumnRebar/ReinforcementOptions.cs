/*
 * Declares three enumerations of choices: distribution standard, stirrup shape and dowel shape;
 * the first member of each is its default value.
 */
namespace BrateRix.RebarStudio.UI.ColumnRebar;

public enum DistributionStandard
{
    Uniform,
    Dpt,
    Aci,
    Custom
}

public enum StirrupShape
{
    Hoop,
    HoopYTies,
    HoopXYTies
}

public enum DowelShape
{
    Straight,
    LBend
}
