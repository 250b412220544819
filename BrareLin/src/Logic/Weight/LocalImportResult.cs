/*
 * Outcome of moving a locally stored material library into the database: counts, file path, error
 * text, and names added or skipped as deleted.
 */
using System.Collections.Generic;

namespace BrareLin.Logic.Weight
{
    public class LocalImportResult
    {
        public string FilePath;
        public int LocalCount;
        public int Inserted;
        public int AlreadyThere;
        public string Error;
        public readonly List<string> Added = new List<string>();
        public readonly List<string> SkippedDeleted = new List<string>();
    }
}
