/*
 * Builds a job's layout-reader progress by pairing its learning state with the resume data read
 * from the "resume" folder under the job's models root.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ZaldaRen.SemanticReader;
namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    internal LayoutReaderProgress LayoutReaderProgress(string jobId)
    {
        var resume = Path.Combine(LayoutReaderModelsRoot(jobId), "resume");
        return new LayoutReaderProgress(LayoutReaderLearningState(jobId), ReadLayoutReaderResume(resume));
    }
}
