/*
 * Marks a class or struct, at most once, with a Version string.
 */
using System;

namespace Weltetia.Licensing.Validator
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false)]
    public class KeyVersion : Attribute
    {
        public string Version;
    }
}
