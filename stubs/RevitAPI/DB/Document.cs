// Stand-in for Revit's API (Autodesk.Revit.DB.Document): an in-memory set of elements that a test or the example
// host fills with Add. Changes made through the API members need an open Transaction, as in Revit, and are undone
// when it rolls back.
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB;

public partial class Document
{
    private readonly Dictionary<long, Element> _elements = new();
    private readonly List<Element> _order = new();
    private readonly List<Workset> _worksets = new();
    private readonly Guid _episode = Guid.NewGuid();
    private readonly Units _units = new Units();
    private long _nextId = 100000;
    private List<Action> _undo;

    public Document(string title = "Project", Application application = null)
    {
        Title = title;
        Application = application ?? new Application();
        ParameterBindings = new BindingMap(this);
    }

    public string Title { get; set; }
    public Application Application { get; }
    public Settings Settings { get; } = new Settings();
    public BindingMap ParameterBindings { get; }

    /// <summary>Fill: a linked or read-only model refuses transactions.</summary>
    public bool IsReadOnly { get; set; }

    /// <summary>Fill: the view the user is looking at.</summary>
    public View ActiveView { get; set; }

    public bool IsWorkshared => _worksets.Count > 0;

    public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;
    public Element GetElement(string uniqueId) => _order.FirstOrDefault(e => e.UniqueId == uniqueId);

    public Units GetUnits() => _units;

    public WorksetTable GetWorksetTable() =>
        IsWorkshared ? new WorksetTable(_worksets) : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not workshared.");

    /// <summary>
    /// Fill: adds an element to the model, giving it the next id, a unique id and its category (when none is
    /// given, the class's usual one: ducts are Ducts, levels Levels…). Returns the element.
    /// </summary>
    public T Add<T>(T element, BuiltInCategory category = BuiltInCategory.INVALID) where T : Element
    {
        if (element.Document != null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element already belongs to a document.");
        long id = _nextId++;
        element.Id = new ElementId(id);
        element.Document = this;
        element.UniqueId = _episode.ToString("D") + "-" + id.ToString("x8");
        element.CategoryKey = category != BuiltInCategory.INVALID ? category : element.DefaultCategory;
        _elements[id] = element;
        _order.Add(element);
        return element;
    }

    /// <summary>Fill: adds a user workset; the document becomes workshared.</summary>
    public Workset AddWorkset(string name, bool isOpen = true, bool isVisibleByDefault = true, WorksetKind kind = WorksetKind.UserWorkset)
    {
        var ws = new Workset(new WorksetId(_worksets.Count + 1), name, kind, isOpen, isVisibleByDefault);
        _worksets.Add(ws);
        return ws;
    }

    /// <summary>Elements in the order they were added.</summary>
    internal IEnumerable<Element> Elements => _order;

    /// <summary>Element created through an API member (DataStorage.Create…): needs a transaction, undone on roll-back.</summary>
    internal T Create<T>(T element) where T : Element
    {
        Modifying(() => Remove(element));
        return Add(element);
    }

    private void Remove(Element element)
    {
        _elements.Remove(element.Id.Value);
        _order.Remove(element);
        element.Document = null;
    }

    /// <summary>Every change through the API passes here: outside a transaction it throws, inside it records its undo.</summary>
    internal void Modifying(Action undo)
    {
        if (_undo == null)
            throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
        _undo.Add(undo);
    }

    internal void BeginTransaction()
    {
        if (_undo != null)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("Starting a new transaction is not permitted: another transaction is open.");
        if (IsReadOnly)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is read-only.");
        _undo = new List<Action>();
    }

    internal void EndTransaction(bool commit)
    {
        if (!commit)
            for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
        _undo = null;
    }
}
