/*
 * Product identifiers whose values 1, 2, 4 and 8 each occupy a separate bit.
 */
namespace Weltetia.Common
{
    public enum WeltetiaProductType
    {
        WeltetiaCharts = 1, WeltetiaDataGrid = 2, WeltetiaFilter = 4, DVS_Socialcast = 8
    }
}
