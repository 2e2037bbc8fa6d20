/*
 * Wraps a Flags enum of product codes in which each value is one bit, so Charts | Filter gives
 * 0x0005.
 */
using System;

namespace Weltetia.Licensing.Validator
{
    public class Products
    {

        public Products()
        {
        }

        [Flags]
        public enum Product
        {
            Weltetia_Charts_For_SharePoint = 0x0001,
            Weltetia_DataGrid_For_SharePoint = 0x0002,
            Weltetia_Filter_For_SharePoint = 0x0004,
        }
    }
}
