/*
 * Holds a set of public integer counters and boolean flags, with no logic of its own.
 */
using WindowCapture.Models;

namespace WindowCapture.Integration
{
    public sealed class BibliographyInsertResult
    {
        public int Added, Duplicates, CitationsPlaced, CitationsMissed, FirstNumber, LastNumber;
        public bool CreatedSection, BeforeAppendix;
    }
}
