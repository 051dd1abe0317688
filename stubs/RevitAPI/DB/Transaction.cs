// Stand-in for Revit's API (Transaction): opens the document for changes; RollBack undoes what was changed.
namespace Autodesk.Revit.DB;

public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

public class Transaction : IDisposable
{
    private readonly Document _doc;
    private TransactionStatus _status = TransactionStatus.Uninitialized;

    /// <summary>
    /// The name is dropped here, whereas Revit keeps it as the transaction's name.
    /// </summary>
    public Transaction(Document document, string name)
    {
        _doc = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
    }

    public TransactionStatus Start()
    {
        if (_status != TransactionStatus.Uninitialized)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
        _doc.BeginTransaction();
        return _status = TransactionStatus.Started;
    }

    public TransactionStatus Commit() => End(true, TransactionStatus.Committed);
    public TransactionStatus RollBack() => End(false, TransactionStatus.RolledBack);

    private TransactionStatus End(bool commit, TransactionStatus status)
    {
        if (_status != TransactionStatus.Started)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
        _doc.EndTransaction(commit);
        return _status = status;
    }

    /// <summary>A transaction still open when disposed is rolled back, as Revit does.</summary>
    public void Dispose()
    {
        if (_status == TransactionStatus.Started) RollBack();
    }
}
