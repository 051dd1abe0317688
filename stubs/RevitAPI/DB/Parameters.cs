// Stand-in for Revit's API (parameters, definitions, bindings, shared-parameter files): only the members the
// add-ins call. Values live in memory on their element; a binding gives every element of its categories the
// bound parameter, empty until set.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB;

public enum StorageType { Integer, Double, String, ElementId }

public abstract class Definition
{
    private readonly ForgeTypeId _dataType;
    protected Definition(string name, ForgeTypeId dataType) { Name = name; _dataType = dataType; }
    public string Name { get; }
    public ForgeTypeId GetDataType() => _dataType;
}

/// <summary>A built-in or project parameter's definition.</summary>
public class InternalDefinition : Definition
{
    /// <summary>
    /// GetDataType gives null for these definitions in this stub, whereas Revit gives a
    /// ForgeTypeId.
    /// </summary>
    internal InternalDefinition(string name, BuiltInParameter builtInParameter) : base(name, null)
    {
        BuiltInParameter = builtInParameter;
    }
    public BuiltInParameter BuiltInParameter { get; }
}

/// <summary>A shared parameter's definition, as held in a shared-parameter file.</summary>
public class ExternalDefinition : Definition
{
    /// <summary>
    /// Only the name, data type and UserModifiable are kept in this stub, so the Description and
    /// Visible options are dropped, while Revit's ExternalDefinition carries both.
    /// </summary>
    internal ExternalDefinition(ExternalDefinitionCreationOptions o) : base(o.Name, o.Type)
    {
        UserModifiable = o.UserModifiable;
    }
    /// <summary>False: the parameter it gives elements is read-only.</summary>
    public bool UserModifiable { get; }
}

public class ExternalDefinitionCreationOptions
{
    public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }
    public string Name { get; set; }
    public ForgeTypeId Type { get; set; }
    public string Description { get; set; } = string.Empty;
    public bool Visible { get; set; } = true;
    public bool UserModifiable { get; set; } = true;
}

/// <summary>One parameter of one element, holding its value in memory.</summary>
public class Parameter
{
    private object _value;

    internal Parameter(Element element, Definition definition, StorageType storageType, object value, bool isReadOnly)
    {
        Element = element;
        Definition = definition;
        StorageType = storageType;
        _value = value;
        IsReadOnly = isReadOnly;
    }

    public Element Element { get; }
    public Definition Definition { get; }
    public StorageType StorageType { get; }
    public bool IsReadOnly { get; }
    public bool HasValue => _value != null;

    public string AsString() => StorageType == StorageType.String ? (string)_value : null;
    public double AsDouble() => StorageType == StorageType.Double && _value != null ? (double)_value : 0.0;
    public ElementId AsElementId() => StorageType == StorageType.ElementId && _value != null ? (ElementId)_value : ElementId.InvalidElementId;

    /// <summary>The value as the user reads it: numbers as they are, ids as the element's name.</summary>
    public string AsValueString()
    {
        if (_value == null) return null;
        switch (StorageType)
        {
            // Doubles come out as raw internal numbers with up to three decimals and no unit,
            // unlike Revit, which formats them in the project's display units.
            case StorageType.Double: return ((double)_value).ToString("0.###", CultureInfo.InvariantCulture);
            case StorageType.Integer: return ((int)_value).ToString(CultureInfo.InvariantCulture);
            case StorageType.ElementId: return Element.Document?.GetElement((ElementId)_value)?.Name ?? _value.ToString();
            default: return (string)_value;
        }
    }

    public bool Set(string value) => Store(StorageType.String, value);
    public bool Set(int value) => Store(StorageType.Integer, value);

