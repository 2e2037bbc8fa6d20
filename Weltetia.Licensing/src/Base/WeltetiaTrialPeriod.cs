/*
 * Trial lengths stored as consecutive integers, with NeverExpire at 1 and Years25 at 45.
 */
namespace Weltetia.Licensing.Base
{
    public enum WeltetiaTrialPeriod
    {
        NeverExpire = 1,
        /// <summary>
        /// Values after NeverExpire increase by one, so Days15 is 2 and Days1 is 6. Inserting a
        /// member here shifts every later value and changes how existing numbers cast.
        /// </summary>
        Days15,
        Days30,
        Days45,
        Days60,
        Days1,
        Weeks1,
        Week2,
        Week3,
        Months1,
        Months2,
        Months3,
        Months4,
        Months5,
        Months6,
        Months7,
        Months8,
        Months9,
        Months10,
        Months11,
        Years1,
        Years2,
        Years3,
        Years4,
        Years5,
        Years6,
        Years7,
        Years8,
        Years9,
        Years10,
        Years11,
        Years12,
        Years13,
        Years14,
        Years15,
        Years16,
        Years17,
        Years18,
        Years19,
        Years20,
        Years21,
        Years22,
        Years23,
        Years24,
        Years25
    }
}
