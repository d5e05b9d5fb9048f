/*
 * Declares two same-named assembly attributes in separate namespaces; each takes a text argument
 * and discards it, so applying one only marks the assembly.
 */
using System;

namespace vc.cppcli.attributes.d
{
    /// <summary>
    /// AllowMultiple lets one assembly carry this attribute more than once.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    class CppInlineNamespaceAttribute : Attribute
    {
        public CppInlineNamespaceAttribute(string text)
        {
        }
    }
}

namespace vc.cppcli.attributes.f
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    class CppInlineNamespaceAttribute : Attribute
    {
        public CppInlineNamespaceAttribute(string text)
        {
        }
    }
}
