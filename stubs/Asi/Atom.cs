// Stand-in for the host program's property metadata for settings editors (namespace Asi.Atom).
namespace Asi.Atom
{
    public enum AtomHIControlType { CkEditor, MultiLineText }

    public class AtomProperty
    {
        public AtomProperty(string name) { Name = name; }
        public string Name { get; }
        public string Caption { get; set; }
        public string HelpText { get; set; }
        public AtomHIControlType HIControlType { get; set; }
    }
}
