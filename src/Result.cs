/*
 * Carries one path's text sections and a numeric tail value as public fields.
 */
namespace ImageInspector
{
    public sealed class Result
    {
        public string Path;
        public string Summary;
        public string Structure;
        public string Metadata;
        public string Strings;
        public string Findings;
        /// <summary>
        /// Starts at -1 until assigned.
        /// </summary>
        public long Tail = -1;
    }
}
