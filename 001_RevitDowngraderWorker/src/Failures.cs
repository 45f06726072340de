/*
 * Lets a Revit transaction finish despite failures, without modal dialogs. Setup attaches a
 * preprocessor to the transaction's failure handling options, and Revit passes the pending failure
 * messages to PreprocessFailures. Warnings are deleted, errors that have a resolution get it
 * applied, and errors without one have their failing elements deleted.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitDowngrader.Worker;

/// <summary>
///     Revit durumda ölümcül hata verse bile diyalog basmadan tolere eder: uyarıları
///     otomatik sil, çözümlenebilenleri çöz, çözümü olmayanların elementlerinden kurtul ki işlem devam etsin.
/// </summary>
internal sealed class Failures : IFailuresPreprocessor
{
    /// <summary>
    /// Call this on the transaction before it commits. The options are read, changed and then
    /// written back by the last call, so the preprocessor only takes effect once
    /// SetFailureHandlingOptions runs.
    /// </summary>
    public static void Setup(Transaction t)
    {
        FailureHandlingOptions o = t.GetFailureHandlingOptions();
        o.SetFailuresPreprocessor(new Failures());
        o.SetClearAfterRollback(true);
        o.SetForcedModalHandling(false);
        t.SetFailureHandlingOptions(o);
    }

    public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
    {
        IList<FailureMessageAccessor> msgs = fa.GetFailureMessages();
        if (msgs.Count == 0) return FailureProcessingResult.Continue;

        var resolved = false;
        foreach (FailureMessageAccessor m in msgs)
        {
            if (m.GetSeverity() == FailureSeverity.Warning)
            {
                fa.DeleteWarning(m);
                continue;
            }
            // Any exception from logging, resolving or deleting is swallowed so the remaining
            // messages are still processed. In that case resolved keeps its earlier value.
            try
            {
                Log.Warn("Revit: " + m.GetDescriptionText());
                if (m.HasResolutions())
                {
                    fa.ResolveFailure(m);
                    resolved = true;
                }
                else
                {
                    List<ElementId> bad = m.GetFailingElementIds().ToList();
                    if (bad.Count > 0)
                    {
                        fa.DeleteElements(bad);
                        resolved = true;
                    }
                }
            }
            catch
            {
            }
        }

        // ProceedWithCommit is returned only if some error was resolved or had elements deleted;
        // if only warnings were removed, Continue is returned. For example, two warnings plus one
        // resolvable error give ProceedWithCommit.
        return resolved ? FailureProcessingResult.ProceedWithCommit : FailureProcessingResult.Continue;
    }
}
