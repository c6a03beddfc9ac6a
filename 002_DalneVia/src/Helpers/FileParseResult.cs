/*
 * Records the outcome of extracting text from a file: a result code, a broken-file description,
 * the extraction duration and a nullable extracted text size.
 */
using Entities;
using System.Diagnostics;
using System.Security;

namespace DalneVia.Helpers
{
    [DebuggerDisplay("ExtractedTextSize={ExtractedTextSize}, ParseResult={ParseResult}, BrokenDescription={BrokenDescription}, ExtractDuration={ExtractDuration}")]
    public class FileParseResult
    {
        public EFileParseResult ParseResult { get; set; }

        public string BrokenDescription { get; set; }

        public long ExtractDuration { get; set; }

        public int? ExtractedTextSize { get; set; }
    }
}
