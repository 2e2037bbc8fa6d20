using System.Collections.Generic;
using System.Text;

namespace Weltetia.Charts.DAL.Operations
{
    /// <summary>
    /// Consistes of members regarding name of parameter and its respective value as per operation.
    /// </summary>
    public class Parameter
    {
        /// <summary>
        /// Name of parameter
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Name2 of parameter
        /// </summary>
        public string Name2 { get; set; }

        /// <summary>
        /// Value of parameter
        ///  case 1 : For Operations = 0 ( equal) , 1 ( greater than) , 2 ( greater than or equal) , 3 (not equal),7 (not equal)
        ///  Specify the single value here and say this in Value1
        ///  case 2 : For Operation Name = 4 (IN) specify the values Splited By comma
        ///   
        /// For Operation Name = "Last 'n' Days Before Today"
        /// Parameter.Name   : offset
        /// Parameter.Value1 : value of x
        ///   
        /// For Operation Name = 5 "One em dash"
        /// Parameter.Name   : "investedInContent" for example
        /// Parameter.Value1 : Value of Filter Filed To be compared

        /// For Operation Name = 5 "Two em dashes" (means -) -  Date Range
        ///  Parameter.Name :  "firstViewDate" for example
        ///  Parameter.Value1 : From Date 
        ///  Parameter.Value2 : To Date
        /// </summary>
        public string Value1 { get; set; }
        
        /// <summary>
        /// Value2, refer comments on Value1
        /// </summary>
        public string Value2 { get; set; }

        public List<string> Values { get; set; }

        /// <summary>
        /// Text|Number|DateTime|Choice|MultiChoice
        /// </summary>
        public string ValueType { get; set;}

        /// <summary>
        /// Filetr was defined
        /// </summary>
        public bool IsEmptyFilterDefined { get; set; }

        public Parameter()
        {
            Name = GenerateName();
            Values = new List<string>();
        }

        public Parameter(List<string> values, string valueType ) : this()
        {
            Values = values;
            ValueType = valueType;
        }

        public Parameter(string value) : this()
        {
            Value1 = value;
        }
               
        public Parameter(string value1, string valueType) :this(value1)
        {
            Name2 = "ParameterName2";
            ValueType = valueType;
        }
        
        public Parameter(string value1, string value2, string valueType) : this(value1, valueType)
        {
            Value2 = value2;
        }

        /// <summary>
        /// Actual Key is required to search for query variables so this method helps to use the fixed proper key
        /// </summary>
        public static string Key(string paramName)
        {
            return string.Format("{0}", paramName);
        }


        public override bool Equals(object obj)
        {
            if (obj is Parameter)
            {
                Parameter outputObject = (Parameter)obj;
                return Name.Equals(outputObject.Name);
            }
            else
                return false;
        }

        private string GenerateName()
        {
            var str = new StringBuilder(System.Guid.NewGuid().ToString());
            str.Replace("-", string.Empty);
            str.Remove(str.Length - 6, 5);
            var name = string.Format("p{0}", str);

            return name;
        }
        
    }
}
