/*
 * Parses a JSON list of connection entries and prepares each one for use as a literal in a query.
 * The field name and values are URL-unescaped, and in every value a single quote or the &apos;
 * entity becomes two single quotes. ConsumedConnectionHelper rewrites the
 * ConsumedConnectionInformation objects in place. Each entry carries either one Value or a
 * ConsumedMultiValue list, chosen by ConsumerConnectionType. Null or empty input, or any failure,
 * gives null rather than a list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace Weltetia.Data.Sources.Components
{
    public static class ConsumedConnectionHelper
    {
        /// <summary>
        /// Gets the consumed connections
        /// </summary>
        /// <param name="consumedConnection">The consumed connections in string format </param>
        /// <returns>The list of consumed connections</returns>
        public static List<ConsumedConnectionInformation> GetConsumedConnection(string consumedConnection)
        {
            // Stays null for null or empty input, so callers get null rather than an empty list.
            List<ConsumedConnectionInformation> consumedConnections = null;
            if (!string.IsNullOrEmpty(consumedConnection))
            {
                try
                {
                    // Each backslash followed by a double quote is reduced to the double quote, so
                    // a doubly escaped payload parses as JSON. The type has no parameterless
                    // constructor, so Json.NET creates each entry through its constructor,
                    // matching parameter names to the JSON properties; that is how the privately
                    // set members get filled.
                    consumedConnections = JsonConvert.DeserializeObject<List<ConsumedConnectionInformation>>(consumedConnection.Replace("\\\"", "\""));
                    string tempString;
                    foreach (ConsumedConnectionInformation temp in consumedConnections)
                    {
                        temp.ConsumerField = Uri.UnescapeDataString(temp.ConsumerField);
                        if (temp.ConsumerConnectionType == ConsumedConnectionInformation.ConnectionType.MultiValued)
                        {
                            List<string> tempValue = new List<string>();
                            // For example an encoded item it%27s becomes it's after unescaping and
                            // it''s after the quote doubling; the rewritten list then replaces the
                            // old collection.
                            foreach (string tempData in temp.ConsumedMultiValue)
                            {
                                tempString = Uri.UnescapeDataString(tempData);
                                tempString = tempString.Replace("'", "''");
                                tempString = tempString.Replace("&apos;", "''");
                                tempValue.Add(tempString);
                            }
                            temp.ConsumedMultiValue = new ReadOnlyCollection<string>(tempValue);
                        }
                        else
                        {
                            // A null Value, or one whose string form is empty, becomes
                            // string.Empty; otherwise the string form is unescaped. Either way
                            // Value holds a string afterwards, which the two Replace calls rely
                            // on.
                            temp.Value = ((temp.Value != null && !String.IsNullOrEmpty(Convert.ToString(temp.Value))) ? Uri.UnescapeDataString(Convert.ToString(temp.Value)) : string.Empty);
                            temp.Value = temp.Value.ToString().Replace("'", "''");
                            temp.Value = temp.Value.ToString().Replace("&apos;", "''");
                        }
                    }
                }
                catch
                {
                    // Any exception discards the partly processed list and yields null. This
                    // includes malformed JSON, a JSON null instead of a list, or a multi-valued
                    // entry whose ConsumedMultiValue is null.
                    consumedConnections = null;
                }
            }

            return consumedConnections;
        }
    }

    /// <summary>
    /// One connection entry; the helper reads ConsumedMultiValue for MultiValued entries and Value
    /// for all others.
    /// </summary>
    public class ConsumedConnectionInformation
    {
        public enum ConnectionType
        { 
            SingleValued,
            MultiValued
        }

        /// <summary>
        /// Gets the provider Field.
        /// </summary>
        /// <value>
        /// The provider Field.
        /// </value>
        public string ProviderField { get; private set; }

        /// <summary>
        /// Gets or sets the Consumer Field.
        /// </summary>
        /// <value>
        /// The Consumer Field.
        /// </value>
        public string ConsumerField { get; set; }

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public object Value{ get; set; }

        /// <summary>
        /// Gets the Consumer ConnectionType
        /// </summary>
        /// <value>
        /// The Consumer ConnectionType
        /// </value>
        public ConnectionType ConsumerConnectionType { get; private set; }

        /// <summary>
        /// Gets the Consumet multi values
        /// </summary>
        /// <value>
        /// The Consumer Multi Values.
        /// </value>
        public ReadOnlyCollection<string> ConsumedMultiValue { get; set; }

        public ConsumedConnectionInformation(string ProviderField, string ConsumerField, object Value, ConnectionType ConsumerConnectionType,
            ReadOnlyCollection<string> ConsumedMultiValue)
        {
            this.ProviderField = ProviderField;
            this.ConsumerField = ConsumerField;
            this.Value = Value;
            this.ConsumerConnectionType = ConsumerConnectionType;
            this.ConsumedMultiValue = ConsumedMultiValue;
        }
    }
}
