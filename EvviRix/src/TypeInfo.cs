using EvviRix;

namespace FortKnoxSTD
{
    /// <summary>
    /// A file type (extension) and the file policy it is assigned to.
    /// </summary>
    public class TypeInfo
    {
        public string Ext = "";
        public string Description = "";
        public bool Assigned;
        public FilePolicy Policy;

        /// <summary>What the lists of file types show.</summary>
        public override string ToString()
        {
            return Description;
        }
    }
}
