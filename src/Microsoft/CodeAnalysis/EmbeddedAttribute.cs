/*
 * Declares an empty sealed internal attribute class with no members and no usage restrictions.
 */
namespace Microsoft.CodeAnalysis;

internal sealed class EmbeddedAttribute : System.Attribute
{
}
