/*
 * Declares the attribute that C# applies to extension methods, under the namespace and targets the
 * compiler looks for.
 */
namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class | AttributeTargets.Assembly)]
	public sealed class ExtensionAttribute : Attribute
	{
	}
}