    private bool Store(StorageType type, object value)
    {
        if (IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
        if (type != StorageType) return false;
        object old = _value;
        Element.Change(() => _value = old);
        _value = value;
        return true;
    }

    internal static StorageType StorageOf(object value) => value switch
    {
        double => StorageType.Double,
        int => StorageType.Integer,
        ElementId => StorageType.ElementId,
        _ => StorageType.String,
    };
}

public class ParameterSet : IEnumerable
{
    private readonly List<Parameter> _items;
    internal ParameterSet(List<Parameter> items) { _items = items; }
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public class CategorySet
{
    private readonly List<Category> _items = new();
    public bool Insert(Category category)
    {
        if (category == null || Contains(category)) return false;
        _items.Add(category);
        return true;
    }
    public bool Contains(Category category) => category != null && _items.Any(c => c.Id == category.Id);
}

public abstract class Binding { }

public abstract class ElementBinding : Binding
{
    protected ElementBinding(CategorySet categories) { Categories = categories; }
    public CategorySet Categories { get; set; }
}

/// <summary>Gives every instance of the bound categories the parameter.</summary>
public class InstanceBinding : ElementBinding
{
    internal InstanceBinding(CategorySet categories) : base(categories) { }
}

/// <summary>The document's parameter bindings, in insertion order.</summary>
public class BindingMap
{
    private readonly Document _doc;
    internal readonly List<(Definition Definition, Binding Binding)> Items = new();
    internal BindingMap(Document doc) { _doc = doc; }

    /// <summary>
    /// groupTypeId is ignored in this stub, whereas Revit uses it to choose the group the parameter
    /// appears under in the element's properties.
    /// </summary>
    public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
    {
        if (key == null || item == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(key == null ? "key" : "item");
        if (Items.Any(i => ReferenceEquals(i.Definition, key) || i.Definition.Name == key.Name)) return false;
        var entry = (key, item);
        _doc.Modifying(() => Items.Remove(entry));
        Items.Add(entry);
        return true;
    }

    public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(Items);

    /// <summary>The instance bindings that reach an element of <paramref name="category"/>.</summary>
    internal IEnumerable<Definition> BoundTo(Category category) =>
        category == null ? Enumerable.Empty<Definition>()
        : Items.Where(i => i.Binding is InstanceBinding b && b.Categories.Contains(category)).Select(i => i.Definition);
}

public class DefinitionBindingMapIterator
{
    private readonly List<(Definition Definition, Binding Binding)> _items;
    private int _index = -1;
    internal DefinitionBindingMapIterator(List<(Definition, Binding)> items) { _items = items.ToList(); }
    public void Reset() => _index = -1;
    public bool MoveNext() => ++_index < _items.Count;
    public Definition Key => _items[_index].Definition;
}

/// <summary>
/// A shared-parameter file. The stand-in keeps its groups in memory for the session, one set per file path,
/// so every open of the same file sees what was added to it.
/// </summary>
public class DefinitionFile
{
    private static readonly Dictionary<string, DefinitionFile> Open = new(StringComparer.OrdinalIgnoreCase);

    private DefinitionFile() { Groups = new DefinitionGroups(); }

    public DefinitionGroups Groups { get; }

    internal static DefinitionFile For(string path)
    {
        string full = System.IO.Path.GetFullPath(path);
        lock (Open)
        {
            if (!Open.TryGetValue(full, out var file))
                Open[full] = file = new DefinitionFile();
            return file;
        }
    }
}

public class DefinitionGroups
{
    private readonly List<DefinitionGroup> _items = new();
    public DefinitionGroup get_Item(string name) => _items.FirstOrDefault(g => g.Name == name);
    public DefinitionGroup Create(string name)
    {
        if (get_Item(name) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("A group named " + name + " already exists.");
        var group = new DefinitionGroup(name);
        _items.Add(group);
        return group;
    }
}

public class DefinitionGroup
{
    internal DefinitionGroup(string name) { Name = name; Definitions = new Definitions(); }
    public string Name { get; }
    public Definitions Definitions { get; }
}

public class Definitions
{
    private readonly List<Definition> _items = new();
    public Definition get_Item(string name) => _items.FirstOrDefault(d => d.Name == name);
    public Definition Create(ExternalDefinitionCreationOptions options)
    {
        if (get_Item(options.Name) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("A definition named " + options.Name + " already exists.");
        var d = new ExternalDefinition(options);
        _items.Add(d);
        return d;
    }
}
