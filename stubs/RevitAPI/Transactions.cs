// Заглушка Revit (stand-in): транзакции и разбор сообщений об отказах при фиксации.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Error }
public enum FailureSeverity { Warning, Error }
public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack }

public interface IFailuresPreprocessor
{
    FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
}

public class FailureHandlingOptions
{
    internal IFailuresPreprocessor Preprocessor;
    /// <summary>
    /// These two flags are only stored and copied; nothing in this stub reads them, while Revit
    /// uses them when it handles failures.
    /// </summary>
    internal bool ClearAfterRollback, ForcedModalHandling = true;
    public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
    public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) { ClearAfterRollback = clearAfterRollback; return this; }
    public FailureHandlingOptions SetForcedModalHandling(bool forcedModalHandling) { ForcedModalHandling = forcedModalHandling; return this; }
    internal FailureHandlingOptions Copy() => (FailureHandlingOptions)MemberwiseClone();
}

// Сообщение об отказе. Конструктор и SetFailingElements — собственные средства заглушки:
// сообщение отправляется Document.PostFailure внутри транзакции. Решение (hasResolution)
// при ResolveFailure просто снимает сообщение.
public class FailureMessage
{
    public FailureMessage(string description, FailureSeverity severity, bool hasResolution = false)
    { Description = description; Severity = severity; HasResolution = hasResolution; }
    internal string Description { get; }
    internal FailureSeverity Severity { get; }
    internal bool HasResolution { get; }
    internal List<ElementId> Failing { get; private set; } = new List<ElementId>();
    public FailureMessage SetFailingElements(ICollection<ElementId> idsToReport) { Failing = idsToReport.ToList(); return this; }
}

public class FailureMessageAccessor
{
    internal readonly FailureMessage M;
    internal FailureMessageAccessor(FailureMessage m) { M = m; }
    public FailureSeverity GetSeverity() => M.Severity;
    public string GetDescriptionText() => M.Description;
    public bool HasResolutions() => M.HasResolution;
    public ICollection<ElementId> GetFailingElementIds() => M.Failing.ToList();
}

public class FailuresAccessor
{
    private readonly Document _doc;
    internal FailuresAccessor(Document doc) { _doc = doc; }
    public IList<FailureMessageAccessor> GetFailureMessages() => _doc.Posted.Select(m => new FailureMessageAccessor(m)).ToList();
    public void DeleteWarning(FailureMessageAccessor failure)
    {
        if (failure.M.Severity != FailureSeverity.Warning) throw new InvalidOperationException("Это не предупреждение.");
        _doc.Posted.Remove(failure.M);
    }
    public void ResolveFailure(FailureMessageAccessor failure)
    {
        if (!failure.M.HasResolution) throw new InvalidOperationException("У сообщения нет решения.");
        _doc.Posted.Remove(failure.M);
    }
    // Удаляет элементы; сообщения, все элементы которых удалены, снимаются.
    public ICollection<ElementId> DeleteElements(IList<ElementId> idsToDelete)
    {
        var gone = new List<ElementId>();
        foreach (var id in idsToDelete) if (_doc.GetElement(id) != null) gone.AddRange(_doc.Delete(id));
        _doc.Posted.RemoveAll(m => m.Failing.Count > 0 && m.Failing.All(id => _doc.GetElement(id) == null));
        return gone;
    }
}

// Транзакция: при Start запоминается документ; при Commit разбираются отказы, и если
// осталась ошибка, документ возвращается к запомненному (RolledBack).
public class Transaction : IDisposable
{
    private readonly Document _doc;
    private FailureHandlingOptions _options = new FailureHandlingOptions();
    private TransactionStatus _status = TransactionStatus.Uninitialized;

    /// <summary>
    /// The name is ignored here; Revit keeps it as the transaction's name.
    /// </summary>
    public Transaction(Document document, string name) { _doc = document; }
    public FailureHandlingOptions GetFailureHandlingOptions() => _options.Copy();
    public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options.Copy();

    public TransactionStatus Start()
    {
        if (_status == TransactionStatus.Started) throw new InvalidOperationException("Транзакция уже начата.");
        _doc.Begin(this);
        return _status = TransactionStatus.Started;
    }

    public TransactionStatus Commit()
    {
        if (_status != TransactionStatus.Started) throw new InvalidOperationException("Транзакция не начата.");
        bool rollBack = false;
        if (_doc.Posted.Count > 0 && _options.Preprocessor != null)
            rollBack = _options.Preprocessor.PreprocessFailures(new FailuresAccessor(_doc)) == FailureProcessingResult.ProceedWithRollBack;
        rollBack |= _doc.Posted.Any(m => m.Severity == FailureSeverity.Error);
        _doc.End(!rollBack);
        return _status = rollBack ? TransactionStatus.RolledBack : TransactionStatus.Committed;
    }

    private TransactionStatus RollBack()
    {
        if (_status != TransactionStatus.Started) throw new InvalidOperationException("Транзакция не начата.");
        _doc.End(false);
        return _status = TransactionStatus.RolledBack;
    }

    public void Dispose()
    {
        if (_status == TransactionStatus.Started) RollBack();
    }
}
