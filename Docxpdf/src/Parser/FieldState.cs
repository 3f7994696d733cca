namespace Docxpdf.Parser
{
    // Tracks begin / instrText / separate / end across run boundaries.
    internal sealed class FieldState
    {
        public bool Page;
        public string Instr = "";
        public string Link;
        /// <summary>
        /// A new field starts in the instruction phase with empty instruction text.
        /// </summary>
        public string Phase = "instr";
        public bool Emitted;
    }
}
