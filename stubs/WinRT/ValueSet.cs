// Stand-in for Windows.Foundation.Collections.ValueSet (WinRT): the string-keyed property set that
// app services send and receive; a plain dictionary.
using System.Collections.Generic;

namespace Windows.Foundation.Collections
{
    public sealed class ValueSet : Dictionary<string, object>
    {
    }
}
