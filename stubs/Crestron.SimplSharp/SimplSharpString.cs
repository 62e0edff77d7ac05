// Stands in for the control-processor SDK's SimplSharpString: a string handed between the library
// and SIMPL+.

namespace Crestron.SimplSharp
{
    public class SimplSharpString
    {
        private readonly string iText;

        private SimplSharpString(string aText)
        {
            iText = aText;
        }

        public static implicit operator SimplSharpString(string aText)
        {
            return new SimplSharpString(aText);
        }

        public override string ToString()
        {
            return iText;
        }
    }
}
