/*
 * Holds an indexed string value, starting unset at index -1 with empty text.
 */
namespace Evritra.TELREVEX.IA.IA
{
    public class IAAttribute
    {
        public int index;
        public string Value;
        public IAAttribute()
        {
            index = -1;
            Value = "";
        }
    }
}
