/*
 * Declares an empty sealed attribute class, usable only inside this assembly.
 */
namespace Microsoft.CodeAnalysis;

internal sealed class EmbeddedAttribute : Attribute;
