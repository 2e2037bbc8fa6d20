/*
 * Turns filter Operation objects into query-text fragments. ProcessOperation registers each
 * operation's parameter with the data provider and then dispatches on the operation type to an
 * abstract per-type builder that a subclass supplies. Business-week and hierarchical-date
 * operations are first split into component operations by DateRangeHelper. Each component goes
 * back through ProcessOperation, so every component's parameter is also registered. The fragments
 * are then joined with the subclass's OR text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Weltetia.Charts.Business.Helpers;
using Weltetia.Charts.Business.Providers.Base;
using Weltetia.Charts.DAL.Operations;
using Newtonsoft.Json;

namespace Weltetia.Charts.Business.OperationProviders {
    /// <summary>
    /// Subclasses supply the text for each comparison and for the combine and OR connectors, while
    /// this base class owns dispatch and expansion.
    /// </summary>
    public abstract class OperationProvider {
        protected OperationProvider(IDataProvider provider) {
            Provider = provider;
        }

        protected IDataProvider Provider { get; private set; }
        public string ParameterPrefix { get; set; }

        public virtual string ProcessOperation(Operation operation) {
            // Registration happens before dispatch, so it runs even when the type is unknown and
            // the default case then throws.
            Provider.RegisterParameter(operation.Parameter);
            switch (operation.Type) {
                case OperationType.Equal:
                    return Equal(operation);
                case OperationType.NotEqual:
                    return NotEqual(operation);
                case OperationType.Greater:
                    return Greater(operation);
                case OperationType.GreaterEqual:
                    return GreaterEqual(operation);
                case OperationType.Less:
                    return Less(operation);
                case OperationType.LessEqual:
                    return LessEqual(operation);
                case OperationType.Contains:
                    return Contains(operation);
                case OperationType.Last:
                    // An exact match on this Value2 label sends the operation to the business-week
                    // expansion instead of the subclass's Last. Any other label, or null, falls
                    // through to Last.
                    if (operation.Parameter.Value2 == "Business week(s) (Mon-Fri)") { return BusinessWeekRange(operation, false); }
                    return Last(operation);
                case OperationType.CurrentLast:
                    if (operation.Parameter.Value2 == "Business week(s) (Mon-Fri)") { return BusinessWeekRange(operation, true); }
                    return CurrentLast(operation);
                case OperationType.Current:
                    return Current(operation);
                case OperationType.Range:
                    return Range(operation);
                case OperationType.Empty:
                    return Empty(operation);
                case OperationType.NotEmpty:
                    return NotEmpty(operation);
                case OperationType.BeginsWith:
                    return BeginsWith(operation);
                case OperationType.IN:
                    return IN(operation);
                case OperationType.DateHierarchical:
                    return DateHierarchical(operation);
                // An unrecognised type throws ArgumentException with a generic user-facing
                // message.
                default:
                    throw new ArgumentException("The requested operation could not be completed. Please contact your administrator if the problem persists.");
            }
        }

        /// <summary>
        /// The first component's fragment is appended as is. Each later one is passed through
        /// GetOrOperation before appending. The result is wrapped in parentheses only when there
        /// are two or more components. For example, three components give "(" + f1 + Or(f2) +
        /// Or(f3) + ")". Zero components give an empty string.
        /// </summary>
        protected virtual string BusinessWeekRange(Operation operation, bool isCurrentLast) {
            StringBuilder sb = new StringBuilder();
            List<Operation> components = DateRangeHelper.GetBusinessWeekOperations(operation, false, isCurrentLast);
            if (components.Count > 0) { sb.Append(ProcessOperation(components[0])); }
            for (int i = 1; i < components.Count; i++) {
                sb.Append(GetOrOperation(ProcessOperation(components[i])));
            }
            return components.Count > 1 ? "(" + sb.ToString() + ")" : sb.ToString();
        }

        protected virtual string DateHierarchical(Operation operation) {
            StringBuilder sb = new StringBuilder();
            // Value1 must hold JSON for a list of GroupDatesPart/string pairs. Invalid JSON makes
            // the deserializer throw before any component is built.
            List<Operation> components = DateRangeHelper.GetHierarchicalDateOperations(operation, JsonConvert.DeserializeObject < List<KeyValuePair<GroupDatesPart, string>>>(operation.Parameter.Value1));
            if (components.Count > 0) { sb.Append(ProcessOperation(components[0])); }
            for (int i = 1; i < components.Count; i++) {
                sb.Append(GetOrOperation(ProcessOperation(components[i])));
            }
            // The joining and parenthesising rules match BusinessWeekRange.
            return components.Count > 1 ? "(" + sb.ToString() + ")" : sb.ToString();
        }

        /// <summary>
        /// Only these two connectors are public, so callers outside the class can join fragments
        /// produced here.
        /// </summary>
        public abstract string GetCombineOperation(string operation);
        public abstract string GetOrOperation(string operation);
        protected abstract string Equal(Operation operation);
        protected abstract string NotEqual(Operation operation);
        protected abstract string Greater(Operation operation);
        protected abstract string GreaterEqual(Operation operation);
        protected abstract string Less(Operation operation);
        protected abstract string LessEqual(Operation operation);
        protected abstract string Contains(Operation operation);
        protected abstract string Last(Operation operation);
        protected abstract string CurrentLast(Operation operation);
        protected abstract string Current(Operation operation);
        protected abstract string Range(Operation operation);
        protected abstract string Empty(Operation operation);
        protected abstract string NotEmpty(Operation operation);
        protected abstract string BeginsWith(Operation operation);
        protected abstract string IN(Operation operation);
    }
}
